/*
 * Applies an Android typeface to the label's text view from a font name of the form family_style.
 * The style is reduced to Regular, Bold or Italic, then mapped to an asset under fonts, probing
 * .ttf before .otf by loading each candidate. An empty name, no matching asset or any load failure
 * leaves the current typeface unchanged.
 */
using Android.Content;
using Android.Graphics;
using Android.Widget;

namespace SolreTor
{
    public partial class MauiLabel
    {
/// <summary>
/// For example, Name_Bold resolves to fonts/Name-Bold.ttf if it loads, else fonts/Name-Bold.otf. A
/// bare Name or an unknown style such as Name_Light falls back to Regular, giving fonts/Name.ttf.
/// The weight is discarded.
/// </summary>
public void SetCustomFont(string fontName) { if (string.IsNullOrEmpty(fontName)) return; string? fontFile = GetFontFile(fontName); if (fontFile == null) return; try { Typeface typeface = Typeface.CreateFromAsset(context.Assets, fontFile); mainTextView.Typeface = typeface; } catch { } } private string? GetFontFile(string fontName) { string styleAndFamily = GetFontStyleWithDefaultValue(fontName); if (!styleAndFamily.Contains("_")) return null; string[] parts = styleAndFamily.Split('_'); if (parts.Length < 2) return null; string family = parts[0]; string style = parts[1]; string fileName = style.ToLower() == "regular" ? family : family + "-" + style; var extensions = new[] { ".ttf", ".otf" }; string fontPath = $"fonts/{fileName}"; foreach (var ext in extensions) { string path = fontPath + ext; try { Typeface typeface = Typeface.CreateFromAsset(context.Assets, path); if (typeface != null) return path; } catch { } } return null; } private string GetFontStyleWithDefaultValue(string fontName) { string splitter = "_"; string selectedStyle = "regular"; if (fontName?.Contains(splitter) == true) { string[] fontNameArray = fontName.Split('_'); if (fontNameArray.Length >= 2) { selectedStyle = fontNameArray[1].ToLower(); } } var (style, weight) = GetStyleForName(selectedStyle); return fontName.Split(splitter)[0] + splitter + style; } public static (string style, int weight) GetStyleForName(string styleName) { switch (styleName.ToLower()) { case "regular": return ("Regular", 400); case "bold": return ("Bold", 700); case "italic": return ("Italic", 400); } return ("Regular", 400); }
    }
}
