/*
 * Tests the alpha mask merging in Alpha and the three ControlGateway parsers for OSC, Art-Net and
 * face weights. Each test builds raw bytes by hand. It then checks either the exact JSON a parser
 * returns or that the parser returns null.
 */
using System.Text.Json.Nodes;

namespace MelviLia.Tests;

public class RulesTests
{
    [Fact]
    public async Task SelfTestPasses() => Assert.Equal(0, await SelfTest.Run());

    [Fact]
    public void AlphaIsOpaqueWithoutReceiveAlphaAndTransparentForAMaskOfAnotherSize()
    {
        // Two-by-two RGBA frame whose alpha bytes are 40, 80, 120 and 160.
        byte[] frame = [1, 2, 3, 40, 5, 6, 7, 80, 9, 10, 11, 120, 13, 14, 15, 160];
        Alpha.Split(frame, out var color, out var mask);
        var opaque = new Alpha(false);
        opaque.Push(true, mask, 2, 2, 0);
        // The output keeps pixels after a 16-byte prefix, so alpha sits at 16 + 3, 7, 11, 15.
        Assert.All(new[] { 19, 23, 27, 31 }, i => Assert.Equal(255, opaque.Push(false, color, 2, 2, 0)!.Data[i]));
        var resized = new Alpha(true);
        resized.Push(true, mask, 4, 1, 0);
        // A 4x1 mask does not fit the 2x2 color, so alpha becomes 0.
        Assert.Equal(0, resized.Push(false, color, 2, 2, 0)!.Data[23]);
        resized.Push(true, mask, 2, 2, 100_000);
        // Once a matching 2x2 mask is pushed, the original frame comes back byte for byte.
        Assert.Equal(frame, resized.Push(false, color, 2, 2, 0)!.Data[16..]);
    }

    [Fact]
    public void OscReadsIntsAndPaddedStringsAndRejectsUnknownTagsAndBadAddresses()
    {
        // The int argument is big-endian 00 00 01 00, which is 256.
        byte[] message = [.. "/cam\0\0\0\0,is\0"u8, 0, 0, 1, 0, .. "go\0\0"u8];
        Assert.Equal("""{"type":"osc","address":"/cam","arguments":[256,"go"]}""", ControlGateway.ParseOsc(message)!.ToJsonString());
        Assert.Null(ControlGateway.ParseOsc([.. "/cam\0\0\0\0,b\0\0"u8, 0, 0, 0, 1]));
        Assert.Null(ControlGateway.ParseOsc([.. "cam\0,f\0\0"u8, 0, 0, 0, 0]));
        // The trailing string has no terminator or padding.
        Assert.Null(ControlGateway.ParseOsc([.. "/cam\0\0\0\0,s\0\0go"u8]));
    }

    [Fact]
    public void ArtNetChecksOpcodeAndVersionAndReadsTheUniverse()
    {
        // The universe is little-endian 3 + 1 * 256 = 259, with one channel whose value is 7.
        var dmx = new byte[19]; "Art-Net\0"u8.CopyTo(dmx); dmx[9] = 0x50; dmx[11] = 14; dmx[14] = 3; dmx[15] = 1; dmx[17] = 1; dmx[18] = 7;
        Assert.Equal("""{"type":"dmx","universe":259,"values":[7]}""", ControlGateway.ParseArtNet(dmx)!.ToJsonString());
        var poll = (byte[])dmx.Clone(); poll[9] = 0x20;
        var old = (byte[])dmx.Clone(); old[11] = 13;
        Assert.Null(ControlGateway.ParseArtNet(poll));
        Assert.Null(ControlGateway.ParseArtNet(old));
    }

    [Fact]
    public void FaceNeedsAnObjectOfNumbersFromZeroToOne()
    {
        Assert.Equal("""{"type":"face","weights":{"blink":0,"smile":1}}""", ControlGateway.ParseFace("""{"weights":{"blink":0,"smile":1}}"""u8.ToArray())!.ToJsonString());
        foreach (var bad in new[] { """{"weights":{"smile":"1"}}""", """{"weights":[0.5]}""", """{"weights":{"smile":-0.1}}""", """{"weights":""", "[1]" })
            Assert.Null(ControlGateway.ParseFace(System.Text.Encoding.UTF8.GetBytes(bad)));
    }
}
