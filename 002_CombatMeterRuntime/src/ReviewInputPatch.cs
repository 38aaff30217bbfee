/*
 * Forwards each InputActionSystem update to RuntimeHost's Input subscribers before the game's own
 * update runs.
 */
using HarmonyLib;
using ProjectM;

namespace CombatMeter.Runtime;

[HarmonyPatch(typeof(InputActionSystem), nameof(InputActionSystem.OnUpdate))]
static class ReviewInputPatch
{
    [HarmonyPrefix]
    static void Prefix(InputActionSystem __instance) => RuntimeHost.DispatchInput(__instance);
}
