// Stand-in for TMPro.TextAlignmentOptions.
namespace TMPro;

public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, MidlineLeft, Midline, MidlineRight, BottomLeft, Bottom, BottomRight }
