/*
 * Records combat outcomes on the game client through Harmony patches, and runs a per-peer
 * compatibility handshake over the network. Most combat patches act only on characters that pass
 * CombatAnalyticsProbe.Owner, report results to AnalyticsRuntime, and build LogFields for Emit
 * only while CombatAnalyticsProbe.Enabled is set. The block patch publishes its hit through a
 * thread-static State chain, and the BlockDamage patch credits the damage it sees removed to that
 * state. The damage and death patches share the Hits table, so a death can name the ApplyDamage
 * call that last lowered health. CompatibilityRuntime is a singleton tied to one ZNet; it
 * exchanges offers per peer, enforces a timeout and disconnects peers that are rejected.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using DiagnosticDamageProbe.Diagnostics;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

namespace DiagnosticDamageProbe {
    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    static class AnalyticsBlockPatch {
        /// <summary>
        /// Top of a per-thread stack of in-progress block calls; each State keeps the previous top
        /// in Parent, so nested BlockAttack calls unwind correctly in the finalizer.
        /// </summary>
        [ThreadStatic] internal static State Current;
        internal sealed class State { internal readonly Guid Event=Guid.NewGuid(); internal State Parent; internal HitData Hit; internal LogFields Fields; internal bool TimedCandidate; internal bool Applied; internal float Prevented; internal Character Victim; }
        /// <summary>
        /// A timed-block candidate needs a weapon whose bonus exceeds 1 and a block timer that is
        /// set (not -1) and below 0.25; for example, a timer of 0.1 qualifies and 0.3 does not.
        /// Current is set only after State is fully built, so a reflection failure leaves the chain
        /// unchanged.
        /// </summary>
        [HarmonyPrefix] internal static void Prefix(Humanoid __instance,HitData hit,out State __state){__state=null;if(!CombatAnalyticsProbe.Owner(__instance))return;try{var weapon=CombatAnalyticsProbe.Blocker.Invoke(__instance,null) as ItemDrop.ItemData;float timer=(float)CombatAnalyticsProbe.BlockTimer.GetValue(__instance);__state=new State{Parent=Current,Hit=hit,Victim=__instance,TimedCandidate=weapon!=null&&weapon.m_shared.m_timedBlockBonus>1f&&timer!=-1f&&timer<.25f,Fields=CombatAnalyticsProbe.Enabled?CombatAnalyticsProbe.Fields("Humanoid.BlockAttack",__instance,hit).Number("Incoming",hit.GetTotalDamage()).Number("BlockTimer",timer):null};Current=__state;}catch(Exception e){CombatAnalyticsProbe.Failed(e);}}
        /// <summary>
        /// AnalyticsRuntime is told the outcome even when logging is off; Applied and Prevented
        /// stay false and zero unless the BlockDamage patch saw this same hit.
        /// </summary>
        [HarmonyPostfix] internal static void Postfix(HitData hit,bool __result,State __state){if(__state==null)return;try{AnalyticsRuntime.Block(__state.Victim,__state.Applied,__state.TimedCandidate,__state.Prevented,__state.Event,new Analytics.ActorId(hit.m_attacker.UserID,hit.m_attacker.ID),hit.GetAttacker());if(__state.Fields==null)return;CombatAnalyticsProbe.Emit("Block",__state.Fields.Flag("MethodResult",__result).Flag("MitigationApplied",__state.Applied).Number("BlockDamageRemoved",__state.Prevented).Flag("TimedBlockCandidate",__state.TimedCandidate).Flag("SuccessfulTimedBlock",__state.Applied&&__state.TimedCandidate).Number("Outgoing",hit.GetTotalDamage()));}catch(Exception e){CombatAnalyticsProbe.Failed(e);}}
        /// <summary>
        /// Runs whether or not BlockAttack threw, so the thread-static chain is always restored;
        /// the original exception is returned unchanged and still propagates.
        /// </summary>
        [HarmonyFinalizer] internal static Exception Finalizer(Exception __exception,State __state){if(__state!=null)Current=__state.Parent;return __exception;}
    }
    /// <summary>
    /// Measures only the HitData that the enclosing BlockAttack published; any other hit gets the
    /// -1 sentinel and is ignored. The reduction is clamped at zero and accumulated across calls;
    /// for example, blockable damage going from 40 to 10 adds 30 to Prevented.
    /// </summary>
    [HarmonyPatch(typeof(HitData), nameof(HitData.BlockDamage))] static class AnalyticsBlockDamagePatch { [HarmonyPrefix] internal static void Prefix(HitData __instance,out float __state){__state=ReferenceEquals(AnalyticsBlockPatch.Current?.Hit,__instance)?__instance.GetTotalBlockableDamage():-1f;} [HarmonyPostfix] internal static void Postfix(HitData __instance,float __state){var state=AnalyticsBlockPatch.Current;if(__state<0f||state==null||!ReferenceEquals(state.Hit,__instance))return;state.Applied=true;state.Prevented+=Math.Max(0f,__state-__instance.GetTotalBlockableDamage());}}
    [HarmonyPatch] static class AnalyticsDodgePatch {
        /// <summary>
        /// Five methods that each test dodge invincibility; the transpiler rejects any of them that
        /// does not contain exactly one such test.
        /// </summary>
        internal static IEnumerable<MethodBase> TargetMethods(){yield return AccessTools.Method(typeof(Character),"RPC_Damage");yield return AccessTools.Method(typeof(Attack),"DoMeleeAttack");yield return AccessTools.Method(typeof(Attack),"<DoAreaAttack>g__checkHits|27_0");yield return AccessTools.Method(typeof(Projectile),"IsValidTarget");yield return AccessTools.Method(typeof(Aoe),"ShouldHit");}
        /// <summary>
        /// Calls IsDodgeInvincible itself and returns its result, so the patched method behaves as
        /// before while each rejected candidate is reported. The attacker is read by reflection
        /// according to the source's runtime type; the Unity bool test skips a missing or destroyed
        /// owner.
        /// </summary>
        internal static bool Observe(Character victim,string hook,object source){bool result=victim.IsDodgeInvincible();if(result){try{AnalyticsRuntime.RejectedDodge(victim,source);}catch(Exception e){CombatAnalyticsProbe.Failed(e);}} if(result&&CombatAnalyticsProbe.Enabled){try{var f=CombatAnalyticsProbe.Fields(hook,victim,source as HitData).Flag("RejectedByIFrames",true).Text("Semantics","rejected candidate; not deduplicated attack count").Text("SourceInstance",RuntimeHelpers.GetHashCode(source).ToString(CultureInfo.InvariantCulture)).Text("SourceType",source.GetType().FullName);Character owner=source is Attack?(Character)CombatAnalyticsProbe.AttackCharacter.GetValue(source):source is Projectile?(Character)CombatAnalyticsProbe.ProjectileOwner.GetValue(source):source is Aoe?(Character)CombatAnalyticsProbe.AoeOwner.GetValue(source):null;if(owner)f.Text("AttackerZDOID",owner.GetZDOID().ToString()).Text("AttackerToken",owner.m_name);CombatAnalyticsProbe.Emit("Dodge",f);}catch(Exception e){CombatAnalyticsProbe.Failed(e);}}return result;}
        /// <summary>
        /// Replaces the predicate call in place: the victim is already on the stack, then the hook
        /// name and a source argument are pushed before calling Observe. Ldarg_2 is used in
        /// Character methods and Ldarg_0 (the instance) elsewhere. The hook instruction is copied
        /// from the original, so labels and blocks that targeted the old call still land on the new
        /// sequence. Any count other than one throws, which makes the patch fail.
        /// </summary>
        [HarmonyTranspiler] internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions,MethodBase __originalMethod){var result=new List<CodeInstruction>();var method=AccessTools.Method(typeof(Character),nameof(Character.IsDodgeInvincible));int replacements=0;foreach(var instruction in instructions){if(instruction.Calls(method)){replacements++;var hook=new CodeInstruction(instruction){opcode=OpCodes.Ldstr,operand=__originalMethod.DeclaringType.Name+"."+__originalMethod.Name};result.Add(hook);result.Add(new CodeInstruction(__originalMethod.DeclaringType==typeof(Character)?OpCodes.Ldarg_2:OpCodes.Ldarg_0));result.Add(new CodeInstruction(OpCodes.Call,AccessTools.Method(typeof(AnalyticsDodgePatch),nameof(Observe))));}else result.Add(instruction);}if(replacements!=1)throw new InvalidOperationException("Analytics dodge hook requires exactly one verified predicate: "+__originalMethod);return result;}
    }
    [HarmonyPatch(typeof(SE_Shield),nameof(SE_Shield.OnDamaged))] static class AnalyticsBarrierDamagePatch {
        /// <summary>
        /// Event is created once per OnDamaged call and ties the prefix's incoming total to the
        /// postfix report.
        /// </summary>
        internal sealed class State { internal readonly Guid Event=Guid.NewGuid(); internal Character Victim; internal float Incoming; internal LogFields Fields; }
        /// <summary>
        /// Incoming is captured before the shield reduces the hit, so the postfix can report how
        /// much damage passed through. ConsumedBefore and Capacity are read by reflection only when
        /// logging.
        /// </summary>
        [HarmonyPrefix] internal static void Prefix(SE_Shield __instance,HitData hit,out State __state){__state=null;try{var victim=(Character)CombatAnalyticsProbe.ShieldCharacter.GetValue(__instance);if(!CombatAnalyticsProbe.Owner(victim))return;__state=new State{Victim=victim,Incoming=hit.GetTotalDamage()};if(!CombatAnalyticsProbe.Enabled)return;__state.Fields=CombatAnalyticsProbe.Fields("SE_Shield.OnDamaged",victim,hit).Text("ShieldName",__instance.name).Text("ShieldToken",__instance.m_name).Text("ShieldInstance",RuntimeHelpers.GetHashCode(__instance).ToString(CultureInfo.InvariantCulture)).Number("IncomingAtShield",hit.GetTotalDamage()).Number("ConsumedBefore",(float)CombatAnalyticsProbe.ShieldDamage.GetValue(__instance)).Number("Capacity",(float)CombatAnalyticsProbe.ShieldCapacity.GetValue(__instance));}catch(Exception e){CombatAnalyticsProbe.Failed(e);}}
        /// <summary>
        /// Passes both totals to ShieldHit; for example, 50 incoming and 20 outgoing means the
        /// shield absorbed 30 of that hit.
        /// </summary>
        [HarmonyPostfix] internal static void Postfix(SE_Shield __instance,HitData hit,State __state){if(__state==null)return;try{AnalyticsRuntime.ShieldHit(__instance,__state.Victim,__state.Event,__state.Incoming,hit.GetTotalDamage(),new Analytics.ActorId(hit.m_attacker.UserID,hit.m_attacker.ID),hit.GetAttacker());if(__state.Fields!=null)CombatAnalyticsProbe.Emit("Barrier",__state.Fields.Number("ConsumedAfter",(float)CombatAnalyticsProbe.ShieldDamage.GetValue(__instance)).Number("OutgoingFromShield",hit.GetTotalDamage()));}catch(Exception e){CombatAnalyticsProbe.Failed(e);}}
    }
    /// <summary>
    /// Acts only when IsDone returns true. ShieldDone is called on each such result, but the
    /// BreakLogged flag stored per shield instance limits the log to one entry per shield.
    /// CapacityBreak is true only when consumption exceeds capacity, not when it equals it.
    /// </summary>
    [HarmonyPatch(typeof(SE_Shield),nameof(SE_Shield.IsDone))] static class AnalyticsBarrierBreakPatch { [HarmonyPostfix] internal static void Postfix(SE_Shield __instance,bool __result){if(!__result)return;try{var victim=(Character)CombatAnalyticsProbe.ShieldCharacter.GetValue(__instance);if(!CombatAnalyticsProbe.Owner(victim))return;float consumed=(float)CombatAnalyticsProbe.ShieldDamage.GetValue(__instance);float capacity=(float)CombatAnalyticsProbe.ShieldCapacity.GetValue(__instance);AnalyticsRuntime.ShieldDone(__instance,victim,consumed,capacity);if(!CombatAnalyticsProbe.Enabled)return;var state=CombatAnalyticsProbe.Shields.GetOrCreateValue(__instance);if(state.BreakLogged)return;state.BreakLogged=true;CombatAnalyticsProbe.Emit("Barrier",CombatAnalyticsProbe.Fields("SE_Shield.IsDone",victim,null).Text("ShieldName",__instance.name).Text("ShieldToken",__instance.m_name).Text("ShieldInstance",RuntimeHelpers.GetHashCode(__instance).ToString(CultureInfo.InvariantCulture)).Number("Consumed",consumed).Number("Capacity",capacity).Flag("CapacityBreak",consumed>capacity));}catch(Exception e){CombatAnalyticsProbe.Failed(e);}}}
    /// <summary>
    /// Only logs; unlike the other barrier patches it reports nothing to AnalyticsRuntime, and it
    /// stops early when logging is off.
    /// </summary>
    [HarmonyPatch(typeof(SE_Shield),nameof(SE_Shield.SetLevel))] static class AnalyticsBarrierLevelPatch { [HarmonyPostfix] internal static void Postfix(SE_Shield __instance,int itemLevel,float skillLevel){if(!CombatAnalyticsProbe.Enabled)return;try{var victim=(Character)CombatAnalyticsProbe.ShieldCharacter.GetValue(__instance);if(!CombatAnalyticsProbe.Owner(victim))return;CombatAnalyticsProbe.Emit("Barrier",CombatAnalyticsProbe.Fields("SE_Shield.SetLevel",victim,null).Text("ShieldName",__instance.name).Text("ShieldToken",__instance.m_name).Text("ShieldInstance",RuntimeHelpers.GetHashCode(__instance).ToString(CultureInfo.InvariantCulture)).Number("ItemLevel",itemLevel).Number("SkillLevel",skillLevel).Number("Consumed",(float)CombatAnalyticsProbe.ShieldDamage.GetValue(__instance)).Number("Capacity",(float)CombatAnalyticsProbe.ShieldCapacity.GetValue(__instance)));}catch(Exception e){CombatAnalyticsProbe.Failed(e);}}}
    [HarmonyPatch(typeof(Character),"OnDeath")] static class AnalyticsDeathPatch {
        /// <summary>
        /// ConfirmDeath runs for owned characters even when logging is off; only the log entry
        /// depends on Enabled.
        /// </summary>
        [HarmonyPrefix] internal static void Prefix(Character __instance){if(!CombatAnalyticsProbe.Owner(__instance))return;AnalyticsRuntime.ConfirmDeath(__instance);if(!CombatAnalyticsProbe.Enabled)return;try{CombatAnalyticsProbe.Emit("Death",CombatAnalyticsProbe.Fields("Character.OnDeath",__instance,(HitData)CombatAnalyticsProbe.LastHit.GetValue(__instance)).Number("HP",__instance.GetHealth()).Text("FinalDamageCallId",FinalCall(__instance)).Text("DeathObservationId",DeathId(__instance)));}catch(Exception e){CombatAnalyticsProbe.Failed(e);}}
        /// <summary>
        /// Returns the ApplyDamage call id only when the stored hit is the same object as the
        /// character's last hit; otherwise null, so a stale id is never attributed.
        /// </summary>
        static string FinalCall(Character c){HitData hit=(HitData)CombatAnalyticsProbe.LastHit.GetValue(c);CombatAnalyticsProbe.HitIdentity id;return hit!=null&&CombatAnalyticsProbe.Hits.TryGetValue(c,out id)&&ReferenceEquals(id.Hit,hit)?id.CallId:null;}
        /// <summary>
        /// Creates the id lazily and keeps it on the character's entry, so repeated OnDeath calls
        /// for one character share a single id.
        /// </summary>
        static string DeathId(Character c){var id=CombatAnalyticsProbe.Hits.GetOrCreateValue(c);return id.DeathId??(id.DeathId=Guid.NewGuid().ToString("N"));}
    }
    /// <summary>
    /// The overload with four parameters is chosen explicitly by its parameter types.
    /// </summary>
    [HarmonyPatch(typeof(Character),"ApplyDamage",new[]{typeof(HitData),typeof(bool),typeof(bool),typeof(HitData.DamageModifier)})] static class AnalyticsDamagePatch {
        internal sealed class State { internal LogFields Fields; internal float Hp; internal AnalyticsCorrelation Scope; internal string Id; }
        // First priority lets this prefix see the hit and health before other prefixes run. The
        // correlation scope is opened last, so a failure while building fields leaves Scope null;
        // the finalizer handles that case.
        [HarmonyPrefix][HarmonyPriority(Priority.First)] internal static void Prefix(Character __instance,HitData hit,out State __state){__state=null;if(!CombatAnalyticsProbe.Enabled||!CombatAnalyticsProbe.Owner(__instance)||hit==null)return;try{string id=Guid.NewGuid().ToString("N");__state=new State{Id=id,Hp=__instance.GetHealth(),Fields=CombatAnalyticsProbe.Fields("Character.ApplyDamage",__instance,hit).Text("CallId",id).Number("InputTotal",hit.GetTotalDamage())};CombatAnalyticsProbe.Components(__state.Fields,"Before",hit.m_damage);__state.Scope=new AnalyticsCorrelation(id);}catch(Exception e){CombatAnalyticsProbe.Failed(e);}}
        // The Unity check skips a destroyed character. Hits is updated only when health actually
        // fell and the character's last hit is this hit, which is what FinalCall later matches.
        // Observed loss is clamped; for example, 100 to 70 gives 30, and 70 to 80 gives 0.
        [HarmonyPostfix] internal static void Postfix(Character __instance,HitData hit,State __state){if(__state==null||!__instance)return;try{CombatAnalyticsProbe.Components(__state.Fields,"After",hit.m_damage);if(__instance.GetHealth()<__state.Hp&&ReferenceEquals(CombatAnalyticsProbe.LastHit.GetValue(__instance),hit)){var id=CombatAnalyticsProbe.Hits.GetOrCreateValue(__instance);id.CallId=__state.Id;id.Hit=hit;}CombatAnalyticsProbe.Emit("DamageType",__state.Fields.Number("HPBefore",__state.Hp).Number("HPAfter",__instance.GetHealth()).Number("EffectiveHpLossObserved",Math.Max(0f,__state.Hp-__instance.GetHealth())).Number("PostProcessedTotal",hit.GetTotalDamage()).Flag("StillOwner",CombatAnalyticsProbe.Owner(__instance)));}catch(Exception e){CombatAnalyticsProbe.Failed(e);}}
        // Disposes the correlation scope even when ApplyDamage or the postfix threw, or the
        // postfix returned early.
        [HarmonyFinalizer] internal static Exception Finalizer(Exception __exception,State __state){if(__state!=null)__state.Scope?.Dispose();return __exception;}
    }
    internal sealed class CompatibilityRuntime {
        /// <summary>
        /// _bindings pairs each peer with the ZRpc its handler was registered on and its timeout
        /// coroutine; _rejections makes sure each peer is rejected only once.
        /// </summary>
        internal const string Rpc="CombatMeter.Compatibility.v1";private static CompatibilityRuntime _instance;private readonly Plugin _owner;private ZNet _net;private readonly HashSet<ZNetPeer> _rejections=new HashSet<ZNetPeer>();private readonly Transport.CompatibilityRegistry<ZNetPeer> _states=new Transport.CompatibilityRegistry<ZNetPeer>();private readonly Dictionary<ZNetPeer,(ZRpc Rpc,Coroutine Timer)> _bindings=new Dictionary<ZNetPeer,(ZRpc,Coroutine)>();
        private CompatibilityRuntime(Plugin owner) { _owner = owner; }
        /// <summary>
        /// Initialize always tears down any earlier instance first, so at most one instance holds
        /// timers and bindings.
        /// </summary>
        internal static void Initialize(Plugin owner){Shutdown();_instance=new CompatibilityRuntime(owner);Bind(ZNet.instance);} internal static void Shutdown(){_instance?.Clear();_instance=null;}
        /// <summary>
        /// Binding to a different ZNet drops all state from the old one before replaying Connected
        /// for existing peers. It walks a copy of the list, so the loop is unaffected if Connected
        /// disconnects a peer.
        /// </summary>
        internal static void Bind(ZNet net){if(_instance==null||!net||ReferenceEquals(_instance._net,net))return;_instance.Clear();_instance._net=net;foreach(var peer in new List<ZNetPeer>(net.GetPeers()))Connected(net,peer);}
        /// <summary>
        /// Readiness also requires the peer's current ZRpc to be the one the handler was bound to,
        /// so a reconnected peer is not ready until it completes a fresh handshake. EvidenceScope
        /// returns Guid.Empty for any peer that is not ready.
        /// </summary>
        internal static bool IsReady(ZNetPeer peer){var instance=_instance;return instance!=null&&ReferenceEquals(instance._net,ZNet.instance)&&peer!=null&&instance._states.Get(peer)?.Ready==true&&instance._bindings.TryGetValue(peer,out var binding)&&ReferenceEquals(binding.Rpc,peer.m_rpc);}internal static Guid EvidenceScope(ZNetPeer peer,bool remote){if(!IsReady(peer))return Guid.Empty;var state=_instance._states.Get(peer);return remote?state.RemoteScope:state.Scope;}
        /// <summary>
        /// Calls Bind first so a new ZNet is adopted. A peer that already has state is skipped, and
        /// a failed Start (no capacity) disconnects the peer immediately. The binding is stored
        /// before the handler is registered so Current accepts replies; any failure during setup
        /// rejects the peer.
        /// </summary>
        internal static void Connected(ZNet net,ZNetPeer peer){Bind(net);var instance=_instance;if(instance==null||!net||peer==null||!ReferenceEquals(net,instance._net)||instance._states.Get(peer)!=null)return;Transport.CompatibilityHandshake state;if(!instance._states.Start(peer,BuildInfo.Version,Transport.CompatibilityPolicy.NetworkCompatibilityVersion,out state)){Plugin.Warn("CombatMeterCompatibilityRejected peer="+peer.m_uid+" reason=HandshakeCapacity");net.Disconnect(peer);return;}var rpc=peer.m_rpc;instance._bindings[peer]=(rpc,null);try{rpc.Register<ZPackage>(Rpc,(sender,pkg)=>{try{instance.Receive(peer,state,sender,pkg);}catch{if(instance.Current(peer,state,sender)){state.Reject("HandshakeUnavailable");instance.Reject(peer,state);}}});instance._bindings[peer]=(rpc,instance._owner.StartCoroutine(instance.Timeout(peer,state)));rpc.Invoke(Rpc,new ZPackage(state.Offer()));}catch{state.Reject("HandshakeUnavailable");instance.Reject(peer,state);}}
        /// <summary>
        /// Guards every callback: a handler, timer or reply left over from an earlier net,
        /// handshake or connection no longer matches and is ignored.
        /// </summary>
        bool Current(ZNetPeer peer,Transport.CompatibilityHandshake state,ZRpc rpc)=>ReferenceEquals(_net,ZNet.instance)&&ReferenceEquals(_states.Get(peer),state)&&_bindings.TryGetValue(peer,out var binding)&&ReferenceEquals(binding.Rpc,rpc)&&ReferenceEquals(peer.m_rpc,rpc);
        /// <summary>
        /// A null or oversized package is handed to the handshake as null instead of being read.
        /// The timer is cancelled and acceptance logged only on the transition into Ready.
        /// </summary>
        void Receive(ZNetPeer peer,Transport.CompatibilityHandshake state,ZRpc rpc,ZPackage package){if(!Current(peer,state,rpc))return;bool wasReady=state.Ready;var response=state.Receive(package!=null&&package.Size()<=Transport.CompatibilityPolicy.MaxBytes?package.GetArray():null);if(state.Rejection!=null){Reject(peer,state);return;}if(response!=null)rpc.Invoke(Rpc,new ZPackage(response));if(!wasReady&&state.Ready){CancelTimer(peer);Plugin.TransportLog("CombatMeterCompatibilityAccepted peer="+peer.m_uid+" localVersion="+state.LocalVersion+" remoteVersion="+state.RemoteVersion+" localCompat="+state.LocalCompatibility+" remoteCompat="+state.RemoteCompatibility);}}
        /// <summary>
        /// Uses real time, so game time scaling does not change the deadline; a handshake that
        /// finished or was replaced during the wait is left alone.
        /// </summary>
        IEnumerator Timeout(ZNetPeer peer,Transport.CompatibilityHandshake state){yield return new WaitForSecondsRealtime(Transport.CompatibilityPolicy.TimeoutSeconds);if(!Current(peer,state,peer.m_rpc)||state.Ready)yield break;state.Timeout();Reject(peer,state);}
        /// <summary>
        /// The server sends Error with a version status, while a client sets an external error and
        /// asks to disconnect; the finally block disconnects the peer even if that RPC throws.
        /// </summary>
        void Reject(ZNetPeer peer,Transport.CompatibilityHandshake state){if(!ReferenceEquals(_states.Get(peer),state)||!_rejections.Add(peer))return;CancelTimer(peer);Plugin.Warn("CombatMeterCompatibilityRejected peer="+peer.m_uid+" reason="+state.Rejection+" localVersion="+state.LocalVersion+" remoteVersion="+(state.RemoteVersion??"unknown")+" localCompat="+state.LocalCompatibility+" remoteCompat="+state.RemoteCompatibility+". Install the same CombatMeter build on host and clients.");try{if(_net.IsServer())peer.m_rpc.Invoke("Error",(int)ZNet.ConnectionStatus.ErrorVersion);else{ZNet.SetExternalError(ZNet.ConnectionStatus.ErrorVersion);peer.m_rpc.Invoke("Disconnect");}}finally{_net.Disconnect(peer);}} void CancelTimer(ZNetPeer peer){if(_bindings.TryGetValue(peer,out var binding)&&binding.Timer!=null){_owner.StopCoroutine(binding.Timer);_bindings[peer]=(binding.Rpc,null);}}
        /// <summary>
        /// Disconnected removes all four kinds of per-peer state, so a peer that reconnects starts
        /// a clean handshake. Clear stops every timer and nulls _net, which makes IsReady false and
        /// lets a later Bind proceed.
        /// </summary>
        internal static void Disconnected(ZNet net,ZNetPeer peer){var instance=_instance;if(instance==null||!ReferenceEquals(net,instance._net)||peer==null)return;instance.CancelTimer(peer);instance._rejections.Remove(peer);instance._states.Remove(peer);instance._bindings.Remove(peer);}internal static void Stop(ZNet net){if(_instance!=null&&ReferenceEquals(_instance._net,net))_instance.Clear();} void Clear(){foreach(var binding in _bindings.Values)if(binding.Timer!=null)_owner.StopCoroutine(binding.Timer);_bindings.Clear();_rejections.Clear();_states.Clear();_net=null;}
    }
}
