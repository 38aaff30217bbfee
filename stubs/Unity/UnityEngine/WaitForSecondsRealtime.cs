// Stand-in for UnityEngine.WaitForSecondsRealtime: a yield that keeps a coroutine waiting for unscaled seconds.
using System.Collections;

namespace UnityEngine;

public class WaitForSecondsRealtime : IEnumerator
{
    private readonly float _until;
    public WaitForSecondsRealtime(float time) => _until = Time.realtimeSinceStartup + time;
    public bool keepWaiting => Time.realtimeSinceStartup < _until;
    public object Current => null;
    public bool MoveNext() => keepWaiting;
    public void Reset() { }
}
