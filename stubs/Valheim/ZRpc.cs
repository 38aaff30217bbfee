// Stand-in for Valheim's ZRpc: named remote calls over one connection. Two ends are joined in memory (the
// socket's part); a call is queued at the other end and runs there when that end's Update drains it.
using System;
using System.Collections.Generic;

public class ZRpc
{
    private readonly Dictionary<string, Action<ZRpc, object[]>> m_functions = new Dictionary<string, Action<ZRpc, object[]>>();
    private readonly Queue<(string Method, object[] Parameters)> m_inbox = new Queue<(string, object[])>();
    private ZRpc m_remote;

    public static void Connect(ZRpc a, ZRpc b) { a.m_remote = b; b.m_remote = a; }
    public void Close() { if (m_remote != null) m_remote.m_remote = null; m_remote = null; }

    public void Register(string name, Action<ZRpc> f) => m_functions[name] = (rpc, args) => f(rpc);
    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name] = (rpc, args) => f(rpc, (T)args[0]);

    public void Invoke(string method, params object[] parameters)
    {
        if (m_remote == null) return;
        var copy = new object[parameters.Length];
        // Packages travel as bytes, so each end reads its own copy.
        for (int i = 0; i < parameters.Length; i++) copy[i] = parameters[i] is ZPackage p ? new ZPackage(p.GetArray()) : parameters[i];
        m_remote.m_inbox.Enqueue((method, copy));
    }

    /// <summary>Runs the calls that arrived; a call with no registered handler is dropped.</summary>
    public void Update()
    {
        while (m_inbox.Count > 0)
        {
            var call = m_inbox.Dequeue();
            if (m_functions.TryGetValue(call.Method, out var f)) f(this, call.Parameters);
        }
    }
}
