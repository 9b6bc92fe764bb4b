using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;

namespace GalnoNix.Ui;

/// <summary>
/// Avalonia application that hosts every window; the process lives on after windows close until an
/// explicit shutdown.
/// </summary>
public sealed class TintaApp : Application
{
    // Runs once the framework is up: the driver builds its daemon from here.
    public static Action<TintaApp>? Started;

    /// <summary>
    /// The Fluent theme must be added here, before any window is built, or controls render
    /// unstyled.
    /// </summary>
    public override void Initialize()
    {
        // Styles resolve light or dark by the OS effective appearance.
        Styles.Add(new Avalonia.Themes.Fluent.FluentTheme());
        // Default follows the OS appearance, so light and dark switch with the system instead of
        // being pinned.
        RequestedThemeVariant = ThemeVariant.Default;
        // Set Name so the app's display name is "TintaSign" rather than the
        // assembly-derived one.
        Name = "TintaSign";
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Only desktop lifetimes have ShutdownMode; under any other lifetime the app keeps that
        // lifetime's own shutdown behaviour.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime d)
            // Closing a window does not end the app; it shuts down only on request.
            d.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // The hook runs before the base call, so the daemon exists by the time framework start-up
        // finishes; a null hook starts nothing.
        Started?.Invoke(this);
        // Base completion stays last so setup above is in place before the framework goes on.
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Builds the app: platform detection, the Inter font, and no dock icon on macOS.
    /// </summary>
    public static AppBuilder Build() => AppBuilder.Configure<TintaApp>()
        .UsePlatformDetect()
        .WithInterFont()
        .With(new MacOSPlatformOptions { ShowInDock = false });
}
