/*
 * Builds the parts of a live meter row: a rounded surface whose tinted fill spans a share of its
 * width, right-aligned metric text blocks added as auto-sized grid columns, and a clickable row.
 * Row puts a finished surface in place of the text of a button made by OverlayUi.Action, so the
 * row keeps that button's template and click handling.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Obronex.Meter;

internal static class LiveCombatVisuals
{
    internal static readonly CornerRadius RowRadius = new(11);

    internal static Grid Surface(double fraction, string accent, double height = 30, bool classBackground = false)
    {
        var accentColor = (Color)ColorConverter.ConvertFromString(accent)!;
        var surface = new Grid { MinHeight = height, Background = classBackground ? new SolidColorBrush(Color.FromArgb(48, accentColor.R, accentColor.G, accentColor.B)) : LivePalette.Brush("#1C2A3D"), ClipToBounds = true };
        var fill = new Grid { IsHitTestVisible = false };
        // Clamping keeps both star widths non-negative. For fraction 0.25 the columns are 0.25*
        // and 0.75*, so the fill border in column 0 covers a quarter of the width. A fraction of
        // 1.4 becomes a full fill, and 0 leaves no fill visible.
        fraction = Math.Clamp(fraction, 0, 1);
        fill.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(fraction, GridUnitType.Star) });
        fill.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - fraction, GridUnitType.Star) });
        fill.Children.Add(new Border { Background = new LinearGradientBrush(Color.FromArgb(130, accentColor.R, accentColor.G, accentColor.B), Color.FromArgb(75, accentColor.R, accentColor.G, accentColor.B), 90) });
        surface.Children.Add(fill);
        // The clip is rebuilt on every resize because it needs the actual size, which is only
        // known after layout.
        surface.SizeChanged += (_, _) => surface.Clip = new RectangleGeometry(new Rect(0, 0, surface.ActualWidth, surface.ActualHeight), 11, 11);
        return surface;
    }

    /// <summary>
    /// The color is chosen by exact match on the French labels, so a label passed in English gets
    /// the primary or secondary color instead.
    /// </summary>
    internal static TextBlock Metric(string value, string label, bool primary = false) => new()
    {
        Text = value,
        ToolTip = label,
        FontSize = primary ? 14 : 11,
        FontWeight = primary ? FontWeights.Bold : FontWeights.Normal,
        Foreground = LivePalette.Brush(label == "Dégâts totaux" ? "#FF8794" : label == "Part des dégâts" ? "#80D9B2" : primary ? "#EDF3FF" : "#A7BDD9"),
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
        Margin = new Thickness(8, 0, 0, 0)
    };

    /// <summary>
    /// The new column's index is the column count before it is added, so metrics line up left to
    /// right in call order, after any columns the grid already had.
    /// </summary>
    internal static void AddMetric(Grid line, string value, string label, bool primary = false)
    {
        var column = line.ColumnDefinitions.Count;
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var metric = Metric(value, label, primary);
        Grid.SetColumn(metric, column);
        line.Children.Add(metric);
    }

    internal static Button Row(Grid surface, string label, Action action, bool selected = false)
    {
        var button = OverlayUi.Action(label, action);
        button.Content = surface;
        button.Padding = new Thickness(0);
        button.MinHeight = 0;
        button.Margin = new Thickness(0, 0, 0, 3);
        button.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
        button.BorderBrush = LivePalette.Brush(selected ? "#789CDE" : "#0030415A");
        button.ToolTip = label;
        System.Windows.Automation.AutomationProperties.SetName(button, label);
        return button;
    }
}
