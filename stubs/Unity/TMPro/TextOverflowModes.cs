// Stand-in for TMPro.TextOverflowModes.
namespace TMPro;

public enum TextOverflowModes { Ellipsis = 1 }
