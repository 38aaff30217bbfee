// Stand-in for BepInEx 6's IL2CPP plug-in base: its log, its config file and components kept on the loader's own object.
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace BepInEx.Unity.IL2CPP;

public abstract class BasePlugin
{
    private static GameObject? s_Manager;

    protected BasePlugin()
    {
        var info = GetType().GetCustomAttribute<BepInPlugin>();
        Log = new ManualLogSource(info?.Name ?? GetType().Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (info?.GUID ?? GetType().FullName) + ".cfg"), false);
    }

    public ManualLogSource Log { get; }
    public ConfigFile Config { get; }

    public abstract void Load();
    public virtual bool Unload() => false;

    /// <summary>Adds the component to the loader's object, which lives as long as the game; injected types must be registered first.</summary>
    public T AddComponent<T>() where T : Component
    {
        if (typeof(T).Assembly != typeof(Component).Assembly && !ClassInjector.IsTypeRegisteredInIl2Cpp(typeof(T)))
            throw new InvalidOperationException($"{typeof(T).FullName} is not registered in IL2CPP.");
        if (!s_Manager)
        {
            s_Manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(s_Manager);
        }
        return s_Manager!.AddComponent<T>();
    }
}
