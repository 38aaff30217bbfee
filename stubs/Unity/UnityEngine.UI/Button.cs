// Stand-in for UnityEngine.UI.Button: a selectable control.
namespace UnityEngine.UI;

public class Button : Selectable
{
}
