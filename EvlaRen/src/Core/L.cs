namespace EvlaRen.Core;

/// <summary>Returns Dutch or English text based on current app language setting.</summary>
public static class L
{
    /// <summary>
    /// Any language starting with "en" picks English; everything else falls back to Dutch.
    /// </summary>
    public static string T(string nl, string en) => AppSettings.Lang.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? en : nl;
}
