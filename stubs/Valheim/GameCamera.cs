// Stand-in for Valheim's GameCamera: captures the mouse while no menu is open and zooms with the scroll wheel.
using System.Runtime.CompilerServices;
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f;
    public float m_minDistance = 1f;
    public float m_maxDistance = 8f;
    public bool m_freeFly;

    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }

    public void LateUpdate()
    {
        UpdateMouseCapture();
        if (m_freeFly) UpdateFreeFly(Time.unscaledDeltaTime); else UpdateCamera(Time.unscaledDeltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        bool free = Menu.IsVisible() || ZCursor.IsRequested;
        ZCursor.LockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        if (free) ZCursor.Show(); else ZCursor.Hide();
    }

    /// <summary>
    /// Only the zoom distance changes here; the game's UpdateCamera also places and turns the
    /// camera.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCamera(float dt) => m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel(), m_minDistance, m_maxDistance);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateFreeFly(float dt) => m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel() * 2f, m_minDistance, m_maxDistance);
}
