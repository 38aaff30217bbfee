// Stand-in for Valheim's Menu: the game menu that Escape opens and closes.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Menu : MonoBehaviour
{
    public static Menu instance;
    private bool m_visible;

    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance && instance.m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.Escape, true)) m_visible = !m_visible;
    }
}
