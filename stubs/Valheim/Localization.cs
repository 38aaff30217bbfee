// Stand-in for Valheim's Localization: the selected language and its token table ("$token" to text).
using System.Collections.Generic;

public class Localization
{
    public static Localization instance;
    private string m_language = "English";
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public string GetSelectedLanguage() => m_language;
    public void SetLanguage(string language) => m_language = language;
    public void AddWord(string key, string text) => m_translations[key] = text;
    /// <summary>An unknown token comes back bracketed, as "[token]".</summary>
    public string Localize(string text) =>
        text.StartsWith("$") ? (m_translations.TryGetValue(text.Substring(1), out var word) ? word : "[" + text.Substring(1) + "]") : text;
}
