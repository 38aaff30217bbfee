// Stand-in for UnityEngine.HorizontalWrapMode.
namespace UnityEngine;

public enum HorizontalWrapMode { Wrap }
