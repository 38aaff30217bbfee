namespace DiagnosticDamageProbe.Transport
{
    /// <summary>Where a damage commit came from.</summary>
    internal enum CommitOrigin
    {
        /// <summary>
        /// Whether the commit came from this machine or from a peer.
        /// </summary>
        Local,
        Remote
    }
}
