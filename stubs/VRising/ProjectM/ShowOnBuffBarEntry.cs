// Stand-in for an entry of the game's buff bar data: header key, icon and whether the parent's name applies.
using Stunlock.Localization;
using UnityEngine;

namespace ProjectM;

public sealed class ShowOnBuffBarEntry
{
    public LocalizationKey Header;
    public Sprite Icon;
    public bool UseParentNameAndDescription;
}
