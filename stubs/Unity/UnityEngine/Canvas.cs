// Stand-in for UnityEngine.Canvas: a root canvas in screen space covers the screen, scaled by scaleFactor (see RectTransform).
namespace UnityEngine;

public sealed class Canvas : Behaviour
{
    public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
    public Camera? worldCamera { get; set; }
    public float scaleFactor { get; set; } = 1;
    public int sortingOrder { get; set; }
}
