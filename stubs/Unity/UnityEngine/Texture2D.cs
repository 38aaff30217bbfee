// Stand-in for UnityEngine.Texture2D: a CPU pixel buffer; Apply stands for the upload and may drop readability.
namespace UnityEngine;

public sealed class Texture2D : Texture
{
    private Color32[] _pixels;

    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

    /// <summary>
    /// The format and mip flag are ignored; Unity allocates storage in that format, with mipmaps
    /// when asked.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
    {
        this.width = width;
        this.height = height;
        _pixels = new Color32[width * height];
    }

    public bool isReadable { get; private set; } = true;

    public void SetPixels32(Color32[] colors)
    {
        if (!isReadable) throw new InvalidOperationException($"Texture '{name}' is not readable");
        if (colors.Length != _pixels.Length) throw new ArgumentException("Array size must match the texture size");
        _pixels = (Color32[])colors.Clone();
    }

    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
    {
        if (makeNoLongerReadable) isReadable = false;
    }
}
