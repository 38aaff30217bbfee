// Stand-in for UnityEngine.RectTransform: the rectangle is computed from the parent rect, anchors, pivot, anchored position and size delta.
namespace UnityEngine;

public sealed class RectTransform : Transform
{
    private float _z;
    public RectTransform() { }
    public RectTransform(IntPtr pointer) : base(pointer) { }

    public Vector2 anchorMin { get; set; } = new(.5f, .5f);
    public Vector2 anchorMax { get; set; } = new(.5f, .5f);
    public Vector2 pivot { get; set; } = new(.5f, .5f);
    public Vector2 anchoredPosition { get; set; }
    public Vector2 sizeDelta { get; set; } = new(100, 100);

    /// <summary>A root screen-space canvas covers the screen: its size is the screen over the scale factor.</summary>
    private Canvas? ScreenCanvas => parent is null && GetComponent<Canvas>() is { renderMode: not RenderMode.WorldSpace } canvas ? canvas : null;

    private Rect ParentRect => parent is RectTransform rect ? rect.rect : default;

    public Rect rect
    {
        get
        {
            Vector2 size;
            if (ScreenCanvas is { } canvas)
                size = new Vector2(Screen.width, Screen.height) / Mathf.Max(canvas.scaleFactor, .0001f);
            else
            {
                var parentSize = ParentRect.size;
                size = new Vector2((anchorMax.x - anchorMin.x) * parentSize.x, (anchorMax.y - anchorMin.y) * parentSize.y) + sizeDelta;
            }
            return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
        }
    }

    /// <summary>The point in the parent rect that the anchored position is measured from.</summary>
    private Vector2 AnchorReference
    {
        get
        {
            var parentRect = ParentRect;
            var anchor = new Vector2(Mathf.Lerp(anchorMin.x, anchorMax.x, pivot.x), Mathf.Lerp(anchorMin.y, anchorMax.y, pivot.y));
            return new Vector2(parentRect.x + anchor.x * parentRect.width, parentRect.y + anchor.y * parentRect.height);
        }
    }

    public override Vector3 localPosition
    {
        get
        {
            if (ScreenCanvas is not null) return new(Screen.width * pivot.x, Screen.height * pivot.y, 0);
            var point = AnchorReference + anchoredPosition;
            return new(point.x, point.y, _z);
        }
        set
        {
            anchoredPosition = (Vector2)value - AnchorReference;
            _z = value.z;
        }
    }

    public override Vector3 localScale
    {
        get => ScreenCanvas is { } canvas ? Vector3.one * canvas.scaleFactor : base.localScale;
        set => base.localScale = value;
    }

    internal override void Adopt(Transform old)
    {
        base.Adopt(old);
        localPosition = old.localPosition;
    }
}
