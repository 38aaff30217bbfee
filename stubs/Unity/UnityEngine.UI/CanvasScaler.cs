// Stand-in for UnityEngine.UI.CanvasScaler: how a canvas is scaled to the screen.
using UnityEngine;

namespace UnityEngine.UI;

public class CanvasScaler : MonoBehaviour
{
    public enum ScaleMode { ConstantPixelSize }

    public ScaleMode uiScaleMode { get; set; }
}
