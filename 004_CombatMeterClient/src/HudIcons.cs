/*
 * Draws three white icons (a gear and a closed and open padlock) as signed distance fields. Create
 * samples each field over a 128x128 grid spanning -1 to 1, turns the distance into antialiased
 * alpha, and wraps the result in a sprite. Every texture and sprite created is recorded so Dispose
 * can destroy them all.
 */
using UnityEngine;

namespace CombatMeter.Client;

internal sealed class HudIcons : IDisposable
{
    public Sprite Cog { get; }
    public Sprite Locked { get; }
    public Sprite Unlocked { get; }

    private readonly List<Texture2D> _textures = [];
    private readonly List<Sprite> _sprites = [];

    public HudIcons()
    {
        Cog = Create("CombatMeter Cog", Gear);
        Locked = Create("CombatMeter Locked", p => Lock(p, false));
        Unlocked = Create("CombatMeter Unlocked", p => Lock(p, true));
    }

    private Sprite Create(string name, Func<Vector2, float> distance)
    {
        var pixels = new Color32[128 * 128];
        for (int y = 0; y < 128; y++)
        {
            for (int x = 0; x < 128; x++)
            {
                // Pixel centres map into [-1, 1]; for example x = 0 gives 0.5 * 2 / 128 - 1 =
                // -0.9921875. Row 0 is the bottom row, so positive y points up.
                var point = new Vector2((x + .5f) * 2f / 128 - 1, (y + .5f) * 2f / 128 - 1);
                // One pixel spans 2/128 units, so distance * 64 is in pixels. Alpha is 1 inside,
                // 0.5 on the edge and 0 from half a pixel outside, which gives a one-pixel soft
                // edge.
                float alpha = Mathf.Clamp01(.5f - distance(point) * 128f / 2f);
                pixels[y * 128 + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255));
            }
        }
        var texture = new Texture2D(128, 128, TextureFormat.RGBA32, true) { name = name, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        _textures.Add(texture);
        texture.SetPixels32(pixels);
        texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        // At 128 pixels per unit, each sprite is one world unit wide, pivoted at its centre.
        var sprite = Sprite.Create(texture, new Rect(0, 0, 128, 128), new Vector2(.5f, .5f), 128);
        sprite.name = name;
        _sprites.Add(sprite);
        return sprite;
    }

    private static float Box(Vector2 point, Vector2 half, float radius = 0)
    {
        var d = new Vector2(Mathf.Abs(point.x), Mathf.Abs(point.y)) - half + Vector2.one * radius;
        // This is the distance to a box with the given half size and corner radius: negative
        // inside and positive outside.
        return new Vector2(Mathf.Max(d.x, 0), Mathf.Max(d.y, 0)).magnitude + Mathf.Min(Mathf.Max(d.x, d.y), 0) - radius;
    }

    private static Vector2 Rotate(Vector2 p, float angle)
    {
        float c = Mathf.Cos(angle), s = Mathf.Sin(angle);
        return new(p.x * c - p.y * s, p.x * s + p.y * c);
    }

    private static float Gear(Vector2 p)
    {
        // The shape is a disc of radius .62 joined with eight rounded teeth at 45 degree steps.
        // Taking the max with .29 - |p| then cuts a central hole of radius .29.
        float ring = p.magnitude - .62f;
        for (int i = 0; i < 8; i++)
        {
            var tooth = Rotate(p, i * Mathf.PI / 4) - new Vector2(.67f, 0);
            ring = Mathf.Min(ring, Box(tooth, new(.17f, .13f), .035f));
        }
        return Mathf.Max(ring, .29f - p.magnitude);
    }

    private static float Lock(Vector2 p, bool open)
    {
        float body = Box(p - new Vector2(0, -.3f), new Vector2(.52f, .38f), .08f);
        // The keyhole (a circle joined with a slot) is subtracted from the rounded body through
        // max(body, -hole).
        float hole = Mathf.Min((p - new Vector2(0, -.22f)).magnitude - .09f, Box(p - new Vector2(0, -.35f), new(.045f, .12f)));
        float bodyShape = Mathf.Max(body, -hole);
        // When open, the sample point is rotated .55 radians about (.36, .05), near the foot of
        // the right leg, so the shackle and legs appear swung about that point.
        var arm = open ? Rotate(p - new Vector2(.36f, .05f), .55f) + new Vector2(.36f, .05f) : p;
        // This is a ring of radius .36 and half thickness .085 around (0, .28), kept only above y
        // = .28 so it forms an arch; the legs below it cover y from .04 to .28 at x = ±.36.
        float shackle = Mathf.Max(Mathf.Abs((arm - new Vector2(0, .28f)).magnitude - .36f) - .085f, .28f - arm.y);
        float leg = Box(new Vector2(Mathf.Abs(arm.x) - .36f, arm.y - .16f), new Vector2(.085f, .12f));
        return Mathf.Min(bodyShape, Mathf.Min(shackle, leg));
    }

    public void Dispose()
    {
        foreach (var sprite in _sprites)
        {
            // Unity's overloaded null check also skips objects that were already destroyed.
            if (sprite != null)
            {
                UnityEngine.Object.Destroy(sprite);
            }
        }
        foreach (var texture in _textures)
        {
            if (texture != null)
            {
                UnityEngine.Object.Destroy(texture);
            }
        }
        _sprites.Clear();
        _textures.Clear();
    }
}
