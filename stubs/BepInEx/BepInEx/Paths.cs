// Stand-in for BepInEx.Paths: the loader's folders, laid under the host program's own folder.
namespace BepInEx;

public static class Paths
{
    public static string BepInExRootPath { get; } = Path.Combine(AppContext.BaseDirectory, "BepInEx");
    public static string ConfigPath { get; } = Path.Combine(BepInExRootPath, "config");
}
