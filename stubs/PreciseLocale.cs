// Stand-in for the device's locale plug-in, which is not rebuilt: the region comes from this
// machine's locale in the LANG environment variable.
using System;

public static class PreciseLocale
{
    /// <summary>
    /// The two-letter region, as in fr_FR.UTF-8 -> FR; empty when there is none.
    /// </summary>
    public static string GetRegion()
    {
        var lang = (Environment.GetEnvironmentVariable("LANG") ?? string.Empty).Split('.', '@')[0];
        int separator = lang.IndexOfAny(new[] { '_', '-' });
        return separator < 0 ? string.Empty : lang.Substring(separator + 1).ToUpperInvariant();
    }
}
