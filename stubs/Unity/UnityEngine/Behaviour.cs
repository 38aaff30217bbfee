// Stand-in for UnityEngine.Behaviour: a component that can be enabled or disabled.
namespace UnityEngine;

public class Behaviour : Component
{
    public Behaviour() { }
    public Behaviour(IntPtr pointer) : base(pointer) { }

    public bool enabled { get; set; } = true;
}
