// Stand-in for Unity.Collections.Allocator: how long a native container's memory lives.
namespace Unity.Collections;

public enum Allocator
{
    Invalid,
    None,
    Temp,
    TempJob,
    Persistent
}
