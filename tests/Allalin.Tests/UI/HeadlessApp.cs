using Avalonia;
using Avalonia.Headless;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Themes.Fluent;

[assembly: AvaloniaTestApplication(typeof(Allalin.Tests.UI.HeadlessApp))]

namespace Allalin.Tests.UI;

/// <summary>The Avalonia application the view tests run in, headless, with the styles and resources
/// App.axaml gives the real application.</summary>
public sealed class HeadlessApp : Application
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<HeadlessApp>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true });

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        Styles.Add(new StyleInclude(new Uri("avares://Allalin.Tests/"))
        {
            Source = new Uri("avares://Allalin.UI/src/Styles/AllalinTheme.axaml"),
        });
    }
}
