/*
 * Identifies an event by source peer, session epoch and a per-session sequence. EventSequence
 * issues sequences 1, 2, 3..., so ids within a session are unique and ordered, and each one passes
 * IsValid.
 */
using System;
using System.Globalization;
namespace DiagnosticDamageProbe.Transport{
internal readonly struct EventId:IEquatable<EventId>{internal readonly long SourcePeerId;internal readonly Guid SourceEpoch;internal readonly long Sequence;
internal EventId(long sourcePeerId,Guid sourceEpoch,long sequence){SourcePeerId=sourcePeerId;SourceEpoch=sourceEpoch;Sequence=sequence;}
internal bool IsValid=>SourcePeerId!=0&&SourceEpoch!=Guid.Empty&&Sequence>0;
public bool Equals(EventId other){return SourcePeerId==other.SourcePeerId&&SourceEpoch==other.SourceEpoch&&Sequence==other.Sequence;}
public override bool Equals(object? other){return other is EventId id&&Equals(id);}
/// <summary>
/// The three component hashes are combined with XOR.
/// </summary>
public override int GetHashCode(){return SourcePeerId.GetHashCode()^SourceEpoch.GetHashCode()^Sequence.GetHashCode();}
public override string ToString(){return SourcePeerId.ToString(CultureInfo.InvariantCulture)+"/"+SourceEpoch.ToString("N")+"/"+Sequence.ToString(CultureInfo.InvariantCulture);}}
internal sealed class EventSequence{internal readonly long Peer;internal readonly Guid Epoch;private long _sequence;
internal EventSequence(long peer,Guid epoch){if(peer==0||epoch==Guid.Empty)throw new ArgumentException("Invalid source session");Peer=peer;Epoch=epoch;}
/// <summary>
/// checked makes a sequence overflow throw OverflowException rather than wrap to a negative number
/// that would fail IsValid.
/// </summary>
internal EventId Next(){return new EventId(Peer,Epoch,checked(++_sequence));}}
}
