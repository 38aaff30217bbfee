/*
 * Harmony postfixes that keep cursor-driven panels usable. After the camera updates mouse capture,
 * they reassert the cursor for the details and statistics panels and force it visible while
 * UiEditing is set. Player input and inventory checks are overridden while a panel holds input.
 */
using HarmonyLib;
using UnityEngine;

namespace DiagnosticDamageProbe.UI;

[HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
internal static class CombatMeterCursorPatch
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        Plugin.MaintainDetailsCursor();
        Plugin.MaintainStatisticsCursor();
        if (!Plugin.UiEditing) return;
        ZCursor.LockState = CursorLockMode.None;
        ZCursor.Show();
    }
}

[HarmonyPatch(typeof(PlayerController), "TakeInput", typeof(bool))]
internal static class CombatMeterPlayerInputPatch
{
    // Suppress player action while a cursor UI owns input.
    [HarmonyPostfix]
    private static void Postfix(ref bool __result)
    {
        // Forcing false discards the player's input for that call.
        if (Plugin.UiEditing) __result = false;
    }
}

[HarmonyPatch(typeof(PlayerController), "InInventoryEtc")]
internal static class CombatDetailsInventoryInputPatch
{
    [HarmonyPostfix]
    private static void Postfix(ref bool __result)
    {
        // DetailsInputPolicy.InventoryGate combines the original result with whether either panel
        // holds input.
        __result = DetailsInputPolicy.InventoryGate(__result,
            Plugin.DetailsInputCaptured || Plugin.StatisticsInputCaptured);
    }
}
