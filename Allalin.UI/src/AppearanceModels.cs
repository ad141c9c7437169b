namespace Allalin.UI;

/// <summary>The font families the interface can be drawn in.</summary>
public enum AppearanceFont
{
    /// <summary>
    /// Zero is kept for a value that was never set, so a default or unreadable setting never
    /// silently picks a font.
    /// </summary>
    Unknown = 0,
    Inter,
    System,
    Monospaced
}

public enum AppearanceStyle
{
    Unknown = 0,
    Light,
    Dark
}

public enum AppearanceAccent
{
    Unknown = 0,
    System,
    Blue,
    Teal,
    Green,
    Purple,
    Pink,
    Orange,
    Red
}

/// <summary>
///     How much larger a panel's text shows as. <see cref="Default" /> scales by one, so picking it leaves the window
///     exactly as this version draws it.
/// </summary>
public enum AppearanceTextSize
{
    /// <summary>
    /// Zero means no choice was made, so an unset size is not mistaken for Default.
    /// </summary>
    Unknown = 0,
    Default,
    Large,
    Larger,
    Largest
}
