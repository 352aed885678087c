/*
 * Supplies the dark, rounded look shared by the overlay's controls. Factory methods return styled
 * cards, headings, labels, buttons and expanders, and Input restyles an existing text box or combo
 * box in place. Control templates are written as XAML strings and go through Template, which
 * parses each distinct string once and hands the same sealed instance to every control that asks
 * for it. Heading, Label and Action pass their text through LiveLanguage.Ui, so the language must
 * be set before they are built; Fold uses its title as given.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

namespace Obronex.Meter;

internal static class OverlayUi
{
    /// <summary>
    /// Entries are keyed by the full XAML text, so two callers share an entry only when their
    /// strings are identical character for character.
    /// </summary>
    private static readonly Dictionary<string, ControlTemplate> templates = [];

    private static ControlTemplate Template(string xaml)
    {
        if (templates.TryGetValue(xaml, out var existing)) return existing;
        // A malformed string throws here and nothing is cached, so the next call with it parses
        // and throws again.
        var result = (ControlTemplate)XamlReader.Parse(xaml);
        // Sealing makes the template read-only, which lets one instance be applied to many
        // controls.
        result.Seal();
        return templates[xaml] = result;
    }
    internal static Brush Color(string value)
        => LivePalette.Brush(value);
    internal static Border Card(UIElement child) => new()
    {
        Child = child,
        Background = LiveGlass.Surface("#182639", 190),
        BorderBrush = Color("#663F5878"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14),
        Padding = new Thickness(8), Margin = new Thickness(0, 2, 0, 4)
    };
    internal static StackPanel Heading(string title, string subtitle) => new()
    {
        Margin = new Thickness(1, 3, 1, 6),
        Children =
        {
            new TextBlock { Text=LiveLanguage.Ui(title), FontSize=15, FontWeight=FontWeights.SemiBold, Foreground=Color("#EDF3FF") },
            new TextBlock { Text=LiveLanguage.Ui(subtitle), FontSize=10, Foreground=Color("#98B0CD"), TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,4,0,0) }
        }
    };
    internal static TextBlock Label(string text) => new()
    {
        Text = LiveLanguage.Ui(text), Foreground = Color("#A9BEDD"), FontSize = 12,
        Margin = new Thickness(0, 2, 0, 2), TextWrapping = TextWrapping.Wrap
    };
    /// <summary>
    /// Sets colors, padding and size on any control. A combo box also gets the template from
    /// ModernCombo, and a text box gets a rounded one.
    /// </summary>
    internal static void Input(Control input)
    {
        input.Background = Color("#192638"); input.Foreground = Color("#EAF1FF");
        input.BorderBrush = Color("#3A5272"); input.BorderThickness = new Thickness(1);
        input.Padding = new Thickness(7, 4, 7, 4); input.MinHeight = 28; input.FontSize = 12;
        input.Margin = new Thickness(0, 2, 0, 3);
        if (input is ComboBox combo) ModernCombo(combo);
        if (input is TextBox text)
        {
            text.CaretBrush = Brushes.White;
            // WPF's TextBox puts its editable text into the element named PART_ContentHost, so the
            // ScrollViewer must keep that name or the box shows no text.
            text.Template = Template(
                "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
                "TargetType='TextBox'><Border Background='{TemplateBinding Background}' " +
                "BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' " +
                "CornerRadius='10' Padding='{TemplateBinding Padding}'>" +
                "<ScrollViewer x:Name='PART_ContentHost' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'/>" +
                "</Border></ControlTemplate>");
        }
    }
    /// <summary>
    /// Both the shown text and the tooltip are the translated label. The click handler calls the
    /// action directly, so an exception from it is not caught here.
    /// </summary>
    internal static Button Action(string text, Action action, bool primary = false)
    {
        var button = new Button { Content = LiveLanguage.Ui(text), FontSize = 12, MinHeight = 28, Padding = new Thickness(9, 4, 9, 4), Margin = new Thickness(0, 2, 4, 2), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        button.Background = Color(primary ? "#365577" : "#25364C"); button.BorderBrush = Color(primary ? "#789CDE" : "#3A5272"); button.ToolTip = LiveLanguage.Ui(text);
        button.Foreground = Color("#EDF3FF");
        // The keyboard-focus trigger comes after the hover trigger, so when both hold, WPF applies
        // the later one and the focus color wins. A disabled button fades to 45% opacity.
        button.Template = Template(
            "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
            "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>" +
            "<Border x:Name='Shell' Background='{TemplateBinding Background}' " +
            "BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1' CornerRadius='11' " +
            "Padding='{TemplateBinding Padding}'><ContentPresenter HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}' " +
            "VerticalAlignment='Center'/></Border><ControlTemplate.Triggers>" +
            "<Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Shell' " +
            "Property='BorderBrush' Value='#81CCBD'/></Trigger>" +
            "<Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='Shell' " +
            "Property='BorderBrush' Value='#B3E3D6'/></Trigger>" +
            "<Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='.45'/></Trigger>" +
            "</ControlTemplate.Triggers></ControlTemplate>");
        button.Click += (_, _) => action();
        return button;
    }
    /// <summary>
    /// The title is not looked up in LiveLanguage, and the content is wrapped in a Card.
    /// </summary>
    internal static Expander Fold(string title, UIElement content)
    {
        var fold = new Expander { Header = title, Content = Card(content), Foreground = Color("#DCE8FA"), FontSize = 12, Margin = new Thickness(0, 4, 0, 4) };
        // The toggle is bound two-way to IsExpanded, so the body opens both when the toggle is
        // clicked and when IsExpanded is set in code. The Body presenter has no content binding of
        // its own; it shows the Expander's Content because WPF gives a presenter in a content
        // control's template that default.
        fold.Template = Template(
            "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"Expander\">\r\n" +
            " <StackPanel><ToggleButton IsChecked=\"{Binding IsExpanded,RelativeSource={RelativeSource TemplatedParent},Mode=TwoWay}\" Background=\"#182639\" Foreground=\"{TemplateBinding Foreground}\" BorderBrush=\"#30435D\" BorderThickness=\"1\" Padding=\"9,6\" HorizontalContentAlignment=\"Stretch\">\r\n" +
            "  <ToggleButton.Template><ControlTemplate TargetType=\"ToggleButton\"><Border x:Name=\"Shell\" Background=\"{TemplateBinding Background}\" BorderBrush=\"{TemplateBinding BorderBrush}\" BorderThickness=\"1\" CornerRadius=\"10\" Padding=\"{TemplateBinding Padding}\"><Grid><Grid.ColumnDefinitions><ColumnDefinition Width=\"*\"/><ColumnDefinition Width=\"16\"/></Grid.ColumnDefinitions><ContentPresenter VerticalAlignment=\"Center\"/><TextBlock x:Name=\"Arrow\" Grid.Column=\"1\" Text=\"›\" FontSize=\"16\" Foreground=\"#9BB8DB\" HorizontalAlignment=\"Right\" VerticalAlignment=\"Center\"/></Grid></Border><ControlTemplate.Triggers><Trigger Property=\"IsChecked\" Value=\"True\"><Setter TargetName=\"Arrow\" Property=\"Text\" Value=\"⌄\"/></Trigger><Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"Shell\" Property=\"BorderBrush\" Value=\"#7697BF\"/></Trigger></ControlTemplate.Triggers></ControlTemplate></ToggleButton.Template>\r\n" +
            "  <ContentPresenter Content=\"{TemplateBinding Header}\"/></ToggleButton><ContentPresenter x:Name=\"Body\" Visibility=\"Collapsed\" Margin=\"0,2,0,0\"/></StackPanel>\r\n" +
            " <ControlTemplate.Triggers><Trigger Property=\"IsExpanded\" Value=\"True\"><Setter TargetName=\"Body\" Property=\"Visibility\" Value=\"Visible\"/></Trigger></ControlTemplate.Triggers>\r\n</ControlTemplate>");
        return fold;
    }
    /// <summary>
    /// Builds the content only on the first expansion. The placeholder given to Fold is dropped,
    /// and the handler fills Content once; after that, ??= leaves it alone on later expansions.
    /// </summary>
    internal static Expander LazyFold(string title, Func<UIElement> create)
    {
        var fold = Fold(title, new Border());
        fold.Content = null;
        // If create throws, Content stays null and the next expansion tries again.
        fold.Expanded += (_, _) => fold.Content ??= Card(create());
        return fold;
    }
    internal static void ModernCombo(ComboBox combo)
    {
        // The hint shown when nothing is selected comes from Tag. This French default is set only
        // when the caller left Tag null, and it isn't run through LiveLanguage.
        combo.Tag ??= "Choisir…";
        // ComboBox looks for a Popup named PART_Popup for its drop-down, so that name must stay.
        // The toggle isn't focusable, so focus stays on the combo. The selection and hint overlays
        // ignore hit tests, so clicks on them reach the toggle. When SelectedIndex is -1, the
        // selection is hidden and the hint is shown. The popup is at least as wide as the combo
        // and scrolls past 240 units.
        combo.Template = Template(
            "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" TargetType=\"ComboBox\">\r\n" +
            " <Grid><ToggleButton Focusable=\"False\" IsChecked=\"{Binding IsDropDownOpen,RelativeSource={RelativeSource TemplatedParent},Mode=TwoWay}\" Background=\"{TemplateBinding Background}\" BorderBrush=\"{TemplateBinding BorderBrush}\" BorderThickness=\"1\">\r\n" +
            "  <ToggleButton.Template><ControlTemplate TargetType=\"ToggleButton\"><Border x:Name=\"Shell\" Background=\"{TemplateBinding Background}\" BorderBrush=\"{TemplateBinding BorderBrush}\" BorderThickness=\"1\" CornerRadius=\"10\"><TextBlock Text=\"⌄\" Foreground=\"#9BB8DB\" FontSize=\"15\" HorizontalAlignment=\"Right\" VerticalAlignment=\"Center\" Margin=\"0,0,11,0\"/></Border><ControlTemplate.Triggers><Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"Shell\" Property=\"BorderBrush\" Value=\"#7697BF\"/></Trigger><Trigger Property=\"IsChecked\" Value=\"True\"><Setter TargetName=\"Shell\" Property=\"BorderBrush\" Value=\"#DCC38C\"/></Trigger></ControlTemplate.Triggers></ControlTemplate></ToggleButton.Template>\r\n" +
            " </ToggleButton><ContentPresenter x:Name=\"Selection\" Content=\"{TemplateBinding SelectionBoxItem}\" ContentTemplate=\"{TemplateBinding SelectionBoxItemTemplate}\" ContentTemplateSelector=\"{TemplateBinding ItemTemplateSelector}\" ContentStringFormat=\"{TemplateBinding SelectionBoxItemStringFormat}\" Margin=\"10,7,30,7\" VerticalAlignment=\"Center\" IsHitTestVisible=\"False\"/><TextBlock x:Name=\"Hint\" Text=\"{TemplateBinding Tag}\" Foreground=\"#9BB8DB\" Visibility=\"Collapsed\" Margin=\"10,7,30,7\" VerticalAlignment=\"Center\" IsHitTestVisible=\"False\"/>\r\n" +
            " <Popup x:Name=\"PART_Popup\" IsOpen=\"{TemplateBinding IsDropDownOpen}\" AllowsTransparency=\"True\" Focusable=\"False\" Placement=\"Bottom\" PopupAnimation=\"Fade\"><Border Background=\"#142135\" BorderBrush=\"#455D7B\" BorderThickness=\"1\" CornerRadius=\"10\" Padding=\"5\" MinWidth=\"{Binding ActualWidth,RelativeSource={RelativeSource TemplatedParent}}\"><ScrollViewer MaxHeight=\"240\" CanContentScroll=\"True\" VerticalScrollBarVisibility=\"Auto\"><ItemsPresenter KeyboardNavigation.DirectionalNavigation=\"Contained\"/></ScrollViewer></Border></Popup></Grid>\r\n" +
            " <ControlTemplate.Triggers><Trigger Property=\"SelectedIndex\" Value=\"-1\"><Setter TargetName=\"Selection\" Property=\"Visibility\" Value=\"Collapsed\"/><Setter TargetName=\"Hint\" Property=\"Visibility\" Value=\"Visible\"/></Trigger><Trigger Property=\"IsEnabled\" Value=\"False\"><Setter Property=\"Opacity\" Value=\".45\"/></Trigger></ControlTemplate.Triggers>\r\n</ControlTemplate>");
    }
}
