// Stand-in for UnityEngine.Transform: parent/child hierarchy with position and scale (no rotation).
using System.Collections;

namespace UnityEngine;

public class Transform : Component, IEnumerable
{
    private Transform? _parent;
    private List<Transform> _children = [];
    private Vector3 _localPosition;
    private Vector3 _localScale = Vector3.one;

    public Transform() { }
    public Transform(IntPtr pointer) : base(pointer) { }

    internal List<Transform> Children => _children;
    public Transform parent { get => _parent; set => SetParent(value, true); }
    public Transform GetChild(int index) => _children[index];
    public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();

    public virtual Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
    public virtual Vector3 localScale { get => _localScale; set => _localScale = value; }

    public Vector3 position
    {
        get => _parent is null ? localPosition : _parent.TransformPoint(localPosition);
        set => localPosition = _parent is null ? value : _parent.InverseTransformPoint(value);
    }

    public Vector3 lossyScale => _parent is null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
    public Vector3 TransformPoint(Vector3 point) => position + Vector3.Scale(lossyScale, point);

    public Vector3 InverseTransformPoint(Vector3 point)
    {
        var scale = lossyScale;
        var offset = point - position;
        return new(scale.x == 0 ? 0 : offset.x / scale.x, scale.y == 0 ? 0 : offset.y / scale.y, scale.z == 0 ? 0 : offset.z / scale.z);
    }

    public void SetParent(Transform? parent, bool worldPositionStays)
    {
        var world = position;
        var worldScale = lossyScale;
        _parent?._children.Remove(this);
        _parent = parent;
        parent?._children.Add(this);
        if (!worldPositionStays) return;
        // Keeps the world placement by re-expressing it in the new parent's space.
        position = world;
        var scale = parent?.lossyScale ?? Vector3.one;
        localScale = new(scale.x == 0 ? 0 : worldScale.x / scale.x, scale.y == 0 ? 0 : worldScale.y / scale.y, scale.z == 0 ? 0 : worldScale.z / scale.z);
    }

    public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

    public void SetSiblingIndex(int index)
    {
        // Root transforms are left in place here; Unity reorders them among the scene's root
        // objects.
        if (_parent is null) return;
        _parent._children.Remove(this);
        _parent._children.Insert(Math.Clamp(index, 0, _parent._children.Count), this);
    }

    public bool IsChildOf(Transform parent)
    {
        for (var node = this; node is not null; node = node._parent)
            if (ReferenceEquals(node, parent)) return true;
        return false;
    }

    /// <summary>
    /// Matches only direct children by exact name; Unity's Find also takes a slash-separated path
    /// and descends through it.
    /// </summary>
    public Transform? Find(string name) => _children.FirstOrDefault(x => x.name == name);

    /// <summary>Takes over the place of the transform that this one replaces on its GameObject.</summary>
    internal virtual void Adopt(Transform old)
    {
        _localPosition = old._localPosition;
        _localScale = old._localScale;
        _parent = old._parent;
        if (_parent is not null) _parent._children[_parent._children.IndexOf(old)] = this;
        _children = old._children;
        foreach (var child in _children) child._parent = this;
        old._children = [];
        old._parent = null;
    }

    internal void ResetHierarchy()
    {
        _parent = null;
        _children = [];
    }
}
