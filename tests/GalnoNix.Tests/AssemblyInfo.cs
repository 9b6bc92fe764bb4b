using Avalonia;
using Avalonia.Headless;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: AvaloniaTestApplication(typeof(GalnoNix.Tests.HeadlessApp))]

namespace GalnoNix.Tests;

public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<GalnoNix.Ui.TintaApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
