// Stand-in for UnityEngine.Sprites.DataUtility: sprite geometry helpers.
using UnityEngine;

namespace UnityEngine.Sprites;

public static class DataUtility
{
    /// <summary>Left, bottom, right and top space between the sprite rect and its texture rect.</summary>
    public static Vector4 GetPadding(Sprite sprite)
    {
        var offset = sprite.textureRectOffset;
        var inner = sprite.textureRect;
        return new(offset.x, offset.y, sprite.rect.width - inner.width - offset.x, sprite.rect.height - inner.height - offset.y);
    }
}
