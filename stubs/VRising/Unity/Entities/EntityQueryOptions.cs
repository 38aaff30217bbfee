// Stand-in for Unity.Entities.EntityQueryOptions: which otherwise skipped entities a query also includes.
namespace Unity.Entities;

[Flags]
public enum EntityQueryOptions
{
    Default = 0,
    IncludeSpawnTag = 1,
    IncludeDestroyTag = 2,
    IncludeSystems = 4
}
