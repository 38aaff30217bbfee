// Stand-in for UnityEngine.UI.Selectable: interactable state, transition style, target graphic.
namespace UnityEngine.UI;

public class Selectable : MonoBehaviour
{
    public enum Transition { None, ColorTint }

    public bool interactable { get; set; } = true;
    public Transition transition { get; set; } = Transition.ColorTint;
    public Graphic targetGraphic { get; set; }
    /// <summary>Moves the keyboard highlight here; the highlight is drawing only.</summary>
    public void Select() { }
}
