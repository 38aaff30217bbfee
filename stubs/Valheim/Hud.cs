// Stand-in for Valheim's Hud: the crosshair and the bow-draw crosshair.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public Image m_crosshair;
    public Image m_crosshairBow;

    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }
    public void Update() { if (Player.m_localPlayer) UpdateCrosshair(Player.m_localPlayer, Player.m_localPlayer.GetAttackDrawPercentage()); }

    /// <summary>
    /// Only shows or hides the two images; the game's version also shows hover text.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        if (m_crosshair) m_crosshair.gameObject.SetActive(!player.IsDead());
        if (m_crosshairBow) m_crosshairBow.gameObject.SetActive(bowDrawPercentage > 0f);
    }
}
