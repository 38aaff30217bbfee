// Stand-in for UnityEngine.UI.RectMask2D: marks a rectangle that clips its children.
namespace UnityEngine.UI;

public class RectMask2D : MonoBehaviour
{
}
