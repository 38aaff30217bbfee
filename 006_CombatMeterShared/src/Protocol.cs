/*
 * Defines the packets a combat meter's client and server exchange, plus a text framing for them.
 * WireCodec.Encode serializes a packet to JSON, Brotli-compresses it, Base64-encodes it and splits
 * it into prefixed frames. WireInbox.Receive checks incoming frames, reassembles them per channel
 * and message id, and hands the joined body to WireCodec.Decode. The one-letter kind in each frame
 * picks the packet type on both ends, so the letters in Encode and Decode must stay in step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;

namespace CombatMeter.Shared;
public enum DamageTarget { Other,Boss,BossSummon }
public enum DetailActorKind { Player,Creature }
public enum EncounterKind { Boss,Arena,Duel,PvP,OpenWorld }
public enum EncounterStatus { Active,Completed,Reset,Cancelled,Merged }
public enum BossTargetFilter { BossAndSummons,BossOnly }
public enum DamageSourceKind { Ability,Weapon,Debuff,Proc,Summon,Unknown,Other,Healing,Incoming,Creature,SpellTarget,ProjectileTarget }
public enum CreatureKind { Monster,Boss,BossSummon }
public enum MeterMetric { Damage,Dps }
public static class Protocol {
 public const int Version=4;
 public const int SourceLimit=128;
 public const double DetailInterval=.5;
 public const int HistoryLimit=20;
 public const double SnapshotInterval=.25;
}
public sealed class RegistrationPacket { public int ProtocolVersion{get;set;}=Protocol.Version; public string ClientVersion{get;set;}="0.2.1"; }
public sealed class HistoryRequestPacket { public int ProtocolVersion{get;set;}=Protocol.Version; public string ServerSessionId{get;set;}=""; }
public sealed class PolicyPacket { public int ProtocolVersion{get;set;}=Protocol.Version; public string ServerSessionId{get;set;}=""; public bool Accepted{get;set;} public string Reason{get;set;}=""; public EncounterKind[] EnabledModes{get;set;}=Array.Empty<EncounterKind>(); public double CombatTimeoutSeconds{get;set;}=10; }
public class EncounterPacket { public int ProtocolVersion{get;set;}=Protocol.Version; public string ServerSessionId{get;set;}=""; public EncounterSnapshot Encounter{get;set;}=new(); }
/// <summary>
/// Has no members of its own; the receiver tells it apart from an ordinary encounter packet only by
/// its frame kind letter F.
/// </summary>
public sealed class EncounterCompletedPacket : EncounterPacket {}
public sealed class SourceRequestPacket { public int ProtocolVersion{get;set;}=Protocol.Version; public string ServerSessionId{get;set;}=""; public string EncounterId{get;set;}=""; public DetailActorKind ActorKind{get;set;} public ulong PlayerId{get;set;} public string CreatureId{get;set;}=""; public long RequestId{get;set;} }
public sealed class SourceResponsePacket { public int ProtocolVersion{get;set;}=Protocol.Version; public string ServerSessionId{get;set;}=""; public string EncounterId{get;set;}=""; public DetailActorKind ActorKind{get;set;} public ulong PlayerId{get;set;} public string CreatureId{get;set;}=""; public long RequestId{get;set;} public long Revision{get;set;} public bool Available{get;set;} public string Reason{get;set;}=""; public string ActorName{get;set;}=""; public EncounterKind Kind{get;set;} public EncounterStatus Status{get;set;} public double DurationSeconds{get;set;} public double Damage{get;set;} public double BossDamage{get;set;} public double SummonDamage{get;set;} public string EncounterLabel{get;set;}=""; public SourceTotals[] Sources{get;set;}=Array.Empty<SourceTotals>(); }
public sealed class SourceTotals { public DamageSourceKind Kind{get;set;} public string Id{get;set;}=""; public string Name{get;set;}=""; public int PrefabHash{get;set;} public double Damage{get;set;} public double BossDamage{get;set;} public double SummonDamage{get;set;} }
public sealed class EncounterSnapshot { public string Id{get;set;}=""; public EncounterKind Kind{get;set;} public EncounterStatus Status{get;set;} public long Sequence{get;set;} public double StartedAt{get;set;} public double EndedAt{get;set;} public double DurationSeconds{get;set;} public string Label{get;set;}=""; public double UnknownDamage{get;set;} public double UnknownBossDamage{get;set;} public string MergedInto{get;set;}=""; public PlayerTotals[] Players{get;set;}=Array.Empty<PlayerTotals>(); public CreatureTotals[] Creatures{get;set;}=Array.Empty<CreatureTotals>(); }
public sealed class CreatureTotals { public string EntityId{get;set;}=""; public CreatureKind Kind{get;set;} public string Name{get;set;}=""; public double Damage{get;set;} }
public sealed class PlayerTotals {
 public ulong PlayerId{get;set;} public string Name{get;set;}=""; public int Team{get;set;} public double Damage{get;set;} public double BossDamage{get;set;} public double SummonDamage{get;set;}
 /// <summary>
 /// Only a Boss encounter with the BossOnly filter reports BossDamage; an Arena encounter with
 /// BossOnly still returns Damage.
 /// </summary>
 public double ForFilter(EncounterKind kind,BossTargetFilter filter)=>kind==EncounterKind.Boss&&filter==BossTargetFilter.BossOnly?BossDamage:Damage;
}
public static class WireCodec {
 /// <summary>
 /// The prefix ends with a pipe, so splitting a frame on '|' gives seven fields, with the channel
 /// in the second.
 /// </summary>
 public const string Prefix="~CM4|";
 public const int ChunkSize=360;
 public const int MaxChunks=256;
 public const int MaxJsonBytes=524288;
 /// <summary>
 /// As an iterator this runs nothing, including the size checks, until the result is first
 /// enumerated, so the exceptions surface then.
 /// </summary>
 public static IEnumerable<string> Encode<T>(string channel,long id,T packet) {
  // EncounterCompletedPacket must be tested before EncounterPacket because it derives from it and
  // would otherwise be sent as E.
  char kind=packet is RegistrationPacket?'R':packet is HistoryRequestPacket?'H':packet is SourceRequestPacket?'Q':packet is PolicyPacket?'P':packet is EncounterCompletedPacket?'F':packet is EncounterPacket?'E':packet is SourceResponsePacket?'S':throw new ArgumentException("Unsupported packet");
  byte[] json=JsonSerializer.SerializeToUtf8Bytes(packet);
  if(json.Length>MaxJsonBytes) throw new InvalidDataException("Packet exceeds JSON limit");
  using MemoryStream output=new();
  // The encoder leaves the stream open and is disposed before ToArray, which flushes the last
  // compressed block into output.
  using(BrotliStream encoder=new(output,CompressionLevel.Fastest,true)) encoder.Write(json);
  string body=Convert.ToBase64String(output.ToArray());
  // Ceiling division: a 721-character body gives (721+359)/360 = 3 chunks, the last holding one
  // character.
  int count=(body.Length+ChunkSize-1)/ChunkSize;
  if(count>MaxChunks) throw new InvalidDataException("Packet exceeds frame limit");
  // Base64 contains no '|', so the body cannot break the receiver's field split.
  for(int i=0;i<count;i++) yield return $"{Prefix}{channel}|{id}|{kind}|{i}|{count}|{body.Substring(i*ChunkSize,Math.Min(ChunkSize,body.Length-i*ChunkSize))}";
 }
 public static object Decode(char kind,string encoded,int maxJsonBytes=MaxJsonBytes) {
  using MemoryStream input=new(Convert.FromBase64String(encoded));
  using BrotliStream decoder=new(input,CompressionMode.Decompress);
  using MemoryStream output=new();
  byte[] buffer=new byte[4096]; int n;
  // The limit is checked before each write, so a small body that expands past maxJsonBytes is
  // rejected without buffering more than that.
  while((n=decoder.Read(buffer,0,buffer.Length))!=0) { if(output.Length+n>maxJsonBytes) throw new InvalidDataException("Expanded packet exceeds limit"); output.Write(buffer,0,n); }
  byte[] json=output.ToArray();
  return kind switch {
   'R'=>JsonSerializer.Deserialize<RegistrationPacket>(json)!,'H'=>JsonSerializer.Deserialize<HistoryRequestPacket>(json)!,'Q'=>JsonSerializer.Deserialize<SourceRequestPacket>(json)!,'P'=>JsonSerializer.Deserialize<PolicyPacket>(json)!,
   'E'=>JsonSerializer.Deserialize<EncounterPacket>(json)!,'F'=>JsonSerializer.Deserialize<EncounterCompletedPacket>(json)!,'S'=>JsonSerializer.Deserialize<SourceResponsePacket>(json)!,_=>throw new InvalidDataException("Unknown packet kind")};
 }
}
/// <summary>
/// Keeps reassembly state across calls; Clear drops all partial and remembered transfers.
/// </summary>
public sealed class WireInbox {
 private readonly Dictionary<(string Id,long Message),Transfer> _pending=new();
 private readonly HashSet<(string Id,long Message)> _completed=new();
 /// <summary>
 /// Completion order, used to trim _completed to the 128 most recent keys, oldest first.
 /// </summary>
 private readonly Queue<(string Id,long Message)> _order=new();
 public void Clear(){_pending.Clear();_completed.Clear();_order.Clear();}
 public object? Receive(string frame,string? expectedChannel,bool serverbound,double now,out string channel) {
  // On every call, before the frame is checked, this drops pending transfers whose first frame
  // came more than 5 units of now ago; ToArray avoids changing the dictionary while enumerating
  // it.
  channel=""; foreach(var stale in _pending.Where(x=>now-x.Value.Started>5).Select(x=>x.Key).ToArray()) _pending.Remove(stale);
  if(frame.Length>500||!frame.StartsWith(WireCodec.Prefix,StringComparison.Ordinal)) return null;
  // Any bad field discards the frame silently, including a channel that is not 32 hex digits or
  // that differs from a given expectedChannel.
  string[] part=frame.Split('|'); if(part.Length!=7||part[1].Length!=32||!Guid.TryParseExact(part[1],"N",out _)||(expectedChannel is not null&&part[1]!=expectedChannel)||!long.TryParse(part[2],out long id)||id<=0||part[3].Length!=1||!int.TryParse(part[4],out int index)||!int.TryParse(part[5],out int count)||count<1||count>WireCodec.MaxChunks||index<0||index>=count||part[6].Length>WireCodec.ChunkSize) return null;
  // Server-bound frames may only be R, H or Q and must fit in one chunk; client-bound ones only P,
  // E, F or S.
  char kind=part[3][0]; if(!(serverbound?"RHQ":"PEFS").Contains(kind)||(serverbound&&count!=1)) return null;
  // A message already reassembled is ignored, so replayed frames cannot yield a second packet.
  channel=part[1]; var key=(channel,id); if(_completed.Contains(key)) return null;
  // At most four transfers are assembled at once; the first frame of a fifth is dropped rather
  // than evicting one.
  if(!_pending.TryGetValue(key,out var transfer)) { if(_pending.Count>=4) return null; _pending[key]=transfer=new(kind,new string?[count],now); }
  if(transfer.Kind!=kind||transfer.Chunks.Length!=count) { _pending.Remove(key); return null; }
  // A repeated chunk with identical text is accepted, but different text for a filled slot
  // abandons the whole transfer.
  string? old=transfer.Chunks[index]; if(old!=null&&old!=part[6]) { _pending.Remove(key); return null; } transfer.Chunks[index]=part[6];
  if(transfer.Chunks.Any(x=>x==null)) return null;
  _pending.Remove(key); _completed.Add(key); _order.Enqueue(key); while(_order.Count>128) _completed.Remove(_order.Dequeue());
  // Only decoding and parse failures become null (Brotli reports corrupt data as an
  // InvalidOperationException); any other exception still reaches the caller.
  try { return WireCodec.Decode(kind,string.Concat(transfer.Chunks),serverbound?4096:WireCodec.MaxJsonBytes); } catch(Exception error) when(error is InvalidDataException or FormatException or JsonException or IOException or InvalidOperationException) { return null; }
 }
 /// <summary>
 /// Chunks has one slot per expected chunk, null until it arrives; Started is the now of the first
 /// frame and drives the pruning in Receive.
 /// </summary>
 private sealed record Transfer(char Kind,string?[] Chunks,double Started);
}
