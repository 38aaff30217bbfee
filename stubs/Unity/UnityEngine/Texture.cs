// Stand-in for UnityEngine.Texture: size and sampling settings.
namespace UnityEngine;

public class Texture : Object
{
    public virtual int width { get; protected set; }
    public virtual int height { get; protected set; }
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    public TextureWrapMode wrapMode { get; set; }
}
