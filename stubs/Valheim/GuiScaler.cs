// Stand-in for Valheim's GuiScaler: the component that scales a canvas with the game's UI size setting.
using UnityEngine;

public class GuiScaler : MonoBehaviour
{
}
