using System.Windows; using System.Windows.Controls; using System.Windows.Data; using System.Windows.Media;

namespace FontHarbor;

/// <summary>
/// Builders shared by the windows made in code, so their text, labels and buttons look alike.
/// </summary>
public static class DialogUi
{
    /// <summary>
    /// Shows the icon of the bound label beside it. The icon is bound through IconGeometryConverter,
    /// so it follows when a button's content is changed later.
    /// </summary>
    public static DataTemplate IconTemplate { get; } = CreateIconTemplate();

    public static TextBlock Text(string text, double size) => new() { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };

    public static Button Button(string label, RoutedEventHandler handler)
    {
        var button = new Button { Content = label, ContentTemplate = IconTemplate, Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 0, 6, 6) };
        button.Click += handler;
        return button;
    }

    public static void Label(Panel panel, string text) => panel.Children.Add(new TextBlock { Text = text, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 4) });

    /// <summary>The message with its inner cause, which often names what really failed (a refused connection, a timeout).</summary>
    public static string Error(Exception exception) => exception.InnerException is { } inner ? $"{exception.Message}（{inner.Message}）" : exception.Message;

    private static DataTemplate CreateIconTemplate()
    {
        var panel = new FrameworkElementFactory(typeof(StackPanel)); panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        var icon = new FrameworkElementFactory(typeof(System.Windows.Shapes.Path));
        icon.SetBinding(System.Windows.Shapes.Path.DataProperty, new Binding { Converter = new IconGeometryConverter() });
        icon.SetValue(System.Windows.Shapes.Shape.StrokeProperty, Brushes.SteelBlue); icon.SetValue(System.Windows.Shapes.Shape.StrokeThicknessProperty, 1.6);
        icon.SetValue(System.Windows.Shapes.Shape.StretchProperty, Stretch.Uniform); icon.SetValue(FrameworkElement.WidthProperty, 14.0); icon.SetValue(FrameworkElement.HeightProperty, 14.0);
        icon.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 6, 0)); icon.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        var text = new FrameworkElementFactory(typeof(TextBlock)); text.SetBinding(TextBlock.TextProperty, new Binding());
        panel.AppendChild(icon); panel.AppendChild(text);
        var template = new DataTemplate { VisualTree = panel }; template.Seal();
        return template;
    }
}
