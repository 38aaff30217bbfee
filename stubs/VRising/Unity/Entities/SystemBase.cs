// Stand-in for Unity.Entities.SystemBase: a system of one world; the host calls OnUpdate once a frame.
namespace Unity.Entities;

public abstract class SystemBase
{
    public World World { get; internal set; } = null!;
    public EntityManager EntityManager => World.EntityManager;

    public virtual void OnCreate() { }
    public virtual void OnUpdate() { }
}
