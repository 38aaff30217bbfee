/*
 * Names whether configuration comes from the local side or the host.
 */
namespace DiagnosticDamageProbe.Configuration
{
    ///<summary>Configuration owner.</summary>
    internal enum ConfigAuthority
    {
        Local,
        Host
    }
}
