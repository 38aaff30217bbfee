// Stand-in for UnityEngine.Vector4: a 4D float vector (sprite borders and paddings).
namespace UnityEngine;

public struct Vector4
{
    public float x;
    public float y;
    public float z;
    public float w;

    public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

    public static Vector4 zero => new(0, 0, 0, 0);
    public override string ToString() => $"({x:F2}, {y:F2}, {z:F2}, {w:F2})";
}
