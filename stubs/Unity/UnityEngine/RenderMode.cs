// Stand-in for UnityEngine.RenderMode.
namespace UnityEngine;

public enum RenderMode { ScreenSpaceOverlay, WorldSpace = 2 }
