// Stand-in for Valheim's BaseAI: hostility between two characters by side (players, their summons and tamed creatures against monsters).
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public static bool IsEnemy(Character a, Character b)
    {
        if (!a || !b || a == b) return false;
        return PlayerSide(a) != PlayerSide(b);
    }
    private static bool PlayerSide(Character c) => c.IsTamed() || c.GetFaction() != Character.Faction.Monsters;
}
