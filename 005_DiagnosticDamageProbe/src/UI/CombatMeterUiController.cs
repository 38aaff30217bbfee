using UnityEngine;

namespace DiagnosticDamageProbe.UI;

internal static class CombatMeterUiController
{
    /// <summary>
    /// Unity's built-in runtime font, shared by the details and statistics windows.
    /// </summary>
    internal static Font ResolveFont() => Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
}
