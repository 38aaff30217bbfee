// Stand-in for UnityEngine.UI.ScrollRect: the scroll view's settings (its own scrolling runs only when enabled, which no caller does).
using UnityEngine;

namespace UnityEngine.UI;

public class ScrollRect : MonoBehaviour
{
    public enum MovementType { Elastic = 1, Clamped }

    public RectTransform viewport { get; set; }
    public RectTransform content { get; set; }
    public bool horizontal { get; set; } = true;
    public bool vertical { get; set; } = true;
    public MovementType movementType { get; set; } = MovementType.Elastic;
    public float scrollSensitivity { get; set; } = 1;
}
