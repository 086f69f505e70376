/*
 * Loads the app's XAML and applies the saved theme before the main window exists, so its
 * DynamicResource brushes are already filled on first render; the window is created only under the
 * desktop lifetime.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Qualarex.Launcher.Themes;

namespace Qualarex.Launcher;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        ThemeManager.ApplyTheme(ThemeManager.GetSelectedTheme());
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow();

        base.OnFrameworkInitializationCompleted();
    }
}
