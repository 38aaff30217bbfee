// Stand-in for UnityEngine.Component: a part of a GameObject, forwarding lookups to it.
namespace UnityEngine;

public class Component : Object
{
    public Component() { }
    public Component(IntPtr pointer) : base(pointer) { }

    public GameObject gameObject { get; internal set; } = null!;
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }

    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);

    internal override void OnDestroyed()
    {
        // Destroying a component alone removes it from its GameObject.
        gameObject.Remove(this);
        base.OnDestroyed();
    }
}
