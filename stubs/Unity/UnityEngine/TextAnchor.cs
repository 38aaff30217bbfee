// Stand-in for UnityEngine.TextAnchor: where text sits inside its rectangle.
namespace UnityEngine;

public enum TextAnchor { MiddleLeft = 3, MiddleCenter, MiddleRight }
