// Stand-in for UnityEngine.MonoBehaviour: script components; the host calls their event methods.
namespace UnityEngine;

public class MonoBehaviour : Behaviour
{
    public MonoBehaviour() { }
    public MonoBehaviour(IntPtr pointer) : base(pointer) { }

    /// <summary>Runs the routine up to its first yield; the host's RunCoroutines resumes it each frame.</summary>
    public Coroutine StartCoroutine(System.Collections.IEnumerator routine)
    {
        var coroutine = new Coroutine(this, routine);
        if (coroutine.Step()) Coroutine.s_Running.Add(coroutine);
        return coroutine;
    }

    public void StopCoroutine(Coroutine routine) => Coroutine.s_Running.Remove(routine);

    /// <summary>Host side: resumes every running coroutine once, after the frame's updates.</summary>
    public static void RunCoroutines()
    {
        foreach (var coroutine in Coroutine.s_Running.ToArray())
            if (!coroutine.Step()) Coroutine.s_Running.Remove(coroutine);
    }
}
