/*
 * Avalonia application that loads its XAML markup and, under the classic desktop lifetime, opens
 * MainWindow.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace talbera;

public class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Other lifetimes get no window.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desk)
            desk.MainWindow = new MainWindow();
        base.OnFrameworkInitializationCompleted();
    }
}
