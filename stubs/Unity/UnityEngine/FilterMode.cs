// Stand-in for UnityEngine.FilterMode.
namespace UnityEngine;

public enum FilterMode { Bilinear = 1 }
