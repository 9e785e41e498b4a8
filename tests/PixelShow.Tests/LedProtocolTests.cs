/*
 * Checks LedProtocol's packet builders and parsers against fixed byte arrays, and checks that the
 * hex text conversions round-trip.
 */
namespace PixelShow.Tests;

public class LedProtocolTests
{
    [Fact]
    public void SlotPacketsCarryLengthCountAndSlots()
    {
        // Bytes 0–1 are the total length, low byte first (9 here), and bytes 2–3 are the command;
        // the slot count follows as two bytes (3, 0), then one byte per slot.
        Assert.Equal(new byte[] { 0x09, 0x00, 0x08, 0x80, 3, 0, 1, 2, 3 }, LedProtocol.PlaySlots([1, 2, 3]));
        Assert.Equal(new byte[] { 0x08, 0x00, 0x02, 0x01, 2, 0, 4, 1 }, LedProtocol.DeleteSlots([4, 1]));
    }

    [Fact]
    public void DeviceInfoReadsKnownAndUnknownTypes()
    {
        // An 11-byte answer with type 129 at byte 4 parses as a known 32 by 32 display.
        Assert.True(LedProtocol.TryParseDeviceInfo([0x0B, 0, 0x01, 0x80, 129, 0, 0, 0, 0, 0, 1], out var known));
        Assert.Equal((32, 32, true, true), (known!.Width, known.Height, known.KnownType, known.PasswordSet));
        // An unrecognised type still parses, but gives zero size and KnownType false.
        Assert.True(LedProtocol.TryParseDeviceInfo([0x05, 0, 0x01, 0x80, 7], out var unknown));
        Assert.Equal((0, 0, false, false), (unknown!.Width, unknown.Height, unknown.KnownType, unknown.PasswordSet));
        // Only the command bytes differ from the accepted packets (05 80 instead of 01 80), and
        // that alone makes the parse fail.
        Assert.False(LedProtocol.TryParseDeviceInfo([0x05, 0, 0x05, 0x80, 129], out _));
    }

    [Fact]
    public void HexParsingSkipsSeparatorsAndRefusesOddDigits()
    {
        // "0x" and "0X" prefixes, spaces, commas and hyphens are all skipped; ToHex writes the
        // bytes back as upper-case pairs.
        Assert.True(LedProtocol.TryParseHex("0x05 0x00, 04-80 0X1E", out var data));
        Assert.Equal("05 00 04 80 1E", LedProtocol.ToHex(data));
        // "05 0" has three digits, so the parse fails and gives back an empty array rather than a
        // partial one.
        Assert.False(LedProtocol.TryParseHex("05 0", out var odd));
        Assert.Empty(odd);
    }
}
