/*
 * Harmony patches that keep the game's own input handling from reacting while the combat meter
 * overlay holds input or the mouse. Button reads for conflicting names are forced to false while
 * details or statistics input is captured. Scroll wheel reads pass through
 * DetailsInputPolicy.Wheel, both at ZInput and inside the camera methods. Escape is consumed in
 * the menu update. Crosshairs stay hidden while the overlay owns presentation, and Sync restores
 * them once it stops. An optional hook does the same for another loaded plugin's camera handling.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace DiagnosticDamageProbe.UI;

[HarmonyPatch]
internal static class CombatDetailsButtonInputPatch
{
    /// <summary>
    /// All three overloads take one string, so a single postfix covers held, pressed and released
    /// reads.
    /// </summary>
    [HarmonyTargetMethods]
    static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(ZInput), nameof(ZInput.GetButton), new[] { typeof(string) });
        yield return AccessTools.Method(typeof(ZInput), nameof(ZInput.GetButtonDown), new[] { typeof(string) });
        yield return AccessTools.Method(typeof(ZInput), nameof(ZInput.GetButtonUp), new[] { typeof(string) });
    }
    [HarmonyPostfix]
    static void Postfix(string name, ref bool __result)
    {
        // The original read still runs; only its result is overwritten, and only ever to false,
        // never forcing a button on.
        if (DetailsInputPolicy.Conflicts(name) && (Plugin.DetailsInputCaptured || Plugin.StatisticsInputCaptured))
            __result = false;
    }
}
[HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
internal static class CombatDetailsWheelInputPatch
{
    [HarmonyPostfix]
    static void Postfix(ref float __result) =>
        __result = DetailsInputPolicy.Wheel(__result, Plugin.CombatMeterOwnsMouse);
}

[HarmonyPatch(typeof(Menu), nameof(Menu.Update))]
internal static class CombatMeterEscapePatch
{
    /// <summary>
    /// Checks run in priority order. Returning false skips Menu.Update for that frame, so the game
    /// menu does not also act on the same Escape.
    /// </summary>
    [HarmonyPrefix]
    static bool Prefix()
    {
        if (Plugin.ShouldConsumeUiEscape()) return false;
        if (Plugin.StatisticsInputCaptured && ZInput.GetKeyDown(KeyCode.Escape, true))
        {
            Plugin.CloseStatisticsFromEscape();
            return false;
        }
        // Escape leaves edit mode only while UI editing is active; otherwise the vanilla update
        // runs.
        if (!Plugin.UiEditing || !ZInput.GetKeyDown(KeyCode.Escape, true)) return true;
        Plugin.ExitUiEditMode("Escape");
        return false;
    }
}

[HarmonyPatch]
internal static class CombatMeterCameraWheelPatch
{
    [HarmonyTargetMethods]
    static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(GameCamera), nameof(GameCamera.UpdateCamera));
        yield return AccessTools.Method(typeof(GameCamera), "UpdateFreeFly");
    }

    /// <summary>
    /// Each call to GetMouseScrollWheel in these camera methods is swapped for ReadWheel. Both are
    /// static, parameterless and return float, so the evaluation stack is unchanged.
    /// </summary>
    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var source = AccessTools.Method(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel));
        var replacement = AccessTools.Method(typeof(CombatMeterCameraWheelPatch), nameof(ReadWheel));
        foreach (var instruction in instructions)
        {
            if (instruction.Calls(source)) instruction.operand = replacement;
            yield return instruction;
        }
    }
    /// <summary>
    /// The inner call still goes through CombatDetailsWheelInputPatch's postfix before Wheel is
    /// applied here.
    /// </summary>
    static float ReadWheel() => DetailsInputPolicy.Wheel(ZInput.GetMouseScrollWheel(), Plugin.CombatMeterOwnsMouse);
}

[HarmonyPatch(typeof(Hud), nameof(Hud.UpdateCrosshair))]
internal static class CombatMeterReticlePatch
{
    static readonly MethodInfo VanillaUpdate = AccessTools.Method(typeof(Hud), nameof(Hud.UpdateCrosshair));
    /// <summary>
    /// Records that crosshairs were hidden, so Sync restores them once when ownership ends rather
    /// than every frame.
    /// </summary>
    static bool _suppressed;

    [HarmonyPostfix]
    static void Postfix(Hud __instance)
    {
        // Runs after the vanilla method, so its crosshair activation is overridden on every call
        // while the overlay owns presentation.
        if (!Owned) return;
        Hide(__instance);
        _suppressed = true;
    }

    static bool Owned => DetailsInputPolicy.OverlayOwnsPresentation(
        Plugin.DetailsInputCaptured, Plugin.StatisticsInputCaptured);
    static void Hide(Hud hud)
    {
        // Destroyed Unity objects test as false, so a torn-down Hud or crosshair is skipped.
        if (!hud) return;
        if (hud.m_crosshair) hud.m_crosshair.gameObject.SetActive(false);
        if (hud.m_crosshairBow) hud.m_crosshairBow.gameObject.SetActive(false);
    }

    internal static void Sync()
    {
        if (Owned)
        {
            Hide(Hud.instance);
            _suppressed = true;
            return;
        }
        // Ownership has ended: the flag is cleared first, then the vanilla UpdateCrosshair is
        // invoked once by reflection so it can set the crosshairs again. The postfix sees Owned as
        // false and leaves them alone.
        if (!_suppressed) return;
        _suppressed = false;
        if (Hud.instance && Player.m_localPlayer)
            VanillaUpdate.Invoke(Hud.instance, new object[]
            {
                Player.m_localPlayer, Player.m_localPlayer.GetAttackDrawPercentage()
            });
    }
}

/// <summary>
/// Patches another plugin's camera methods only when a plugin with that GUID is loaded.
/// </summary>
internal static class CombatMeterFirstPersonWheel
{
    internal static void Install(HarmonyLib.Harmony harmony)
    {
        if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(
                "Azumatt.FirstPersonMode", out var info)) return;
        var type = info.Instance.GetType().Assembly.GetType("FirstPersonMode.Util.Functions");
        var zoom = AccessTools.Method(type, "HandleNotFirstPersonMode",
            new[] { typeof(GameCamera).MakeByRefType(), typeof(Player) });
        var scroll = AccessTools.Method(type, "HandleScrollOutDetection",
            new[] { typeof(GameCamera).MakeByRefType(), typeof(Player) });
        // If either method is not found with this signature, a warning is logged and neither is
        // patched.
        if (zoom == null || scroll == null)
        {
            Plugin.Warn("CombatMeterCameraIntegrationUnavailable mod=FirstPersonMode reason=UnsupportedApi");
            return;
        }
        var patch = new HarmonyMethod(typeof(CombatMeterFirstPersonWheel), nameof(Prefix));
        harmony.Patch(zoom, prefix: patch);
        harmony.Patch(scroll, prefix: patch);
        Plugin.TransportLog("CombatMeterCameraIntegrationReady mod=FirstPersonMode paths=Zoom,ScrollOut");
    }

    /// <summary>
    /// Returning false skips the other plugin's zoom and scroll-out handling while the combat meter
    /// owns the mouse.
    /// </summary>
    static bool Prefix() => !Plugin.CombatMeterOwnsMouse;
}
