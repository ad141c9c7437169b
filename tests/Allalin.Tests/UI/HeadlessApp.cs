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
    /// <summary>The terminals the tests open start /bin/sh rather than the account's login shell, whose rc files
    /// (pyenv's rehash on the CI image) leave a lock behind when a test closes the terminal at once, and the
    /// next shell then waits on it.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void UsePlainShell() => Environment.SetEnvironmentVariable("SHELL", "/bin/sh");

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
