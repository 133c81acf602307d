using System.Globalization;

namespace TelreRen;

/// <summary>The studio's two languages: every text a person reads goes through <see cref="T"/>.</summary>
public static class L
{
    public static string Lang { get; set; } = Saved();
    public static bool En => Lang == "en";
    public static string T(string es, string en) => En ? en : es;
    public static void Reload() => Lang = Saved();
    // Without a saved choice the Windows UI language decides: English stays English, anything
    // else gets Spanish.
    static string Saved() => AppSettings.LoadLang() ?? (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "en" ? "en" : "es");
}

/// <summary>The few choices kept outside a project, in the data folder.</summary>
public static class AppSettings
{
    // The same folder StudioWindow.DataFolder names.
    static string LangFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelreRen", "lang.txt");

    public static string? LoadLang()
    {
        try { return File.Exists(LangFile) && File.ReadAllText(LangFile).Trim() is var lang && lang is "es" or "en" ? lang : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Saves the choice first, so a failed write leaves the language as it was.</summary>
    public static void SaveLang(string lang)
    {
        if (lang is not ("es" or "en")) throw new ArgumentException("Unknown language", nameof(lang));
        Directory.CreateDirectory(Path.GetDirectoryName(LangFile)!);
        File.WriteAllText(LangFile, lang);
        L.Lang = lang;
    }
}
