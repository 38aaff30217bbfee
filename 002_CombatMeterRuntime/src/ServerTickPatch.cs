using HarmonyLib;
using ProjectM.Gameplay.Systems;

namespace CombatMeter.Runtime;

/// <summary>
/// Installs only the owned worker bridge per boot. It never cancels/reorders native systems nor returns to the vanished Burst stub.
/// </summary>
[HarmonyPatch(typeof(StatChangeSystem), nameof(StatChangeSystem.OnUpdate))]
static class ServerTickPatch
{
    /// <summary>
    /// Installing both before and after OnUpdate means a replaced job pointer is bridged again
    /// within the same tick.
    /// </summary>
    [HarmonyPrefix]
    static void Prefix() => HealthJobBridge.Install();

    [HarmonyPostfix]
    static void Postfix() => HealthJobBridge.Install();
}
