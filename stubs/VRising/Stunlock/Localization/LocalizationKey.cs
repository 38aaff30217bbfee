// Stand-in for Stunlock.Localization.LocalizationKey: the key of a localized text.
namespace Stunlock.Localization;

public readonly record struct LocalizationKey(string Key);
