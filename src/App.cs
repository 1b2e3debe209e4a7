using System.Windows;

namespace FontHarbor;

/// <summary>The start: the program is one main window built in code, with no XAML.</summary>
public sealed class App : Application
{
    [STAThread]
    public static void Main() => new App().Run(new MainWindow());
}
