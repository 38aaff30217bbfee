/*
 * Serializes a CombatDetailsSnapshot to a fixed-order little-endian byte array and parses it back.
 * Validate holds the shared rules: Encode checks the snapshot before writing, and Decode checks
 * the object it has just rebuilt. Each encounter goes out as a presence flag followed by its
 * fields, player rows and enemy rows, and the reader consumes them in exactly that order. Any
 * change to one side must be mirrored in the other and in Estimated. Counts and string lengths are
 * checked against the Max constants before a list is sized or bytes are read, and leftover input
 * bytes are rejected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DiagnosticDamageProbe.Encounter;

namespace DiagnosticDamageProbe.Snapshot
{
    // Fixed-layout little-endian custom-message codec. No host-derived length
    // can drive unchecked allocation, and every string/number is bounded.
    internal static class CombatDetailsCodec
    {
        /// <summary>
        /// Upper bound on a whole encoded snapshot, checked before encoding, after encoding, and on
        /// the input to Decode.
        /// </summary>
        internal const int MaxBytes = 512 * 1024;
        /// <summary>
        /// The player count is written as a single byte, so this limit must stay at or below 255.
        /// </summary>
        internal const int MaxPlayers = 64;
        /// <summary>
        /// Enemy rows and kill rows (MaxKills) are prefixed with a ushort count, so both limits sit
        /// well inside that field's range.
        /// </summary>
        internal const int MaxEnemyTypes = 256;
        internal const int MaxKills = 256;
        /// <summary>
        /// These limits are in UTF-16 characters as counted by string.Length, and apply on top of
        /// the UTF-8 byte limit below.
        /// </summary>
        internal const int MaxNameChars = 64;
        internal const int MaxPrefabChars = 128;
        /// <summary>
        /// Byte limit for any single string; it must fit the ushort length prefix that WriteString
        /// emits.
        /// </summary>
        internal const int MaxStringBytes = 512;
        /// <summary>
        /// No byte-order mark, and throwOnInvalidBytes is set, so malformed UTF-8 raises an
        /// exception instead of being replaced with U+FFFD.
        /// </summary>
        private static readonly Encoding Utf8 = new UTF8Encoding(false, true);

        internal static byte[] Encode(CombatDetailsSnapshot snapshot)
        {
            Validate(snapshot);
            // A cheap pre-check from Estimated before the stream is allocated. The fixed header is
            // 41 bytes: version 1, host 8, epoch 16, sequence 8 and target 8. The exact length is
            // checked again after writing.
            if (43 + Estimated(snapshot.Active) + Estimated(snapshot.Completed) > MaxBytes)
            {
                throw new InvalidDataException("PacketSize");
            }

            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(stream, Utf8))
            {
                // Field order here is the wire layout; Decode reads the same fields in the same
                // order, and a mismatch shifts every later field.
                w.Write(CombatDetailsSnapshot.SchemaVersion);
                w.Write(snapshot.HostPeer);
                // Guid.ToByteArray yields 16 bytes, which Decode reads back with Exact(r, 16).
                w.Write(snapshot.HostEpoch.ToByteArray());
                w.Write(snapshot.Sequence);
                w.Write(snapshot.TargetPlayerId);
                WriteEncounter(w, snapshot.Active);
                WriteEncounter(w, snapshot.Completed);
                w.Flush();
                // Size check on the real output, since the pre-check relies on Estimated.
                if (stream.Length > MaxBytes)
                {
                    throw new InvalidDataException("PacketSize");
                }

                return stream.ToArray();
            }
        }

        /// <summary>
        /// Strings use a ushort byte-count prefix followed by raw UTF-8, not BinaryWriter's own
        /// length-prefixed string format, so ReadString can check the length before reading any
        /// bytes.
        /// </summary>
        private static void WriteString(BinaryWriter w, string value)
        {
            byte[] bytes = Utf8.GetBytes(value);
            if (bytes.Length > MaxStringBytes)
            {
                throw new InvalidDataException("StringBytes");
            }
            w.Write((ushort)bytes.Length);
            w.Write(bytes);
        }

        /// <summary>
        /// Mirrors WriteEncounter's layout to predict its byte count; a null encounter costs only
        /// its presence flag. Example: a player named Ann (3 UTF-8 bytes) with no kill rows adds
        /// 8+2+3+24+4+72+8+56+2 = 179 bytes.
        /// </summary>
        private static long Estimated(CombatDetailsEncounter e)
        {
            if (e == null) return 1;
            long size = 23;
            foreach (DetailsPlayer p in e.Players)
            {
                // Covers the id, the name prefix and bytes, three doubles, the int deaths, nine
                // per-type doubles, the policy double, seven eight-byte defense fields and the
                // kill-count prefix.
                size += 8 + 2 + Utf8.GetByteCount(p.PlayerName) + 3 * 8 + 4 + 9 * 8 + 8 + 56 + 2;
                foreach (DetailsKill k in p.KillsByEnemyType)
                {
                    size += 2 + Utf8.GetByteCount(k.PrefabId) + 8;
                }
            }
            foreach (DetailsEnemy x in e.Enemies)
            {
                size += 2 + Utf8.GetByteCount(x.PrefabId) + 16;
            }
            return size;
        }

        /// <summary>
        /// Writes a one-byte presence flag first so that ReadEncounter can return null for an
        /// absent encounter.
        /// </summary>
        private static void WriteEncounter(BinaryWriter w, CombatDetailsEncounter e)
        {
            w.Write(e != null);
            if (e == null) return;
            w.Write(e.EncounterId);
            w.Write((byte)e.State);
            w.Write(e.Duration);
            w.Write(e.MissingEnemyMetadata);
            // A single-byte count is enough because Validate caps players at MaxPlayers before
            // anything is written.
            w.Write((byte)e.Players.Count);
            foreach (DetailsPlayer p in e.Players)
            {
                w.Write(p.PlayerId);
                WriteString(w, p.PlayerName);
                w.Write(p.TotalDamage);
                w.Write(p.Dps);
                w.Write(p.LargestHit);
                w.Write(p.Deaths);
                // Validate requires exactly nine entries, so this fixed loop never indexes past
                // the list.
                for (int i = 0; i < 9; i++) w.Write(p.DamageByType[i]);
                w.Write(p.PolicyScaledDamage);
                // Defense fields are written in the same order as DetailsDefense's constructor
                // parameters, and the reader relies on that order.
                DetailsDefense d = p.Defense;
                w.Write(d.DamageTaken);
                w.Write(d.DamageBlocked);
                w.Write(d.SuccessfulBlocks);
                w.Write(d.SuccessfulParries);
                w.Write(d.SuccessfulDodges);
                w.Write(d.BarrierAbsorbed);
                w.Write(d.BarrierBreaks);
                w.Write((ushort)p.KillsByEnemyType.Count);
                foreach (DetailsKill k in p.KillsByEnemyType)
                {
                    WriteString(w, k.PrefabId);
                    w.Write(k.Count);
                }
            }
            w.Write((ushort)e.Enemies.Count);
            foreach (DetailsEnemy x in e.Enemies)
            {
                WriteString(w, x.PrefabId);
                w.Write(x.EncounteredCount);
                w.Write(x.KilledCount);
            }
        }

        /// <summary>
        /// Rejects null, empty and oversized input up front. Truncated input later surfaces as
        /// EndOfStreamException from BinaryReader or Exact, while structural violations raise
        /// InvalidDataException.
        /// </summary>
        internal static CombatDetailsSnapshot Decode(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0 || bytes.Length > MaxBytes)
            {
                throw new InvalidDataException("PacketSize");
            }

            using (MemoryStream stream = new MemoryStream(bytes, false))
            using (BinaryReader r = new BinaryReader(stream, Utf8))
            {
                if (r.ReadByte() != CombatDetailsSnapshot.SchemaVersion)
                {
                    throw new InvalidDataException("DetailsSchemaVersion");
                }
                long host = r.ReadInt64();
                // The epoch appears once in the header and is handed to each encounter, so
                // encounters carry no copy of it on the wire.
                Guid epoch = new Guid(Exact(r, 16));
                long sequence = r.ReadInt64();
                long player = r.ReadInt64();
                CombatDetailsEncounter active = ReadEncounter(r, epoch);
                CombatDetailsEncounter completed = ReadEncounter(r, epoch);
                // Bytes left after the second encounter mean the layout does not match, so the
                // whole packet is refused.
                if (stream.Position != stream.Length)
                {
                    throw new InvalidDataException("TrailingData");
                }
                CombatDetailsSnapshot result = new CombatDetailsSnapshot(host, epoch, sequence, player, active, completed);
                // Runs the same rules as Encode, so decoded ranges, ordering and visibility meet
                // the invariants that consumers of the snapshot expect.
                Validate(result);
                return result;
            }
        }

        /// <summary>
        /// Accepts only 0 or 1, unlike BinaryReader.ReadBoolean, which treats any nonzero byte as
        /// true.
        /// </summary>
        private static bool Flag(BinaryReader r)
        {
            byte value = r.ReadByte();
            if (value > 1)
            {
                throw new InvalidDataException("Boolean");
            }
            return value == 1;
        }

        /// <summary>
        /// BinaryReader.ReadBytes returns a shorter array at the end of the stream instead of
        /// throwing, so the remaining length is checked first.
        /// </summary>
        private static byte[] Exact(BinaryReader r, int count)
        {
            if (r.BaseStream.Length - r.BaseStream.Position < count)
            {
                throw new EndOfStreamException();
            }
            return r.ReadBytes(count);
        }

        /// <summary>
        /// Reads a one-byte count when small is true, otherwise a ushort, and rejects it above max
        /// before any list capacity is taken from it.
        /// </summary>
        private static int Count(BinaryReader r, int max, bool small = false)
        {
            int count = small ? r.ReadByte() : r.ReadUInt16();
            if (count > max)
            {
                throw new InvalidDataException("CountLimit");
            }
            return count;
        }

        /// <summary>
        /// Checks the byte length before reading and the decoded UTF-16 length afterwards; invalid
        /// UTF-8 throws from the strict decoder.
        /// </summary>
        private static string ReadString(BinaryReader r, int chars)
        {
            int length = r.ReadUInt16();
            if (length > MaxStringBytes)
            {
                throw new InvalidDataException("StringBytes");
            }
            string value = Utf8.GetString(Exact(r, length));
            if (value.Length > chars)
            {
                throw new InvalidDataException("StringChars");
            }
            return value;
        }

        private static CombatDetailsEncounter ReadEncounter(BinaryReader r, Guid epoch)
        {
            if (!Flag(r)) return null;
            long id = r.ReadInt64();
            // The state byte is cast without a range check here; Validate later accepts only the
            // states allowed for the active or completed slot.
            EncounterState state = (EncounterState)r.ReadByte();
            double duration = r.ReadDouble();
            bool missing = Flag(r);
            int playerCount = Count(r, MaxPlayers, true);
            List<DetailsPlayer> players = new List<DetailsPlayer>(playerCount);
            for (int i = 0; i < playerCount; i++)
            {
                long playerId = r.ReadInt64();
                string name = ReadString(r, MaxNameChars);
                double total = r.ReadDouble(), dps = r.ReadDouble(), largest = r.ReadDouble();
                int deaths = r.ReadInt32();
                double[] types = new double[9];
                for (int t = 0; t < 9; t++) types[t] = r.ReadDouble();
                double policy = r.ReadDouble();
                // C# evaluates arguments left to right, so these reads consume taken, blocked,
                // blocks, parries, dodges, absorbed and breaks in the order WriteEncounter wrote
                // them.
                DetailsDefense defense = new DetailsDefense(r.ReadDouble(), r.ReadDouble(), r.ReadInt64(), r.ReadInt64(), r.ReadInt64(), r.ReadDouble(), r.ReadInt64());
                int kills = Count(r, MaxKills);
                List<DetailsKill> detail = new List<DetailsKill>(kills);
                // Left-to-right argument evaluation reads the prefab string before its count,
                // matching the writer.
                for (int k = 0; k < kills; k++) detail.Add(new DetailsKill(ReadString(r, MaxPrefabChars), r.ReadInt64()));
                players.Add(new DetailsPlayer(playerId, name, total, dps, largest, deaths, types, policy, defense, detail));
            }
            int enemyCount = Count(r, MaxEnemyTypes);
            List<DetailsEnemy> enemies = new List<DetailsEnemy>(enemyCount);
            for (int i = 0; i < enemyCount; i++) enemies.Add(new DetailsEnemy(ReadString(r, MaxPrefabChars), r.ReadInt64(), r.ReadInt64()));
            return new CombatDetailsEncounter(epoch, id, state, duration, missing, players, enemies);
        }

        /// <summary>
        /// Shared by Encode, Decode and CombatDetailsStore.Apply. Requires a nonzero host, a
        /// non-empty epoch and a positive sequence, and forbids any encounter when no target player
        /// is resolved (target 0).
        /// </summary>
        internal static void Validate(CombatDetailsSnapshot s)
        {
            if (s == null || s.HostPeer == 0 || s.HostEpoch == Guid.Empty || s.Sequence <= 0)
            {
                throw new InvalidDataException("DetailsIdentity");
            }
            if (s.TargetPlayerId == 0 && (s.Active != null || s.Completed != null))
            {
                throw new InvalidDataException("UnresolvedVisibility");
            }
            // The active slot must be Active or Recovery, and the completed slot must be Finished.
            ValidateEncounter(s.Active, s, false);
            ValidateEncounter(s.Completed, s, true);
        }

        /// <summary>
        /// Rejects null strings and strings over the character or byte limits. Empty strings are
        /// rejected too unless empty is true, which only player names pass.
        /// </summary>
        private static void Text(string value, int max, bool empty = false)
        {
            if (value == null || (!empty && value.Length == 0) || value.Length > max || Utf8.GetByteCount(value) > MaxStringBytes)
            {
                throw new InvalidDataException("DetailsString");
            }
        }

        private static void Number(double value)
        {
            if (!CombatSnapshotBuilder.FiniteNonnegative(value))
            {
                throw new InvalidDataException("DetailsNumber");
            }
        }

        private static void Counter(long value)
        {
            if (value < 0) throw new InvalidDataException("DetailsCounter");
        }

        /// <summary>
        /// Besides range checks, requires at least one player, strictly ascending player ids (so no
        /// duplicates), and the target player among them. Kill rows and enemy rows must have
        /// strictly ascending ordinal prefab ids.
        /// </summary>
        private static void ValidateEncounter(CombatDetailsEncounter e, CombatDetailsSnapshot s, bool completed)
        {
            if (e == null) return;
            if (e.HostEpoch != s.HostEpoch || e.EncounterId <= 0 ||
                (completed ? e.State != EncounterState.Finished :
                 (e.State != EncounterState.Active && e.State != EncounterState.Recovery)))
            {
                throw new InvalidDataException("DetailsEncounter");
            }
            Number(e.Duration);
            if (e.Players.Count == 0 || e.Players.Count > MaxPlayers || e.Enemies.Count > MaxEnemyTypes)
            {
                throw new InvalidDataException("DetailsCounts");
            }
            long previousPlayer = 0;
            bool contains = false, any = false;
            foreach (DetailsPlayer p in e.Players)
            {
                if (p == null || p.PlayerId == 0 || (any && p.PlayerId <= previousPlayer))
                {
                    throw new InvalidDataException("DetailsPlayerOrder");
                }
                previousPlayer = p.PlayerId; any = true;
                contains |= p.PlayerId == s.TargetPlayerId;
                Text(p.PlayerName, MaxNameChars, true); Number(p.TotalDamage); Number(p.Dps);
                Number(p.LargestHit); Number(p.PolicyScaledDamage); Counter(p.Deaths);
                if (p.DamageByType.Count != 9 || p.KillsByEnemyType.Count > MaxKills || p.Defense == null)
                {
                    throw new InvalidDataException("DetailsPlayerShape");
                }
                double sum = 0;
                foreach (double dmg in p.DamageByType) { Number(dmg); sum += dmg; }
                Number(sum);
                // Tolerance is the larger of 0.0001 and a relative 0.00001. For a total of 1000
                // the nine type values must sum to within 0.01 of it, so 1000.005 passes and
                // 1000.02 fails.
                if (Math.Abs(sum - p.TotalDamage) > Math.Max(0.0001, Math.Abs(p.TotalDamage) * 0.00001))
                {
                    throw new InvalidDataException("DetailsTypeTotal");
                }
                DetailsDefense d = p.Defense;
                Number(d.DamageTaken); Number(d.DamageBlocked); Number(d.BarrierAbsorbed);
                Counter(d.SuccessfulBlocks); Counter(d.SuccessfulParries);
                Counter(d.SuccessfulDodges); Counter(d.BarrierBreaks);
                string previousKill = null; long killTotal = 0;
                foreach (DetailsKill k in p.KillsByEnemyType)
                {
                    if (k == null) throw new InvalidDataException("DetailsKill");
                    Text(k.PrefabId, CombatDetailsCodec.MaxPrefabChars); Counter(k.Count);
                    if (previousKill != null &&
                        StringComparer.Ordinal.Compare(previousKill, k.PrefabId) >= 0)
                    {
                        throw new InvalidDataException("DetailsKillOrder");
                    }
                    previousKill = k.PrefabId;
                    // Checks the running sum before adding so it stays within long; DetailsPlayer
                    // sums the same counts with checked arithmetic.
                    if (k.Count > long.MaxValue - killTotal) throw new InvalidDataException("DetailsKillOverflow");
                    killTotal += k.Count;
                }
            }
            // The target player must appear in every encounter that is sent.
            if (!contains) throw new InvalidDataException("DetailsTargetVisibility");
            string previousEnemy = null;
            foreach (DetailsEnemy x in e.Enemies)
            {
                if (x == null) throw new InvalidDataException("DetailsEnemy");
                Text(x.PrefabId, MaxPrefabChars); Counter(x.EncounteredCount); Counter(x.KilledCount);
                // An enemy type cannot have more kills than encounters; for example, 3 encountered
                // with 4 killed is rejected.
                if (x.KilledCount > x.EncounteredCount ||
                    (previousEnemy != null && StringComparer.Ordinal.Compare(previousEnemy, x.PrefabId) >= 0))
                {
                    throw new InvalidDataException("DetailsEnemyOrder");
                }
                previousEnemy = x.PrefabId;
            }
        }
    }
}
