// Stand-in for UnityEngine.UI.Text: a label's string and style; its preferred width is estimated at half the font size per character (no glyph metrics).
using UnityEngine;

namespace UnityEngine.UI;

public class Text : MaskableGraphic
{
    public string text { get; set; } = "";
    public Font font { get; set; }
    public int fontSize { get; set; } = 14;
    public FontStyle fontStyle { get; set; }
    public TextAnchor alignment { get; set; }
    public bool supportRichText { get; set; } = true;
    public HorizontalWrapMode horizontalOverflow { get; set; }
    public VerticalWrapMode verticalOverflow { get; set; }
    public float preferredWidth => (text ?? "").Length * fontSize * .5f;
}
