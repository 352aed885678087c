/*
 * Recolors WPF brushes for the palette named by Current. Tint maps a single color by one of three
 * rules: fixed tables for weltaria and obronex, or luminance-matched scaling of an accent from All
 * for the rest. Themed applies Tint to solid and gradient brushes, always starting from the
 * untinted brush recorded in Originals. Set normalizes the id and walks every window's logical and
 * visual trees through Apply. Brush, Theme and Editable let other code make brushes that later
 * palette switches can still re-tint.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Obronex.Meter;

internal sealed record LiveColorPalette(string Id, string Name, string Accent);

internal static class LivePalette
{
    internal static readonly LiveColorPalette[] All = [
        new("obronex","Obronex","#8AAEE8"), new("amethyst","Améthyste","#BD95EF"), new("emerald","Émeraude","#70D6B0"),
        new("ocean","Océan","#68CEE5"), new("rose","Rose","#E69CBE"), new("amber","Ambre","#E5BE7A")
    ];
    /// <summary>
    /// Starts on "weltaria", which has no entry in All; Normalize keeps it as a valid choice.
    /// </summary>
    internal static string Current { get; private set; } = "weltaria";
    /// <summary>
    /// Case-insensitive matching, though Tint always builds keys in uppercase.
    /// </summary>
    private static readonly HashSet<string> Surfaces = new(StringComparer.OrdinalIgnoreCase) { "#0B1220", "#121D2F", "#09101D", "#344760", "#182639", "#30435D", "#192638", "#3A5272", "#365577", "#25364C", "#789CDE", "#1D304A", "#16253B", "#365791", "#89A9E3", "#304461", "#263B56", "#47617F", "#536FBA", "#142135", "#455D7B", "#283E5D", "#101C2E", "#142138", "#192841", "#243655", "#314873", "#192B43", "#344B6A", "#17283F", "#3D5576", "#3B526F", "#101C2E", "#111E30", "#2B3D55", "#1C293B", "#182A42", "#4C6387", "#3A506B", "#1A293E", "#425A7C", "#23364D", "#A3B5CF", "#9BAECD", "#273C56", "#2A3F5D", "#142034", "#21354E", "#334C69", "#1B2D43" };
    private static readonly Dictionary<string, string> SiteColors = new(StringComparer.OrdinalIgnoreCase) {
        ["#0B1220"] = "#141B22", ["#121D2F"] = "#192129", ["#09101D"] = "#141B22", ["#182639"] = "#222B33", ["#192638"] = "#222B33",
        ["#25364C"] = "#222B33", ["#16253B"] = "#192129", ["#1D304A"] = "#222B33", ["#142135"] = "#192129", ["#101C2E"] = "#192129",
        ["#111E30"] = "#192129", ["#1C293B"] = "#222B33", ["#182A42"] = "#222B33", ["#1C2A3D"] = "#222B33", ["#101C2D"] = "#192129",
        ["#15243A"] = "#222B33", ["#182B43"] = "#29343E", ["#0D1727"] = "#141B22", ["#344760"] = "#34424C", ["#3A5272"] = "#34424C",
        ["#30435D"] = "#34424C", ["#30415A"] = "#34424C", ["#3F5878"] = "#34424C", ["#365577"] = "#28483F", ["#789CDE"] = "#81CCBD",
        ["#EAF1FF"] = "#E6EDF1", ["#EDF3FF"] = "#E6EDF1", ["#A7BDD9"] = "#9AABB5", ["#879BB9"] = "#9AABB5", ["#BDCCE1"] = "#9AABB5",
        ["#98B0CD"] = "#9AABB5", ["#A9BEDD"] = "#9AABB5", ["#365791"] = "#28483F", ["#89A9E3"] = "#81CCBD", ["#304461"] = "#34424C",
        ["#263B56"] = "#29343E", ["#47617F"] = "#455963", ["#536FBA"] = "#3E9B82", ["#455D7B"] = "#34424C", ["#1D304C"] = "#222B33",
        ["#334968"] = "#34424C", ["#233B59"] = "#29343E", ["#304A70"] = "#315249", ["#C6D6EC"] = "#B5C4CC", ["#B0C4DE"] = "#A7B7C1",
        ["#F0F8FF"] = "#E6EDF1", ["#8DA4C8"] = "#8B9EA9", ["#9DB1CF"] = "#8B9EA9", ["#AABCD6"] = "#A7B7C1"
    };
    /// <summary>
    /// Maps each tinted or editable copy to the untinted brush it came from. Weak keys let entries
    /// disappear along with the copies.
    /// </summary>
    private static readonly ConditionalWeakTable<Brush, Brush> Originals = new();

    /// <summary>
    /// Unknown ids fall back to "obronex", so Current is always "weltaria" or an Id from All.
    /// </summary>
    internal static string Normalize(string id) => id switch { "weltaria" => id, _ when All.Any(p => p.Id == id) => id, _ => "obronex" };
    private static Color Read(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    /// <summary>
    /// Colors are matched as uppercase #RRGGBB, ignoring alpha, and every branch keeps the input's
    /// alpha.
    /// </summary>
    private static Color Tint(Color color)
    {
        if (Current == "weltaria")
        {
            string key = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
            // A few accent and text colors have fixed targets, then SiteColors is tried, then any
            // other surface goes to one green. For example, #283E5D is only in Surfaces, so it
            // becomes #30473C. Colors in neither table return unchanged.
            string? target = key switch { "#81CCBD" or "#789CDE" or "#89A9E3" => "#E4C782", "#EAF1FF" or "#EDF3FF" => "#ECF1E8", "#A7BDD9" or "#879BB9" or "#98B0CD" or "#A9BEDD" => "#AAB9AA", _ => SiteColors.TryGetValue(key, out var mapped) ? mapped : Surfaces.Contains(key) ? "#30473C" : null };
            if (target is null) return color;
            var result = Read(target);
            // Four SiteColors targets are swapped again for this palette: #0B1220 maps to #141B22
            // in SiteColors and ends as #111B17.
            if (target == "#141B22") result = Read("#111B17");
            if (target == "#192129") result = Read("#17251E");
            if (target == "#222B33") result = Read("#22332A");
            if (target == "#34424C") result = Read("#405347");
            result.A = color.A;
            return result;
        }
        if (Current == "obronex")
        {
            if (SiteColors.TryGetValue($"#{color.R:X2}{color.G:X2}{color.B:X2}", out var mapped))
            {
                var result = Read(mapped); result.A = color.A; return result;
            }
            if (Surfaces.Contains($"#{color.R:X2}{color.G:X2}{color.B:X2}"))
            {
                double luminance = (color.R + color.G + color.B) / 3d;
                // Surfaces without a SiteColors entry are bucketed by their mean channel value.
                // For #283E5D, (40 + 62 + 93) / 3 = 65, which is under 85, so it becomes #34424C.
                var result = Read(luminance < 30 ? "#141B22" : luminance < 50 ? "#222B33" : luminance < 85 ? "#34424C" : luminance < 130 ? "#55796F" : "#81CCBD");
                result.A = color.A; return result;
            }
            return color;
        }
        if (!Surfaces.Contains($"#{color.R:X2}{color.G:X2}{color.B:X2}")) return color;
        // Current is neither weltaria nor obronex here, and Normalize keeps it an Id from All, so
        // First finds a match.
        var accent = Read(All.First(p => p.Id == Current).Accent);
        // Scales the accent so its relative luminance matches the surface's. With emerald
        // (#70D6B0, 189.6) and #283E5D (59.6), the ratio is 0.314, giving (35, 67, 55). Light
        // surfaces can push the ratio above 1: #A3B5CF with amethyst gives 1.09, and blue 239 ×
        // 1.09 ≈ 261 is clamped to 255.
        double ratio = (color.R * 0.2126 + color.G * 0.7152 + color.B * 0.0722) / (accent.R * 0.2126 + accent.G * 0.7152 + accent.B * 0.0722);
        return Color.FromArgb(color.A,
            (byte)Math.Clamp(Math.Round(accent.R * ratio), 0, 255),
            (byte)Math.Clamp(Math.Round(accent.G * ratio), 0, 255),
            (byte)Math.Clamp(Math.Round(accent.B * ratio), 0, 255));
    }

    private static Brush Themed(Brush source)
    {
        // Starting from the recorded original keeps repeated switches from compounding. A palette
        // that leaves every color alone returns the original itself.
        var original = Originals.TryGetValue(source, out var storedOriginal) ? storedOriginal : source;
        Brush result;
        if (original is SolidColorBrush sc)
        {
            var changed = Tint(sc.Color);
            if (changed == sc.Color) return original;
            result = new SolidColorBrush(changed) { Opacity = original.Opacity };
        }
        else if (original is GradientBrush g)
        {
            // Cloning allows the stops to be edited even when the source is frozen.
            var clone = g.Clone();
            bool changed = false;
            foreach (var stop in clone.GradientStops)
            {
                var next = Tint(stop.Color);
                changed |= next != stop.Color;
                stop.Color = next;
            }
            if (!changed) return original;
            result = clone;
        }
        else return source;
        // The result is always a new object, so adding its key never collides.
        Originals.Add(result, original);
        return result;
    }

    internal static Brush Brush(string hex) => Themed(new SolidColorBrush(Read(hex)));
    internal static Brush Theme(Brush brush) => Themed(brush);
    /// <summary>
    /// Unfrozen brushes are returned as they are and may be edited in place. A frozen brush is
    /// copied, and the copy is linked to the same untinted original, so later switches still start
    /// from it.
    /// </summary>
    internal static Brush Editable(Brush brush)
    {
        if (!brush.IsFrozen) return brush;
        var original = Originals.TryGetValue(brush, out var owner) ? owner : brush;
        // CloneCurrentValue preserves XAML resource values while avoiding a write on a frozen resource.
        var editable = brush.CloneCurrentValue();
        Originals.Add(editable, original);
        return editable;
    }

    internal static void Set(string id)
    {
        Current = Normalize(id);
        // Without a running Application, only Current changes.
        if (Application.Current is not null) foreach (Window window in Application.Current.Windows) Apply(window);
    }

    internal static void Apply(DependencyObject root)
    {
        var visited = new HashSet<DependencyObject>();
        void Visit(DependencyObject item)
        {
            if (!visited.Add(item)) return;
            // Elements tagged palette-swatch, and everything beneath them, keep their own colors.
            if (item is FrameworkElement { Tag: "palette-swatch" }) return;
            DependencyProperty[] properties = item switch
            {
                Border => new[] { Border.BackgroundProperty, Border.BorderBrushProperty },
                Control => new[] { Control.BackgroundProperty, Control.BorderBrushProperty, Control.ForegroundProperty },
                Panel => new[] { Panel.BackgroundProperty },
                TextBlock => new[] { TextBlock.ForegroundProperty, TextBlock.BackgroundProperty },
                Shape => new[] { Shape.FillProperty, Shape.StrokeProperty },
                _ => Array.Empty<DependencyProperty>()
            };
            foreach (var property in properties)
                if (item.GetValue(property) is Brush brush)
                {
                    var changed = Themed(brush);
                    // SetCurrentValue changes the effective value without replacing bindings or
                    // the value's source. The reference check skips brushes that Themed returned
                    // unchanged.
                    if (!ReferenceEquals(brush, changed)) item.SetCurrentValue(property, changed);
                }
            foreach (var child in LogicalTreeHelper.GetChildren(item).OfType<DependencyObject>()) Visit(child);
            // The visual tree also reaches template parts outside the logical tree. The visited
            // set keeps each node from being processed twice.
            if (item is Visual || item is System.Windows.Media.Media3D.Visual3D)
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(item); i++) Visit(VisualTreeHelper.GetChild(item, i));
        }
        Visit(root);
    }
}
