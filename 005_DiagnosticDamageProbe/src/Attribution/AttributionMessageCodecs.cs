namespace DiagnosticDamageProbe.Attribution
{
    /// <summary>Routing tag for each attribution message.</summary>
    internal enum AttributionMessageKind : byte
    {
        /// <summary>
        /// Explicit byte tags starting at one.
        /// </summary>
        Summon = 1,
        DotPool = 2
    }

    /// <summary>Damage-over-time category.</summary>
    internal enum DotKind : byte
    {
        /// <summary>
        /// Byte values are fixed explicitly.
        /// </summary>
        Poison = 0,
        Burning = 1,
        Spirit = 2
    }
}
