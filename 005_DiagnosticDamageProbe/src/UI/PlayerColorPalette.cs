namespace DiagnosticDamageProbe.UI {
// Deterministic colors derived from the player's unique identifier.
internal static class PlayerColorPalette {
    private static readonly uint[] Colors = {
        0x58a6ffU, 0xffad5cU, 0x69d29cU, 0xd58ae6U,
        0xe6cf62U, 0xf07888U, 0x5cd5d5U, 0xa897ffU,
        0xb4d66bU, 0xed91bcU, 0x78bdd1U, 0xd6a678U
    };

    internal static int Count => Colors.Length;

    // Well-distributed fixed-width integer hash, avoiding .NET string hashes
    // and randomized seeds so every client and report chooses the same color.
    internal static int ResolveIndex(long playerId) {
        unchecked {
            ulong x = (ulong)playerId + 0x9E3779B97F4A7C15UL;
            x = (x ^ (x >> 30)) * 0xBF58476D1CE4E5B9UL;
            x = (x ^ (x >> 27)) * 0x94D049BB133111EBUL;
            x = x ^ (x >> 31);
            // The modulo maps the mixed value into 0..11, one of the twelve fixed colors.
            return (int)(x % (ulong)Colors.Length);
        }
    }

    internal static uint Resolve(long playerId) => Colors[ResolveIndex(playerId)];
}
}
