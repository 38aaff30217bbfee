// Stand-in for TMPro.TMP_Text: text, font and layout settings; sizes are measured from an average glyph width, nothing is drawn.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro;

public class TMP_Text : MaskableGraphic
{
    private const float GlyphWidth = .55f;
    private const float LineHeight = 1.2f;
    private Material? _sharedMaterial;

    public string text { get; set; } = "";
    public TMP_FontAsset font { get; set; }
    public Material fontSharedMaterial { get => _sharedMaterial ?? font?.material; set => _sharedMaterial = value; }
    public float fontSize { get; set; } = 36;
    public bool enableAutoSizing { get; set; }
    public float fontSizeMin { get; set; } = 18;
    public float fontSizeMax { get; set; } = 72;
    public bool richText { get; set; } = true;
    public bool enableWordWrapping { get; set; } = true;
    public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
    public TextOverflowModes overflowMode { get; set; }
    public float extraPadding { get; private set; }

    /// <summary>The width and height the text needs at its font size, one line per newline.</summary>
    public Vector2 GetPreferredValues(string value)
    {
        var lines = (value ?? "").Split('\n');
        return new(lines.Max(x => x.Length) * fontSize * GlyphWidth, lines.Length * fontSize * LineHeight);
    }

    /// <summary>Extra room around the glyphs for the material's outline.</summary>
    public void UpdateMeshPadding()
    {
        var material = fontSharedMaterial;
        extraPadding = material is null ? 0 : Mathf.Max(0, material.GetFloat("_OutlineWidth")) * fontSize;
    }
}
