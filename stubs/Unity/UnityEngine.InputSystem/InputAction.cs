// Stand-in for UnityEngine.InputSystem.InputAction: a named action that can be enabled and disabled.
namespace UnityEngine.InputSystem;

public sealed class InputAction
{
    public InputAction(string name = "") => this.name = name;

    public string name { get; }
    public bool enabled { get; private set; }
    public void Enable() => enabled = true;
    public void Disable() => enabled = false;
    public override string ToString() => name;
}
