// Stand-in for UnityEngine.UI.Mask: a stencil mask from the element's graphic.
namespace UnityEngine.UI;

public class Mask : MonoBehaviour
{
    public bool showMaskGraphic { get; set; } = true;
}
