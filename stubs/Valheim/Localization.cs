// Stand-in for the game's Localization: LoadCSV reads the language's column of the localization CSV
// (parsed with CsvHelper) into m_translations through AddWord, and Localize replaces each $key by its
// text. Not the game's code.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using CsvHelper;
using UnityEngine;

public sealed class LocalizationSettings
{
    public List<TextAsset> Localizations = new List<TextAsset>();
}

public sealed class Localization
{
    public static LocalizationSettings m_localizationSettings = new LocalizationSettings();
    private static Localization m_instance;
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language;

    public static Localization instance => m_instance ??= new Localization();

    public string GetSelectedLanguage() => m_language;

    /// <summary>Loads every localization asset in that language.</summary>
    public void SetLanguage(string language)
    {
        m_language = language;
        m_translations.Clear();
        foreach (var asset in m_localizationSettings.Localizations) LoadCSV(asset, language);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool LoadCSV(TextAsset asset, string language)
    {
        using var parser = new CsvParser(new StringReader(asset.text), CultureInfo.InvariantCulture);
        if (!parser.Read()) return false;
        var column = System.Array.IndexOf(parser.Record, language);
        if (column < 0) return false;
        while (parser.Read())
        {
            var record = parser.Record;
            if (record.Length > column && record[0].Length > 0) AddWord(record[0], record[column]);
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddWord(string key, string text) => m_translations[key] = text;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out var word) ? word : m.Value);
}
