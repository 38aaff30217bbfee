// Stand-in for Valheim's Player: the local player, the list of players and their ids and names.
using System.Collections.Generic;

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public long m_playerID;
    public string m_playerName = "";
    public float m_attackDraw;

    public override void Awake() { m_faction = Faction.Players; if (!s_players.Contains(this)) s_players.Add(this); }
    public void OnDestroy() { s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }
    public static List<Player> GetAllPlayers() => s_players;
    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public float GetAttackDrawPercentage() => m_attackDraw;
}
