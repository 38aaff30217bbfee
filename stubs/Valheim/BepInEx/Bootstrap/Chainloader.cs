// Stand-in for BepInEx 5's Chainloader: loads plug-in scripts onto the manager object and lists them by id.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Host side: adds the plug-in to the manager object, lists it and runs its Awake.</summary>
        public static T Load<T>() where T : BaseUnityPlugin
        {
            if (!ManagerObject) ManagerObject = new GameObject("BepInEx_Manager");
            var plugin = ManagerObject.AddComponent<T>();
            PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
            typeof(T).GetMethod("Awake", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(plugin, null);
            return plugin;
        }
    }
}
