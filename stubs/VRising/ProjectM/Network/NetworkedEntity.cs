// Stand-in for a networked entity reference: resolves to the entity on the server.
using Unity.Entities;

namespace ProjectM.Network;

public struct NetworkedEntity
{
    Entity _server;

    public NetworkedEntity(Entity server) => _server = server;

    public Entity GetEntityOnServer() => _server;
}
