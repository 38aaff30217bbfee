// Stand-in for TMPro.TextAlignmentOptions.
namespace TMPro;

public enum TextAlignmentOptions { TopLeft, Center = 4, MidlineLeft = 6, MidlineRight = 8 }
