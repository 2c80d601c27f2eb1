namespace EvlaRen.Core;

/// <summary>
/// Process-wide settings. Lang is read from the "Lang" setting at start; Tier has no setting and
/// stays on the free decoys.
/// </summary>
public static class AppSettings
{
    public static string Lang { get; set; } = "nl";

    public static string Tier { get; } = "basic";
}
