// Stand-in for Valheim's ZNetScene: the prefab table (by name and hash) and the live network objects.
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDOID, ZNetView> m_instances = new Dictionary<ZDOID, ZNetView>();

    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }
    public static int Hash(string name)
    {
        unchecked { int hash = 23; foreach (char c in name) hash = hash * 31 + c; return hash; }
    }
    public void AddPrefab(GameObject prefab) => m_namedPrefabs[Hash(prefab.name)] = prefab;
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var prefab) ? prefab : null;
    public GameObject GetPrefab(string name) => GetPrefab(Hash(name));

    /// <summary>Instantiates a registered prefab as a network object owned by this session.</summary>
    public GameObject CreateObject(string prefabName)
    {
        var go = UnityEngine.Object.Instantiate(GetPrefab(prefabName));
        go.name = prefabName;
        var view = go.GetComponent<ZNetView>();
        view.SetZDO(ZDOMan.instance.CreateNewZDO(Hash(prefabName)));
        m_instances[view.GetZDO().m_uid] = view;
        foreach (var character in go.GetComponents<Character>()) character.Awake();
        return go;
    }
    public GameObject FindInstance(ZDOID id) => m_instances.TryGetValue(id, out var view) && view ? view.gameObject : null;
}
