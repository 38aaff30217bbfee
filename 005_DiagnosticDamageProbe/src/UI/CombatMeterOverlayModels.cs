/*
 * Immutable float pairs that hold a UI point's X and Y and a UI size's width and height, set only
 * by their constructors.
 */
namespace DiagnosticDamageProbe.UI;

internal readonly struct UiPoint
{
    internal readonly float X;
    internal readonly float Y;
    internal UiPoint(float x, float y) { X = x; Y = y; }
}
internal readonly struct UiSize
{
    internal readonly float Width;
    internal readonly float Height;
    internal UiSize(float width, float height) { Width = width; Height = height; }
}
