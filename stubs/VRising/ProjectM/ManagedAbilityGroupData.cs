// Stand-in for the game's managed ability group data: display name key and icon.
using Stunlock.Localization;
using UnityEngine;

namespace ProjectM;

public sealed class ManagedAbilityGroupData
{
    public LocalizationKey Name;
    public Sprite Icon;
}
