using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;

[assembly: AvaloniaTestApplication(typeof(Allalin.Tests.UI.HeadlessApp))]

namespace Allalin.Tests.UI;

/// <summary>The Avalonia application the view tests run in, headless.</summary>
public sealed class HeadlessApp : Application
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<HeadlessApp>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true });

    public override void Initialize() => Styles.Add(new FluentTheme());
}
