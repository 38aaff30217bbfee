// Stand-in for the game's ability tooltip data: display name key and icon.
using Stunlock.Localization;
using UnityEngine;

namespace ProjectM;

public sealed class AbilityTooltipData
{
    public LocalizationKey Name;
    public Sprite Icon;
}
