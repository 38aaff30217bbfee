/*
 * Uses Harmony patches and reflection to follow combat as it resolves: which attack is running on
 * a thread, which hit last landed on a character, and how blocks, dodges and shields absorbed
 * damage. CombatAnalyticsProbe caches reflection handles into private game members and builds
 * key/value log records describing a victim and its attacker. AnalyticsAttackScopePatch wraps the
 * melee and area attack methods so AnalyticsRuntime.Current names the running attack while its
 * hits are processed. AnalyticsRuntime keeps weak per-object state for damage, shields and
 * rejected hits, and sends defense observations to the plugin. Reset replaces that state and
 * changes the epoch, so scopes opened before it no longer restore Current.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace DiagnosticDamageProbe
{
    internal static class CombatAnalyticsProbe
    {
        /// <summary>
        /// Private game members are looked up once by name. A lookup that finds nothing yields
        /// null, and later GetValue calls on it throw; most callers catch that and pass it to
        /// Failed.
        /// </summary>
        internal static readonly FieldInfo ShieldCharacter = AccessTools.Field(typeof(StatusEffect), "m_character");
        internal static readonly FieldInfo ShieldDamage = AccessTools.Field(typeof(SE_Shield), "m_damage");
        internal static readonly FieldInfo ShieldCapacity = AccessTools.Field(typeof(SE_Shield), "m_totalAbsorbDamage");
        internal static readonly FieldInfo LastHit = AccessTools.Field(typeof(Character), "m_lastHit");
        internal static readonly FieldInfo BlockTimer = AccessTools.Field(typeof(Humanoid), "m_blockTimer");
        internal static readonly MethodInfo Blocker = AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker");
        internal static readonly FieldInfo AttackCharacter = AccessTools.Field(typeof(Attack), "m_character");
        internal static readonly FieldInfo ProjectileOwner = AccessTools.Field(typeof(Projectile), "m_owner");
        internal static readonly FieldInfo AoeOwner = AccessTools.Field(typeof(Aoe), "m_owner");
        /// <summary>
        /// Weak tables attach state to game objects without keeping them alive, so an entry
        /// disappears when its shield or character is collected.
        /// </summary>
        internal static readonly ConditionalWeakTable<SE_Shield, ShieldState> Shields = new ConditionalWeakTable<SE_Shield, ShieldState>();
        internal static readonly ConditionalWeakTable<Character, HitIdentity> Hits = new ConditionalWeakTable<Character, HitIdentity>();

        internal sealed class ShieldState
        {
            internal bool BreakLogged;
        }

        internal sealed class HitIdentity
        {
            internal string CallId;
            internal HitData Hit;
            internal string DeathId;
        }

        internal static bool Enabled => Plugin.LoggingEnabled;

        /// <summary>
        /// Unity's bool conversion treats destroyed objects as false. A missing character, a
        /// missing ZNetView or an invalid view all return false, so only the peer that owns the
        /// network object passes.
        /// </summary>
        internal static bool Owner(Character c)
        {
            var nv = c ? c.GetComponent<ZNetView>() : null;
            return nv && nv.IsValid() && nv.IsOwner();
        }
        /// <summary>
        /// Identity fields are always written. Victim details follow only for a live victim, and
        /// attacker details only when a hit is given and GetAttacker resolves to a live character.
        /// </summary>
        internal static LogFields Fields(string hook, Character victim, HitData hit = null)
        {
            var f = new LogFields().Text("TimestampUtc", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture))
                .Text("ProcessRunId", Plugin.ProcessRunId)
                .Text("PeerSessionId", ZDOMan.GetSessionID().ToString(CultureInfo.InvariantCulture))
                .Text("Hook", hook)
                .Text("VictimZDOID", victim ? victim.GetZDOID().ToString() : null)
                .Text("VictimToken", victim ? victim.m_name : null)
                .Text("VictimObject", victim ? victim.name : null)
                .Flag("Owner", Owner(victim));
            // The prefab hash is written whenever a ZDO exists, but the prefab name only when
            // ZNetScene.instance is also present.
            if (victim) { var vz = victim.GetComponent<ZNetView>()?.GetZDO(); f.Text("VictimPrefabHash", vz?.GetPrefab().ToString(CultureInfo.InvariantCulture)); if (vz != null && ZNetScene.instance) f.Text("VictimPrefab", ZNetScene.instance.GetPrefab(vz.GetPrefab())?.name); f.Flag("VictimIsPlayer", victim.IsPlayer()).Flag("VictimIsTamed", victim.IsTamed()); if (victim is Player vp) f.Text("PlayerID", vp.GetPlayerID().ToString(CultureInfo.InvariantCulture)).Text("PlayerName", vp.GetPlayerName()); }
            if (hit != null)
            {
                f.Text("AttackerZDOID", hit.m_attacker.ToString()).Text("HitType", hit.m_hitType.ToString());
                var a = hit.GetAttacker();
                if (a) { if (victim) f.Flag("VictimEnemyOfAttacker", BaseAI.IsEnemy(a, victim)); f.Text("AttackerToken", a.m_name).Text("AttackerObject", a.name).Text("AttackerPrefabHash", a.GetComponent<ZNetView>()?.GetZDO()?.GetPrefab().ToString(CultureInfo.InvariantCulture)).Flag("AttackerIsPlayer", a.IsPlayer()).Flag("AttackerIsTamed", a.IsTamed()); if (a is Player ap) f.Text("AttackerPlayerID", ap.GetPlayerID().ToString(CultureInfo.InvariantCulture)); var z = a.GetComponent<ZNetView>()?.GetZDO(); if (z != null && ZNetScene.instance) f.Text("AttackerPrefab", ZNetScene.instance.GetPrefab(z.GetPrefab())?.name); }
            }
            return f;
        }
        /// <summary>
        /// Every exception is swallowed so logging cannot break the patched game method; a null
        /// ProbeLog skips the write.
        /// </summary>
        internal static void Emit(string family, LogFields fields) { try { Plugin.ProbeLog?.LogDebug("CombatAnalytics" + family + " Probe " + fields); } catch { } }
        /// <summary>
        /// Writes twelve damage numbers, each key ending in the suffix. For example, the suffix
        /// "Before" yields "BluntBefore" and "FireBefore".
        /// </summary>
        internal static void Components(LogFields f, string suffix, HitData.DamageTypes d)
        {
            f.Number("Generic" + suffix, d.m_damage).Number("Blunt" + suffix, d.m_blunt).Number("Slash" + suffix, d.m_slash).Number("Pierce" + suffix, d.m_pierce)
             .Number("Chop" + suffix, d.m_chop).Number("Pickaxe" + suffix, d.m_pickaxe).Number("Fire" + suffix, d.m_fire).Number("Frost" + suffix, d.m_frost)
             .Number("Lightning" + suffix, d.m_lightning).Number("Poison" + suffix, d.m_poison).Number("Spirit" + suffix, d.m_spirit).Number("NonPlayer" + suffix, d.m_nonPlayer);
        }
        /// <summary>
        /// Only the exception type name is logged, not its message or stack trace.
        /// </summary>
        internal static void Failed(Exception ex) { Plugin.Warn("CombatAnalyticsProbeFailed exception=" + ex.GetType().Name); }
    }

    [HarmonyPatch]
    internal static class AnalyticsAttackScopePatch
    {
        /// <summary>
        /// Both attack methods get the same prefix and finalizer.
        /// </summary>
        internal static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Attack), "DoMeleeAttack");
            yield return AccessTools.Method(typeof(Attack), "DoAreaAttack");
        }
        /// <summary>
        /// Opens the scope before any hits of the attack are processed. The scope reaches the
        /// finalizer through __state.
        /// </summary>
        [HarmonyPrefix]
        internal static void Prefix(Attack __instance, out AnalyticsRuntime.AttackScope? __state) { __state = AnalyticsRuntime.BeginAttack(__instance); }
        /// <summary>
        /// A finalizer runs even if the attack throws, so Current is always restored. Returning
        /// __exception passes the original exception on unchanged.
        /// </summary>
        [HarmonyFinalizer]
        internal static Exception? Finalizer(Exception? __exception, AnalyticsRuntime.AttackScope? __state) { AnalyticsRuntime.EndAttack(__state); return __exception; }
    }

    internal static class AnalyticsRuntime
    {
        /// <summary>
        /// Each thread has its own Current. Scopes chain through Parent, so a nested attack
        /// restores the outer one when it ends.
        /// </summary>
        [ThreadStatic] internal static AttackScope? Current;
        /// <summary>
        /// Pairs the last tracked hit with its evidence so ConfirmDeath can check that the death
        /// came from that exact hit.
        /// </summary>
        private sealed class DamageLink
        {
            internal HitData Hit = null!; internal Analytics.AnalyticsDamageEvidence Evidence = null!;
        }
        /// <summary>
        /// Per shield: Id ties together every hit and done observation, BreakReported stops
        /// repeats, and the remaining fields hold the attacker, victim and actor from the latest
        /// hit.
        /// </summary>
        private sealed class EffectState
        {
            internal readonly Guid Id = Guid.NewGuid(); internal bool BreakReported; internal Analytics.ActorId Attacker; internal Analytics.ActorId Victim; internal Analytics.ActorEvidence? Actor;
        }
        /// <summary>
        /// Gives each HitData object one stable token, so repeated rejections of the same hit share
        /// an id.
        /// </summary>
        private sealed class RejectedHit { internal readonly Guid Token = Guid.NewGuid(); }
        internal sealed class AttackScope
        {
            internal readonly object Source;
            internal readonly Analytics.ActorId Attacker;
            internal readonly Guid Epoch;
            internal readonly AttackScope? Parent;
            internal readonly Guid Token = Guid.NewGuid();
            internal Character? Character;
            /// <summary>
            /// Parent captures whatever was Current at construction, so the scope must be built
            /// before Current is reassigned, as BeginAttack does.
            /// </summary>
            internal AttackScope(object source, Analytics.ActorId attacker) { Source = source; Attacker = attacker; Epoch = _epoch; Parent = Current; }
        }
        private static ConditionalWeakTable<Character, DamageLink> _damage = new ConditionalWeakTable<Character, DamageLink>();
        private static ConditionalWeakTable<SE_Shield, EffectState> _effects = new ConditionalWeakTable<SE_Shield, EffectState>();
        /// <summary>
        /// Changed by Reset; scopes store the value they were created under.
        /// </summary>
        private static Guid _epoch = Guid.NewGuid();
        private static ConditionalWeakTable<HitData, RejectedHit> _rejectedHits = new ConditionalWeakTable<HitData, RejectedHit>();
        /// <summary>
        /// Returns default when the character is missing, its view is invalid or it has no ZDO.
        /// Callers test the result with IsValid.
        /// </summary>
        internal static Analytics.ActorId Id(Character? c)
        {
            var net = c ? c.GetComponent<ZNetView>() : null;
            var z = net && net.IsValid() ? net.GetZDO() : null;
            return z == null ? default : new Analytics.ActorId(z.m_uid.UserID, z.m_uid.ID);
        }
        /// <summary>
        /// Returns null for a missing actor, a missing ZDO or any exception.
        /// </summary>
        internal static Analytics.ActorEvidence? CaptureActor(Character? actor, Character? counterpart)
        {
            if (!actor)
            {
                return null;
            }
            try
            {
                var net = actor!.GetComponent<ZNetView>(); var z = net && net.IsValid() ? net.GetZDO() : null;
                if (z == null)
                {
                    return null;
                }
                var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(z.GetPrefab())?.name : null;
                // Hostility is judged against the counterpart if it is a player, otherwise against
                // the local player. Players are never marked hostile.
                var peer = counterpart is Player ? counterpart : Player.m_localPlayer;
                var hostile = peer && !actor.IsPlayer() && BaseAI.IsEnemy(actor, peer);
                // The staff flag comes from the PlayerSpawned faction. The last constructor
                // argument is true only for one exact prefab name.
                var staff = actor.GetFaction() == Character.Faction.PlayerSpawned;
                return new Analytics.ActorEvidence(new Analytics.ActorId(z.m_uid.UserID, z.m_uid.ID), prefab, actor.IsPlayer(), actor.IsTamed(), hostile, staff, prefab == "staff_greenroots_tentaroot");
            }
            catch (Exception ex) { CombatAnalyticsProbe.Failed(ex); return null; }
        }
        /// <summary>
        /// Stores the link only when hit is the same object now held in m_lastHit. Remove comes
        /// before Add because Add throws on an existing key.
        /// </summary>
        internal static void TrackDamage(Character victim, HitData? hit, Analytics.AnalyticsDamageEvidence evidence)
        {
            try { if (CombatAnalyticsProbe.LastHit.GetValue(victim) != hit)
                {
                    return;
                }
                _damage.Remove(victim); _damage.Add(victim, new DamageLink { Hit = hit!, Evidence = evidence }); }
            catch (Exception ex) { CombatAnalyticsProbe.Failed(ex); }
        }
        /// <summary>
        /// Confirms only when every check passes: this peer owns the victim, health is at or below
        /// 0, a link exists, its HpAfter is exactly 0, and m_lastHit is still the linked hit.
        /// </summary>
        internal static void ConfirmDeath(Character victim)
        {
            try { if (!CombatAnalyticsProbe.Owner(victim) || victim.GetHealth() > 0f || !_damage.TryGetValue(victim, out var link) || link.Evidence.HpAfter != 0 || CombatAnalyticsProbe.LastHit.GetValue(victim) != link.Hit)
                {
                    return;
                }
                link.Evidence.ConfirmDeath(); }
            catch (Exception ex) { CombatAnalyticsProbe.Failed(ex); }
        }
        /// <summary>
        /// The attacker id is recorded only when this peer owns the attacking character; otherwise
        /// it is default, and the dodge path's IsValid check rejects it. On exception it returns
        /// null and leaves Current unchanged.
        /// </summary>
        internal static AttackScope? BeginAttack(Attack attack)
        {
            try
            {
                var c = (Character)CombatAnalyticsProbe.AttackCharacter.GetValue(attack); var s = new AttackScope(attack, CombatAnalyticsProbe.Owner(c) ? Id(c) : default) { Character = c }; Current = s; return s;
            }
            catch (Exception ex)
            {
                CombatAnalyticsProbe.Failed(ex); return null;
            }
        }
        /// <summary>
        /// A null state from a failed BeginAttack changes nothing. A scope created before Reset has
        /// the old epoch and is ignored, so it cannot restore a stale parent over the cleared
        /// Current.
        /// </summary>
        internal static void EndAttack(AttackScope? state) { if (state != null && state.Epoch == _epoch)
            {
                Current = state.Parent;
            } }
        /// <summary>
        /// Only living players that are not teleporting or in a cutscene count. A HitData source
        /// takes the first path; any other source must be the attack running in the current scope.
        /// </summary>
        internal static void RejectedDodge(Character victim, object source)
        {
            if (!(victim is Player player) || victim.GetHealth() <= 0f || victim.IsDead() || victim.IsTeleporting() || victim.InCutscene())
            {
                return;
            }
            if (source is HitData sourceHit)
            {
                if (!CombatAnalyticsProbe.Owner(victim))
                {
                    return;
                }
                var actor = CaptureActor(sourceHit.GetAttacker(), victim);
                if (actor == null || !actor.Eligible())
                {
                    return;
                }
                var hitTarget = Id(victim);
                if (!hitTarget.IsValid)
                {
                    return;
                }
                // GetOrCreateValue returns the same token for the same HitData object, so all
                // dodges of one hit are grouped.
                Plugin.PublishDefense(player.GetPlayerID(), new Analytics.DefenseObservation(Guid.NewGuid(), Analytics.DefenseKind.Dodge, _rejectedHits.GetOrCreateValue(sourceHit).Token, actor.Id, hitTarget, false, false, true, 0, 0, 0, 0, 0, actor, ActivityTime()));
                return;
            }
            var scope = Current;
            // Reference equality ties the dodge to the attack running on this thread. A different
            // or finished attack is dropped.
            if (scope == null || !ReferenceEquals(scope.Source, source))
            {
                return;
            }
            var target = Id(victim);
            if (!target.IsValid || !scope.Attacker.IsValid)
            {
                return;
            }
            Plugin.PublishDefense(player.GetPlayerID(), new Analytics.DefenseObservation(Guid.NewGuid(), Analytics.DefenseKind.Dodge, scope.Token, scope.Attacker, target, false, false, true, 0, 0, 0, 0, 0, CaptureActor(scope.Character, victim), ActivityTime()));
        }
        /// <summary>
        /// Seconds from the monotonic high-resolution counter. For example, 50,000,000 ticks at a
        /// frequency of 10,000,000 give 5.0. Only differences between readings are meaningful.
        /// </summary>
        private static double ActivityTime() { return Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency; }
        /// <summary>
        /// Publishes only when a player blocked, the block applied and removed is above 0. The
        /// hit-link argument is left as default.
        /// </summary>
        internal static void Block(Character victim, bool applied, bool parry, double removed, Guid eventId, Analytics.ActorId attacker, Character? source)
        {
            if (victim is Player player && applied && removed > 0)
            {
                Plugin.PublishDefense(player.GetPlayerID(), new Analytics.DefenseObservation(eventId, Analytics.DefenseKind.Block, default, attacker, Id(victim), true, parry, false, removed, 0, 0, 0, 0, CaptureActor(source, victim), ActivityTime()));
            }
        }
        /// <summary>
        /// Overwrites attacker, victim and actor on every hit, so a later BarrierDone credits the
        /// most recent hitter. Every hit on one shield shares state.Id.
        /// </summary>
        internal static void ShieldHit(SE_Shield shield, Character victim, Guid eventId, double incoming, double outgoing, Analytics.ActorId attacker, Character source)
        {
            if (victim is Player player)
            {
                var state = _effects.GetOrCreateValue(shield); state.Attacker = attacker; state.Victim = Id(victim); state.Actor = CaptureActor(source, victim);
                Plugin.PublishDefense(player.GetPlayerID(), new Analytics.DefenseObservation(eventId, Analytics.DefenseKind.BarrierHit, state.Id, attacker, state.Victim, false, false, false, 0, incoming, outgoing, 0, 0, state.Actor, ActivityTime()));
            }
        }
        /// <summary>
        /// Requires consumed to be strictly above capacity. For example, 50 against 50 returns
        /// early, while 51 reports. A NaN in either value also returns early.
        /// </summary>
        internal static void ShieldDone(SE_Shield shield, Character victim, double consumed, double capacity)
        {
            if (!(victim is Player player) || !(consumed > capacity))
            {
                return;
            }
            var state = _effects.GetOrCreateValue(shield); if (state.BreakReported)
            {
                return;
            }
            // Set before publishing so each shield reports its break at most once. This
            // observation carries no activity time.
            state.BreakReported = true;
            Plugin.PublishDefense(player.GetPlayerID(), new Analytics.DefenseObservation(Guid.NewGuid(), Analytics.DefenseKind.BarrierDone, state.Id, state.Attacker, state.Victim, false, false, false, 0, 0, 0, consumed, capacity, state.Actor, null));
        }
        /// <summary>
        /// New tables drop all tracked state, and a new epoch invalidates outstanding scopes.
        /// Current is cleared only on the calling thread, because the field is ThreadStatic.
        /// </summary>
        internal static void Reset() { _damage = new ConditionalWeakTable<Character, DamageLink>(); _effects = new ConditionalWeakTable<SE_Shield, EffectState>(); _rejectedHits = new ConditionalWeakTable<HitData, RejectedHit>(); Current = null; _epoch = Guid.NewGuid(); }
    }
}
