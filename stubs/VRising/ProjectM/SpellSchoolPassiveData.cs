// Stand-in for the game's spell-school passive data: header key and icon.
using Stunlock.Localization;
using UnityEngine;

namespace ProjectM;

public sealed class SpellSchoolPassiveData
{
    public LocalizationKey Header;
    public Sprite Icon;
}
