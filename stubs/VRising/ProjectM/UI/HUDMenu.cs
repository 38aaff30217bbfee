// Stand-in for an entry of the game HUD canvas's menu list: the menu's window prefab.
using UnityEngine;

namespace ProjectM.UI;

public sealed class HUDMenu
{
    public GameObject Prefab;
}
