// Stand-in for Stunlock.Localization.Localization: the loaded language's texts; Version changes with each load.
namespace Stunlock.Localization;

public static class Localization
{
    private static Dictionary<string, string> s_texts = [];

    public static int Version { get; private set; }

    /// <summary>Host side: loads a language, replacing the previous one.</summary>
    public static void Load(IReadOnlyDictionary<string, string> texts)
    {
        s_texts = new(texts, StringComparer.Ordinal);
        Version++;
    }

    /// <summary>The text for the key, or an empty string when the language has none.</summary>
    public static string Get(LocalizationKey key) => key.Key is { } name && s_texts.TryGetValue(name, out var text) ? text : "";
}
