// Stand-in for UnityEngine.ColorUtility: hexadecimal colour strings.
namespace UnityEngine;

public static class ColorUtility
{
    public static string ToHtmlStringRGB(Color color)
    {
        Color32 c = color;
        return $"{c.r:X2}{c.g:X2}{c.b:X2}";
    }
}
