// Stand-in for the game's HUD canvas behaviour: the parents that HUD parts, tooltips and menus live under.
using UnityEngine;

namespace ProjectM.UI;

public class UICanvasBase : MonoBehaviour
{
    public UICanvasBase() { }
    public UICanvasBase(IntPtr pointer) : base(pointer) { }

    public RectTransform HUDParent;
    public RectTransform TooltipsParent;
    public GameObject ArenaSummaryParentPrefab;
    public List<HUDMenu> HUDMenus = [];
}
