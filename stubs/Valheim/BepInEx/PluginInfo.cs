// Stand-in for BepInEx 5's PluginInfo: a loaded plug-in's metadata and instance.
namespace BepInEx
{
    public class PluginInfo
    {
        public PluginInfo(BepInPlugin metadata, BaseUnityPlugin instance) { Metadata = metadata; Instance = instance; }
        public BepInPlugin Metadata { get; }
        public BaseUnityPlugin Instance { get; }
    }
}
