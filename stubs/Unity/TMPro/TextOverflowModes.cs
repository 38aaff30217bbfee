// Stand-in for TMPro.TextOverflowModes.
namespace TMPro;

public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
