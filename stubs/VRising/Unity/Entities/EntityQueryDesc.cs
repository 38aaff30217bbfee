// Stand-in for Unity.Entities.EntityQueryDesc: the component types a query requires, with its options.
namespace Unity.Entities;

public class EntityQueryDesc
{
    public ComponentType[] All = [];
    public EntityQueryOptions Options;
}
