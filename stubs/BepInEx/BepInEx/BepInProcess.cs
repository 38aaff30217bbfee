// Stand-in for BepInEx.BepInProcess: the game executable a plug-in loads into.
namespace BepInEx;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class BepInProcess : Attribute
{
    public BepInProcess(string ProcessName) => this.ProcessName = ProcessName;

    public string ProcessName { get; }
}
