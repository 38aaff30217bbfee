/*
 * Fixes the plugin name, identifier and assembly name, plus a legacy identifier joined from
 * literal pieces into one compile-time constant.
 */
namespace DiagnosticDamageProbe.Configuration
{
    /// <summary>Public bootstrap identity lineage.</summary>
    internal static class PublicIdentity
    {
        internal const string PluginName = "CombatMeter";
        internal const string PluginGuid = "Taldarix.CombatMeter";
        internal const string AssemblyName = "CombatMeter";
        internal const string LegacyPluginGuid =
            "local." + "valheim" + ".diagnostic" + "damage" + "probe";
    }
}
