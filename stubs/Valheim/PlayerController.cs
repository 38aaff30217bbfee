// Stand-in for Valheim's PlayerController: turns button reads into the local player's actions unless input is taken.
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlayerController : MonoBehaviour
{
    public bool m_attack;
    public bool m_block;

    public void FixedUpdate()
    {
        bool take = TakeInput(false);
        m_attack = take && ZInput.GetButton("Attack");
        m_block = take && ZInput.GetButton("Block");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput(bool look) => !Menu.IsVisible() && !InInventoryEtc();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool InInventoryEtc() => false;
}
