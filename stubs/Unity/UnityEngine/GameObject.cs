// Stand-in for UnityEngine.GameObject: a named, activatable holder of components with a transform hierarchy.
namespace UnityEngine;

public sealed class GameObject : Object
{
    internal static readonly List<GameObject> s_All = [];
    private readonly List<Component> _components = [];
    private bool _active = true;

    public GameObject(string name)
    {
        this.name = name;
        Attach(new Transform());
        s_All.Add(this);
    }

    public GameObject(string name, params Type[] components) : this(name)
    {
        foreach (var type in components) AddComponent(type);
    }

    public Transform transform => (Transform)_components[0];
    public bool activeSelf => _active && !m_Destroyed;
    public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
    /// <summary>
    /// Only sets the flag; Unity also runs Awake, OnEnable or OnDisable on the scripts when
    /// activation changes, which this stub never does.
    /// </summary>
    public void SetActive(bool value) => _active = value;

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    /// <summary>
    /// No Awake or OnEnable runs on the new component here, while Unity calls them at once when the
    /// object is active.
    /// </summary>
    public Component AddComponent(Type type)
    {
        // IL2CPP-style components may only have the (IntPtr) constructor.
        var component = (Component)(type.GetConstructor(Type.EmptyTypes) is not null
            ? Activator.CreateInstance(type)! : Activator.CreateInstance(type, IntPtr.Zero)!);
        return Attach(component);
    }

    private Component Attach(Component component)
    {
        component.gameObject = this;
        if (component is Transform replacement && _components.Count > 0)
        {
            // Adding a RectTransform replaces the plain Transform in place, keeping parent and children.
            replacement.Adopt(transform);
            _components[0] = replacement;
        }
        else _components.Add(component);
        return component;
    }

    internal void Remove(Component component) => _components.Remove(component);

    /// <summary>
    /// Matches the whole name only; Unity's Find also treats a name containing '/' as a path
    /// through the hierarchy.
    /// </summary>
    public static GameObject Find(string name) => s_All.FirstOrDefault(x => x.activeInHierarchy && x.name == name);

    /// <summary>Calls the named method (any access, no arguments) on every script of this object.</summary>
    public void SendMessage(string methodName)
    {
        // An object with no such method on any script gets no error here, where Unity's default
        // SendMessage options log one.
        foreach (var script in GetComponents<MonoBehaviour>().ToArray())
            script.GetType().GetMethod(methodName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(script, null);
    }

    public T GetComponent<T>() => GetComponents<T>().FirstOrDefault();
    public IEnumerable<T> GetComponents<T>() => m_Destroyed ? [] : _components.Where(x => !x.m_Destroyed).OfType<T>();

    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        Collect(transform, found, includeInactive);
        return found.ToArray();
    }

    private static void Collect<T>(Transform node, List<T> found, bool includeInactive)
    {
        if (!includeInactive && !node.gameObject.activeInHierarchy) return;
        found.AddRange(node.gameObject.GetComponents<T>());
        foreach (var child in node.Children) Collect(child, found, includeInactive);
    }

    public T GetComponentInParent<T>(bool includeInactive = false)
    {
        for (var node = transform; node is not null; node = node.parent)
            if (includeInactive || node.gameObject.activeInHierarchy)
                if (node.gameObject.GetComponent<T>() is { } found) return found;
        return default!;
    }

    internal GameObject CloneTree(Dictionary<Object, Object> map)
    {
        var clone = new GameObject(name) { _active = _active };
        map[this] = clone;
        var transformClone = (Transform)transform.CopyForClone();
        transformClone.gameObject = clone;
        transformClone.ResetHierarchy();
        clone._components[0] = transformClone;
        map[transform] = transformClone;
        foreach (var component in _components.Skip(1).Where(x => !x.m_Destroyed))
        {
            var copy = (Component)component.CopyForClone();
            copy.gameObject = clone;
            clone._components.Add(copy);
            map[component] = copy;
        }
        foreach (var child in transform.Children) child.gameObject.CloneTree(map).transform.SetParent(transformClone, false);
        return clone;
    }

    internal override void OnDestroyed()
    {
        foreach (var child in transform.Children.ToArray()) child.gameObject.OnDestroyed();
        foreach (var component in _components) component.m_Destroyed = true;
        transform.SetParent(null, false);
        s_All.Remove(this);
        base.OnDestroyed();
    }
}
