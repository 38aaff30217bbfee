/*
 * Runs a two-message version handshake per peer. Each side sends a kind-0 offer carrying its
 * random Scope, the receiver answers once with a kind-1 reply echoing that Scope, and a matching
 * reply makes the side Ready. Packets are small binary records whose version is printable ASCII.
 * Any version mismatch, decode failure or timeout sets a Rejection, and Rejection never changes
 * once set. CompatibilityRegistry keeps one handshake per peer object, up to MaxConnections.
 */
using System;
using System.IO;
using System.Text;
namespace DiagnosticDamageProbe.Transport{internal static class CompatibilityPolicy{internal const int NetworkCompatibilityVersion=2,Schema=1,MaxBytes=96,MaxConnections=256;internal const float TimeoutSeconds=10f;
/// <summary>
/// Returns null when compatible. Checks run in order: missing remote, then ordinal version text,
/// then compatibility number.
/// </summary>
internal static string Decide(string local,int localCompat,string remote,int remoteCompat){if(remote==null)return"CombatMeterMissing";if(!string.Equals(local,remote,StringComparison.Ordinal))return"PluginVersionMismatch";if(localCompat!=remoteCompat)return"CompatibilityVersionMismatch";return null;}}
/// <summary>
/// Validate allows Kind 0 (offer, Echo empty) and Kind 1 (reply, Echo set to the offerer's Scope).
/// </summary>
internal sealed class CompatibilityPacket{internal byte Kind{get;}internal Guid Scope{get;}internal Guid Echo{get;}internal string Version{get;}internal int Compatibility{get;}
internal CompatibilityPacket(byte kind,Guid scope,Guid echo,string version,int compatibility){Kind=kind;Scope=scope;Echo=echo;Version=version;Compatibility=compatibility;}}
/// <summary>
/// Layout is schema int32, kind byte, two 16-byte GUIDs, compatibility int32, a length byte and the
/// version bytes: 42 bytes plus at most 32, so at most 74 fits under MaxBytes. Validate runs first,
/// so the length fits a byte.
/// </summary>
internal static class CompatibilityCodec{internal static byte[] Encode(CompatibilityPacket p){Validate(p);using(var m=new MemoryStream()){using(var w=new BinaryWriter(m)){var v=Encoding.ASCII.GetBytes(p.Version);w.Write(CompatibilityPolicy.Schema);w.Write(p.Kind);w.Write(p.Scope.ToByteArray());w.Write(p.Echo.ToByteArray());w.Write(p.Compatibility);w.Write((byte)v.Length);w.Write(v);return m.ToArray();}}}
/// <summary>
/// The length byte must equal exactly the bytes left, so trailing data is rejected. Truncated input
/// surfaces as EndOfStreamException, or as ArgumentException when fewer than 16 GUID bytes remain.
/// Receive catches both.
/// </summary>
internal static CompatibilityPacket Decode(byte[] bytes){if(bytes==null||bytes.Length>CompatibilityPolicy.MaxBytes)throw new InvalidDataException("OversizedHandshake");using(var m=new MemoryStream(bytes,false))using(var r=new BinaryReader(m)){if(r.ReadInt32()!=CompatibilityPolicy.Schema)throw new InvalidDataException("UnsupportedHandshakeSchema");var k=r.ReadByte();var s=new Guid(r.ReadBytes(16));var e=new Guid(r.ReadBytes(16));var c=r.ReadInt32();var n=r.ReadByte();if(n>32||n!=m.Length-m.Position)throw new InvalidDataException("MalformedHandshake");var v=r.ReadBytes(n);foreach(var x in v)if(x<33||x>126)throw new InvalidDataException("MalformedHandshake");var p=new CompatibilityPacket(k,s,e,Encoding.ASCII.GetString(v),c);Validate(p);return p;}}
/// <summary>
/// The range 33..126 excludes spaces and control characters.
/// </summary>
private static void Validate(CompatibilityPacket p){if(p.Kind>1||p.Scope==Guid.Empty||(p.Kind==0&&p.Echo!=Guid.Empty)||(p.Kind==1&&p.Echo==Guid.Empty)||p.Compatibility<1||p.Version==null||p.Version.Length<1||p.Version.Length>32)throw new InvalidDataException("MalformedHandshake");foreach(var ch in p.Version)if(ch<33||ch>126)throw new InvalidDataException("MalformedHandshake");}}
/// <summary>
/// _replied limits a handshake to a single reply, even if offers repeat.
/// </summary>
internal sealed class CompatibilityHandshake{internal Guid Scope{get;}=Guid.NewGuid();internal Guid RemoteScope{get;private set;}internal string LocalVersion{get;}internal int LocalCompatibility{get;}internal string RemoteVersion{get;private set;}internal int RemoteCompatibility{get;private set;}internal bool Ready{get;private set;}internal string Rejection{get;private set;}private bool _replied;
internal CompatibilityHandshake(string version,int compatibility){LocalVersion=version;LocalCompatibility=compatibility;}
internal byte[] Offer(){return CompatibilityCodec.Encode(new CompatibilityPacket(0,Scope,Guid.Empty,LocalVersion,LocalCompatibility));}
/// <summary>
/// A reply is ignored unless it echoes this Scope, and packets are ignored once RemoteScope is set
/// and they come from another scope. The remote version is stored before the mismatch check so a
/// rejection can report it. Only an accepted first offer returns bytes to send.
/// </summary>
internal byte[] Receive(byte[] bytes){if(Rejection!=null)return null;CompatibilityPacket p;try{p=CompatibilityCodec.Decode(bytes);}catch(Exception e)when(e is InvalidDataException||e is EndOfStreamException||e is ArgumentException){Reject(e is InvalidDataException?e.Message:"MalformedHandshake");return null;}if(p.Kind==1&&p.Echo!=Scope)return null;if(RemoteScope!=Guid.Empty&&p.Scope!=RemoteScope)return null;var mismatch=CompatibilityPolicy.Decide(LocalVersion,LocalCompatibility,p.Version,p.Compatibility);RemoteVersion=p.Version;RemoteCompatibility=p.Compatibility;if(mismatch!=null){Reject(mismatch);return null;}RemoteScope=p.Scope;if(p.Kind==1){Ready=true;return null;}if(_replied)return null;_replied=true;return CompatibilityCodec.Encode(new CompatibilityPacket(1,Scope,p.Scope,LocalVersion,LocalCompatibility));}
/// <summary>
/// The first reason wins. Later calls change nothing.
/// </summary>
internal void Reject(string reason){if(Rejection!=null)return;Ready=false;Rejection=reason;}
/// <summary>
/// Only a handshake that is still pending times out.
/// </summary>
internal void Timeout(){if(!Ready&&Rejection==null)Reject("HandshakeTimeout");}}
internal sealed class CompatibilityRegistry<T>where T:class{private readonly System.Collections.Generic.Dictionary<T,CompatibilityHandshake>_peers=new System.Collections.Generic.Dictionary<T,CompatibilityHandshake>();
internal int Count=>_peers.Count;
internal CompatibilityHandshake Get(T peer){CompatibilityHandshake s;return peer!=null&&_peers.TryGetValue(peer,out s)?s:null;}
/// <summary>
/// Returns false for a null peer, an existing entry (state then holds it), or a full registry.
/// </summary>
internal bool Start(T peer,string version,int compatibility,out CompatibilityHandshake state){state=Get(peer);if(peer==null||state!=null||Count>=CompatibilityPolicy.MaxConnections)return false;state=new CompatibilityHandshake(version,compatibility);_peers.Add(peer,state);return true;}
internal void Remove(T peer){_peers.Remove(peer);}internal void Clear(){_peers.Clear();}}
}
