/*
 * Holds the build's version string as a compile-time constant.
 */
namespace DiagnosticDamageProbe
{
    internal static class BuildInfo
    {
        internal const string Version = "1.1.2";
    }
}
