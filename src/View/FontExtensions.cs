/*
 * Resolves a font family name, returning an empty string when custom fonts are turned off or
 * lookup throws.
 */
using Microsoft.Maui.Storage;

namespace SolreTor.View;

public static class FontExtensions
{
    public static string SafeFontFamily(this string fontName)
    {
        try
        {
            var pfUseCustomFonts = Preferences.Get("UseCustomFonts", "true");
            // Only the exact text "false" disables custom fonts; a missing key reads as "true".
            if (pfUseCustomFonts == "false")
            {
                return string.Empty;
            }
            return FontFallback.GetSafeFontFamily(fontName);
        }
        catch
        {
            return string.Empty; // Return default font on error
        }
    }
}
