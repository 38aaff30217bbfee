// Stand-in for UnityEngine.TextAnchor: where text sits inside its rectangle.
namespace UnityEngine;

public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
