// Stand-in for BepInEx.BepInDependency: another plug-in, by id, that this one needs loaded first.
namespace BepInEx;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class BepInDependency : Attribute
{
    public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

    public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
    {
        this.DependencyGUID = DependencyGUID;
        this.Flags = Flags;
    }

    public string DependencyGUID { get; }
    public DependencyFlags Flags { get; }
}
