// Stand-in for ProjectM's WeaponAbilityData component: marks an ability that belongs to a weapon.
namespace ProjectM;

public struct WeaponAbilityData
{
}
