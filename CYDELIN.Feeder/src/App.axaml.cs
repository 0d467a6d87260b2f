/*
 * Loads the XAML resources, opens the main window under a classic desktop lifetime, and lets
 * callers switch the whole application's theme.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace CYDELIN.Feeder;

public class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    /// <summary>
    /// True picks Dark, false picks Light, and null picks Default, which follows the system theme;
    /// Current must already exist.
    /// </summary>
    public static void ApplyDarkMode(bool? dark) =>
        Current!.RequestedThemeVariant =
            dark == true  ? Avalonia.Styling.ThemeVariant.Dark :
            dark == false ? Avalonia.Styling.ThemeVariant.Light :
                            Avalonia.Styling.ThemeVariant.Default;

    public override void OnFrameworkInitializationCompleted()
    {
        // Other lifetimes get no main window here.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow();
        base.OnFrameworkInitializationCompleted();
    }
}
