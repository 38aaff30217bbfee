/*
 * Names the details window sections, statistics tabs and loading states.
 */
namespace DiagnosticDamageProbe.UI
{
    internal enum DetailsSection
    { Damage, Defense, Enemies }

    internal enum StatisticsTab { Summary, History }

    internal enum StatisticsLoad { Loading, Ready, Failed, NotFound }
}
