// Stand-in for the game's tooltip panel: shows a title, subtitle and body in its texts (in child order) near a screen point.
using TMPro;
using UnityEngine;

namespace ProjectM.UI;

public class FakeTooltip : MonoBehaviour
{
    public FakeTooltip() { }
    public FakeTooltip(IntPtr pointer) : base(pointer) { }

    public bool UseAdditionalTooltip = true;
    public RectTransform ClampWithinRect;

    public void SetTooltip(Vector3 position, string title, string subtitle, string text, Sprite? icon)
    {
        var texts = GetComponentsInChildren<TextMeshProUGUI>(true);
        string[] values = [title, subtitle, text];
        for (var index = 0; index < texts.Length && index < values.Length; index++) texts[index].text = values[index];
        gameObject.SetActive(true);
        // The panel's pivot goes to the point, moved back inside the clamp rect when it would stick out.
        var rect = transform as RectTransform;
        rect.position = position;
        if (ClampWithinRect == null) return;
        var bounds = ClampWithinRect.rect;
        var local = (Vector2)ClampWithinRect.InverseTransformPoint(rect.position);
        var own = rect.rect;
        local.x = Mathf.Clamp(local.x, bounds.xMin - own.xMin, Mathf.Max(bounds.xMin - own.xMin, bounds.xMax - own.xMax));
        local.y = Mathf.Clamp(local.y, bounds.yMin - own.yMin, Mathf.Max(bounds.yMin - own.yMin, bounds.yMax - own.yMax));
        rect.position = ClampWithinRect.TransformPoint(local);
    }

    public void DisableTooltip() => gameObject.SetActive(false);
}
