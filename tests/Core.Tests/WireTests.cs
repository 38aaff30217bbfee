/*
 * Exercises WireCodec and WireInbox. Encode splits a packet into text frames tagged with a
 * 32-character channel id. The inbox reassembles them in any order and returns the packet only
 * when the last missing frame arrives. It returns null for frames on a foreign channel, with
 * altered or extra header fields, with bad payload text, or that are too large, and for frames it
 * has already used.
 */
using CombatMeter.Shared;

public class WireTests
{
    const string Channel = "0123456789abcdef0123456789abcdef";

    [Fact]
    public void LargePacketRoundTripsAcrossFrames()
    {
        // 200 players with GUID names make the packet large enough that encoding yields more than
        // one frame.
        var players = Enumerable.Range(1, 200).Select(i => new PlayerTotals { PlayerId = (ulong)i, Name = Guid.NewGuid().ToString(), Damage = i * 1.5 }).ToArray();
        var frames = WireCodec.Encode(Channel, 7, new EncounterCompletedPacket { ServerSessionId = "s", Encounter = new() { Id = "e", Players = players } }).ToArray();
        Assert.True(frames.Length > 1);
        var inbox = new WireInbox(); object? result = null;
        // The frames are fed in reverse order, and the test expects them to be reassembled anyway.
        // The last player's damage is 200 × 1.5 = 300.
        foreach (var frame in frames.Reverse()) result = inbox.Receive(frame, Channel, false, 0, out _);
        var packet = Assert.IsType<EncounterCompletedPacket>(result);
        Assert.Equal(300, packet.Encounter.Players[^1].Damage);
        // Replaying a frame of a packet that has already been reassembled yields nothing.
        Assert.Null(inbox.Receive(frames[0], Channel, false, 0, out _));
    }

    [Fact]
    public void MalformedForeignAndOversizeFramesAreRefused()
    {
        var inbox = new WireInbox();
        var frame = WireCodec.Encode(Channel, 1, new RegistrationPacket()).Single();
        // The frame is refused when the expected channel differs. Passing null accepts any channel
        // and reports the frame's channel through the out parameter.
        Assert.Null(inbox.Receive(frame, "fedcba9876543210fedcba9876543210", true, 0, out _));
        // Each copy changes one header field or appends a field. The test expects every copy to be
        // refused, and the untouched frame to be accepted afterwards.
        Assert.Null(inbox.Receive(frame.Replace("|1|R|", "|0|R|"), null, true, 0, out _));
        Assert.Null(inbox.Receive(frame + "|x", null, true, 0, out _));
        Assert.Null(inbox.Receive(WireCodec.Encode(Channel, 2, new PolicyPacket()).Single(), null, true, 0, out _));
        Assert.Null(inbox.Receive(frame.Replace("|R|0|1|", "|R|0|2|"), null, true, 0, out _));
        Assert.IsType<RegistrationPacket>(inbox.Receive(frame, null, true, 0, out var channel));
        Assert.Equal(Channel, channel);
        // The same frame given again with 1 in place of 0 as the fourth argument is refused.
        Assert.Null(inbox.Receive(frame, null, true, 1, out _));
        // With a header field changed and the tail of the payload replaced by other characters,
        // both frames are refused.
        Assert.Null(inbox.Receive(frame.Replace("|1|R|", "|5|R|")[..^4] + "!!!!", null, true, 0, out _));
        Assert.Null(inbox.Receive(frame.Replace("|1|R|", "|6|R|")[..^8] + "////////", null, true, 0, out _));
        // A 5000-character encounter id still encodes as a single frame, but the inbox refuses it.
        var big = WireCodec.Encode(Channel, 3, new SourceRequestPacket { EncounterId = new string('z', 5000) }).Single();
        Assert.Null(inbox.Receive(big, null, true, 0, out _));
    }
}
