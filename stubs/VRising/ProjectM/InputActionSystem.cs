// Stand-in for ProjectM.InputActionSystem: the client system that reads player input each frame.
using System.Runtime.CompilerServices;
using Unity.Entities;
using UnityEngine.InputSystem;

namespace ProjectM;

public class InputActionSystem : SystemBase
{
    private readonly List<(IInputContext Context, object Source, int Priority)> _contexts = [];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnUpdate() { }

    /// <summary>The analog (axis) actions and the input each one reads.</summary>
    public Dictionary<InputAction, AnalogInputAction> _AnalogInputActions = [];

    /// <summary>The input context stack, highest priority first; the top context takes input from those below.</summary>
    public IReadOnlyList<IInputContext> InputContexts => _contexts.Select(x => x.Context).ToArray();

    public void AddInputContext(IInputContext context, object source, int priority)
    {
        var index = _contexts.FindIndex(x => x.Priority < priority);
        _contexts.Insert(index < 0 ? _contexts.Count : index, (context, source, priority));
    }

    public void RemoveInputContext(IInputContext context) => _contexts.RemoveAll(x => ReferenceEquals(x.Context, context));
}
