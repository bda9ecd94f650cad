using Avalonia;
using Avalonia.Headless;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(ZenveVan.Tests.TestApp))]
// The client keeps its files under one per-user folder that each test points elsewhere, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenveVan.Tests;

/// <summary>The program's own App (styles, resources, templates) on Avalonia's headless platform.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<ZenveVan.Mac.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
