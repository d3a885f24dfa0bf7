using Microsoft.Maui.Devices;

namespace SolreTor.View;

public static class FontFallback
{
    public static string GetSafeFontFamily(string preferredFont, string? fallbackFont = null)
    {
        try
        {
            if (FontExists(preferredFont))
            {
                return preferredFont;
            }

            // With no fallback given, an empty name selects the platform default font.
            return fallbackFont ?? string.Empty; // Return default if no fallback is provided
        }
        catch
        {
            return fallbackFont ?? string.Empty; // Default font on error
        }
    }

    /// <summary>
    /// The check is made against the platform and the name alone; it never inspects installed
    /// fonts.
    /// </summary>
    private static bool FontExists(string fontName)
    {
        // Placeholder logic for checking font availability
        if (DeviceInfo.Platform == DevicePlatform.Android && fontName == "Poppins")
        {
            return false; // Simulating missing Poppins font on Android
        }

        return true;
    }
}
