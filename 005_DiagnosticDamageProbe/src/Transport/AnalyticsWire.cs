/*
 * Serializes analytics events into a versioned binary frame and checks them strictly when
 * decoding. Encode writes a common header (schema byte, host epoch, connection, event id,
 * timestamp, kind), then a body for that kind. Decode reads the fields in the same order and
 * throws InvalidDataException on anything out of range, inconsistent, oversized or followed by
 * trailing bytes. Both directions cap the frame at MaxBytes. Acknowledgements use a separate small
 * frame: the schema, host epoch and connection, followed by CommitCodec's ack bytes.
 */
using System;
using System.IO;
using System.Text;
using DiagnosticDamageProbe.Analytics;
namespace DiagnosticDamageProbe.Transport{internal sealed class AnalyticsWireEvent{internal Guid HostEpoch,Connection;internal EventId Id;internal long TimestampUtcTicks;internal AnalyticsWireKind Kind;internal DamageCommit Damage;internal long Player,Encounter;internal DefenseObservation Defense;internal Guid Invocation;internal ActorId PlayerActor;}
/// <summary>
/// The strict UTF-8 encoding writes no BOM and throws on invalid bytes, so a malformed prefab
/// string fails decoding instead of being silently replaced.
/// </summary>
internal static class AnalyticsEvidenceCodec{internal const byte Schema=1;internal const int MaxBytes=2048;internal const double MaxValue=10000000;static readonly Encoding Utf8=new UTF8Encoding(false,true);
/// <summary>
/// The field order here is the wire contract. Decode reads exactly this sequence, so any change
/// must be made in both places. The writer leaves the stream open so that ToArray can run after
/// Flush.
/// </summary>
internal static byte[] Encode(AnalyticsWireEvent e){using(var s=new MemoryStream()){using(var w=new BinaryWriter(s,Utf8,true)){w.Write(Schema);w.Write(e.HostEpoch.ToByteArray());w.Write(e.Connection.ToByteArray());w.Write(e.Id.SourcePeerId);w.Write(e.Id.SourceEpoch.ToByteArray());w.Write(e.Id.Sequence);w.Write(e.TimestampUtcTicks);w.Write((byte)e.Kind);
// The commit body carries a length prefix so Decode can hand exactly those bytes to CommitCodec.
// Decode reads exactly eight component doubles, so Values() must yield eight values in the order
// DamageComponents' constructor takes. Any kind other than Damage, Defense or PlayerDeath writes
// only the invocation Guid.
if(e.Kind==AnalyticsWireKind.Damage){var body=CommitCodec.Encode(e.Damage);w.Write(body.Length);w.Write(body);var proof=e.Damage.Analytics;w.Write(proof!=null);if(proof!=null){w.Write(proof.Invocation.ToByteArray());Actor(w,proof.Victim);Actor(w,proof.Attacker);foreach(double v in proof.Components.Values())w.Write(v);w.Write(proof.PostTotal);w.Write(proof.HpAfter);w.Write(proof.DeathConfirmed);} }else if(e.Kind==AnalyticsWireKind.Defense){w.Write(e.Player);w.Write(e.Encounter);w.Write(e.Defense.Event.ToByteArray());w.Write((byte)e.Defense.Kind);w.Write(e.Defense.EffectOrAttack.ToByteArray());Id(w,e.Defense.Attacker);Id(w,e.Defense.Victim);w.Write(e.Defense.Applied);w.Write(e.Defense.Parry);w.Write(e.Defense.Rejected);w.Write(e.Defense.Removed);w.Write(e.Defense.Incoming);w.Write(e.Defense.Outgoing);w.Write(e.Defense.Consumed);w.Write(e.Defense.Capacity);Actor(w,e.Defense.ActivityAttacker);} else if(e.Kind==AnalyticsWireKind.PlayerDeath){w.Write(e.Player);w.Write(e.Encounter);Id(w,e.PlayerActor);}else w.Write(e.Invocation.ToByteArray());
// The size is checked after encoding, so an event too large for Decode throws here instead of
// producing a frame the receiver would reject.
w.Flush();var bytes=s.ToArray();if(bytes.Length>MaxBytes)throw new InvalidDataException("AnalyticsPayloadSize");return bytes;}}}
/// <summary>
/// The size is rejected before any parsing. A truncated header makes BinaryReader throw
/// EndOfStreamException.
/// </summary>
internal static AnalyticsWireEvent Decode(byte[] bytes){if(bytes==null||bytes.Length>MaxBytes)throw new InvalidDataException("AnalyticsPayloadSize");using(var s=new MemoryStream(bytes,false))using(var r=new BinaryReader(s,Utf8)){if(r.ReadByte()!=Schema)throw new InvalidDataException("AnalyticsSchema");var e=new AnalyticsWireEvent{HostEpoch=Guid(r),Connection=Guid(r),Id=new EventId(r.ReadInt64(),Guid(r),r.ReadInt64()),TimestampUtcTicks=r.ReadInt64(),Kind=(AnalyticsWireKind)r.ReadByte()};
 // Only kinds 0 to 3 are accepted. The timestamp must be positive and representable as a DateTime.
 if(e.HostEpoch==System.Guid.Empty||e.Connection==System.Guid.Empty||!e.Id.IsValid||e.TimestampUtcTicks<=0||e.TimestampUtcTicks>DateTime.MaxValue.Ticks||(byte)e.Kind>3)throw new InvalidDataException("AnalyticsScope");
// The commit must be 1 to 1024 bytes, carry a positive finite HP loss no greater than MaxValue,
// and share the header's event id. Proof actors must match the commit facts; the attacker may be
// null. A confirmed death needs HP 0. For example, components summing to 100 against a post total
// of 99 are rejected unless Tolerance(99) is at least 1.
if(e.Kind==AnalyticsWireKind.Damage){int size=r.ReadInt32();if(size<1||size>1024)throw new InvalidDataException("CommitSize");var commit=CommitCodec.Decode(Exact(r,size));if(!DamageTypeAccounting.Finite(commit.EffectiveHpLoss)||commit.EffectiveHpLoss<=0||commit.EffectiveHpLoss>MaxValue)throw new InvalidDataException("AnalyticsHpLoss");if(!commit.Id.Equals(e.Id))throw new InvalidDataException("CommitIdentity");AnalyticsDamageEvidence proof=null;if(Bool(r)){Guid invocation=Guid(r);ActorEvidence victim=Actor(r),attacker=Actor(r);double[] c=new double[8];for(int i=0;i<8;i++)c[i]=Number(r);double post=Number(r),hp=Number(r);bool dead=Bool(r);if(invocation==System.Guid.Empty||victim==null||!victim.Id.Equals(new ActorId(commit.Facts.VictimCreator,commit.Facts.VictimObject))||victim.Player!=commit.Facts.VictimIsPlayer||(attacker!=null&&!attacker.Id.Equals(new ActorId(commit.Facts.AttackerCreator,commit.Facts.AttackerObject)))||(dead&&hp!=0))throw new InvalidDataException("AnalyticsActorLink");double components=0;foreach(double v in c)components+=v;if(components>post+DamageTypeAccounting.Tolerance(post))throw new InvalidDataException("AnalyticsComponents");
// The commit is rebuilt so it carries the decoded proof. Defense rules differ by kind: Block needs
// applied with removed > 0; Dodge needs rejected and an effect; BarrierHit needs incoming >
// outgoing; BarrierDone needs consumed > capacity. The final position check rejects any trailing
// bytes.
proof=new AnalyticsDamageEvidence(invocation,victim,attacker,new DamageComponents(c[0],c[1],c[2],c[3],c[4],c[5],c[6],c[7]),post,hp);if(dead)proof.ConfirmDeath();}e.Damage=new DamageCommit(commit.Id,commit.Facts,commit.EffectiveHpLoss,commit.TimestampUtcTicks,proof);}else if(e.Kind==AnalyticsWireKind.Defense){e.Player=r.ReadInt64();e.Encounter=r.ReadInt64();Guid observation=Guid(r);DefenseKind kind=(DefenseKind)r.ReadByte();Guid effect=Guid(r);ActorId attacker=Id(r),victim=Id(r);bool applied=Bool(r),parry=Bool(r),rejected=Bool(r);double removed=Number(r),incoming=Number(r),outgoing=Number(r),consumed=Number(r),capacity=Number(r);ActorEvidence activity=Actor(r);if(e.Player==0||e.Encounter<=0||observation==System.Guid.Empty||(int)kind>3||!attacker.IsValid||!victim.IsValid||activity==null||!activity.Id.Equals(attacker)||!activity.Eligible(null)||(kind==DefenseKind.Block&&(!applied||removed<=0))||(kind==DefenseKind.Dodge&&(!rejected||effect==System.Guid.Empty))||(kind==DefenseKind.BarrierHit&&(effect==System.Guid.Empty||incoming<=outgoing))||(kind==DefenseKind.BarrierDone&&(effect==System.Guid.Empty||consumed<=capacity)))throw new InvalidDataException("AnalyticsDefense");e.Defense=new DefenseObservation(observation,kind,effect,attacker,victim,applied,parry,rejected,removed,incoming,outgoing,consumed,capacity,activity,null);} else if(e.Kind==AnalyticsWireKind.PlayerDeath){e.Player=r.ReadInt64();e.Encounter=r.ReadInt64();e.PlayerActor=Id(r);if(e.Player==0||e.Encounter<=0||!e.PlayerActor.IsValid)throw new InvalidDataException("PlayerDeathProof");}else{e.Invocation=Guid(r);if(e.Invocation==System.Guid.Empty)throw new InvalidDataException("AnalyticsDeath");}if(s.Position!=s.Length)throw new InvalidDataException("AnalyticsTrailingBytes");return e;}}
internal static byte[] EncodeAck(AnalyticsWireEvent e,Acceptance result){using(var s=new MemoryStream())using(var w=new BinaryWriter(s)){w.Write(Schema);w.Write(e.HostEpoch.ToByteArray());w.Write(e.Connection.ToByteArray());w.Write(CommitCodec.EncodeAck(e.Id,result));return s.ToArray();}}
/// <summary>
/// Whatever follows the two Guids is passed whole to CommitCodec.DecodeAck, which parses the event
/// id and acceptance.
/// </summary>
internal static (Guid,Guid,EventId,Acceptance) DecodeAck(byte[] bytes){if(bytes==null||bytes.Length>128)throw new InvalidDataException("AnalyticsAckSize");using(var s=new MemoryStream(bytes,false))using(var r=new BinaryReader(s)){if(r.ReadByte()!=Schema)throw new InvalidDataException("AnalyticsAckSchema");Guid hostEpoch=Guid(r);Guid connection=Guid(r);var ack=CommitCodec.DecodeAck(r.ReadBytes((int)(s.Length-s.Position)));return (hostEpoch,connection,ack.Item1,ack.Item2);}}
/// <summary>
/// Every decoded double passes through here, so each one is finite and lies within 0 to 10,000,000.
/// </summary>
static double Number(BinaryReader r){double value=r.ReadDouble();if(!DamageTypeAccounting.Finite(value)||value<0||value>MaxValue)throw new InvalidDataException("AnalyticsNumber");return value;}
/// <summary>
/// Only 0 and 1 are accepted, so each flag has exactly one valid encoding.
/// </summary>
static bool Bool(BinaryReader r){byte v=r.ReadByte();if(v>1)throw new InvalidDataException("AnalyticsBoolean");return v==1;}
/// <summary>
/// ReadBytes returns fewer bytes at the end of the stream instead of throwing, so a short read is
/// turned into an exception here.
/// </summary>
static byte[] Exact(BinaryReader r,int size){var bytes=r.ReadBytes(size);if(bytes.Length!=size)throw new EndOfStreamException();return bytes;}
static Guid Guid(BinaryReader r)=>new Guid(Exact(r,16));
static void Id(BinaryWriter w,ActorId id){w.Write(id.Creator);w.Write(id.Object);}
static ActorId Id(BinaryReader r)=>new ActorId(r.ReadInt64(),r.ReadUInt32());
/// <summary>
/// A leading flag marks a null actor. The prefab length is a ushort capped at 384 bytes, and the
/// five flags follow in a fixed order.
/// </summary>
static void Actor(BinaryWriter w,ActorEvidence a){w.Write(a!=null);if(a==null)return;Id(w,a.Id);var b=Utf8.GetBytes(a.Prefab??"");if(b.Length>384)throw new InvalidDataException("AnalyticsPrefab");w.Write((ushort)b.Length);w.Write(b);w.Write(a.Player);w.Write(a.Tamed);w.Write(a.HostileToPlayers);w.Write(a.PlayerSummon);w.Write(a.Utility);}
/// <summary>
/// The prefab must be 1 to 384 bytes and decode to at most 96 characters. The flags are read in the
/// order the writer emits them.
/// </summary>
static ActorEvidence Actor(BinaryReader r){if(!Bool(r))return null;var id=Id(r);int length=r.ReadUInt16();if(length<1||length>384)throw new InvalidDataException("AnalyticsPrefab");string prefab=Utf8.GetString(Exact(r,length));if(prefab.Length>96||!id.IsValid)throw new InvalidDataException("AnalyticsPrefab");return new ActorEvidence(id,prefab,Bool(r),Bool(r),Bool(r),Bool(r),Bool(r));}}
}
