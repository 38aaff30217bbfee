/*
 * Works out scrollbar thumb size and position from content height, viewport height and scroll
 * offset, and maps a dragged pointer back to an offset.
 */
namespace CombatMeter.Client;

internal readonly record struct ScrollGeometry(float Range, float ThumbHeight, float ThumbTop, float Travel)
{
    public bool CanScroll => Range > 0;
    public static ScrollGeometry Calculate(float contentHeight, float viewportHeight, float offset)
    {
        var viewport = Math.Max(0, viewportHeight);
        var range = Math.Max(0, contentHeight - viewport);
        // Content that fits, or an empty viewport, gives a non-scrolling bar whose thumb fills the
        // viewport.
        if (viewport <= 0 || range <= 0) return new(0, viewport, 0, 0);
        // Thumb height is proportional to the visible share but at least 24, e.g. content 400 and
        // viewport 100 give range 300, thumb 25, travel 75, and offset 150 gives thumb top 37.5.
        var thumb = Math.Clamp(viewport * (viewport / contentHeight), Math.Min(24, viewport), viewport);
        var travel = viewport - thumb;
        return new(range, thumb, travel * Math.Clamp(offset / range, 0, 1), travel);
    }

    public float OffsetAt(float pointer, float grabOffset)
        => Travel <= 0 ? 0 : Math.Clamp((pointer - grabOffset) / Travel, 0, 1) * Range;
}
