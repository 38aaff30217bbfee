// Stand-in for UnityEngine.Coroutine: a routine run by its MonoBehaviour, waiting while a yielded instruction keeps waiting.
using System.Collections;

namespace UnityEngine;

public sealed class Coroutine
{
    internal static readonly List<Coroutine> s_Running = [];
    private readonly MonoBehaviour _owner;
    private readonly IEnumerator _routine;

    internal Coroutine(MonoBehaviour owner, IEnumerator routine) { _owner = owner; _routine = routine; }

    /// <summary>Returns false once the routine has ended or its owner is gone.</summary>
    internal bool Step()
    {
        if (!_owner) return false;
        if (_routine.Current is IEnumerator wait && wait.MoveNext()) return true;
        return _routine.MoveNext();
    }
}
