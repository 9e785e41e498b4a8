using System;
using System.Collections.Generic;
using System.Linq;

namespace PixelShow;

/// <summary>
/// Packet builders and parsers for the LED pixel display. Every packet is
/// wrapped as <c>len(2 LE) | cmd | payload…</c>.
/// </summary>
static class LedProtocol
{
    /// <summary>The device keeps 4 image slots; play slots are fixed at 1–4.</summary>
    public const int MaxSlot = 4;

    /// <summary>The device type byte from a query-type reply (byte 4) and what it implies.</summary>
    public sealed record DeviceInfo(byte TypeByte, int Width, int Height,
                                    bool PasswordSet, bool KnownType);

    public static byte[] Power(bool on)              // 05 00 07 01 <0/1>
        => [0x05, 0x00, 0x07, 0x01, (byte)(on ? 1 : 0)];

    /// <summary>
    /// Values outside 0–100 are clamped, not rejected.
    /// </summary>
    public static byte[] Brightness(int percent)     // 05 00 04 80 <0-100>
        => [0x05, 0x00, 0x04, 0x80, (byte)Math.Clamp(percent, 0, 100)];

    public static byte[] UpsideDown(bool upsideDown) // 05 00 06 80 <0/1>
        => [0x05, 0x00, 0x06, 0x80, (byte)(upsideDown ? 1 : 0)];

    public static byte[] DeleteAll()                 // 04 00 03 80
        => [0x04, 0x00, 0x03, 0x80];

    public static byte[] HardwareInfo()              // 04 00 05 80
        => [0x04, 0x00, 0x05, 0x80];

    /// <summary>Set the device clock and ask for the device type.</summary>
    public static byte[] SyncTimeAndQueryType(DateTime now, byte language = 0)
        => [0x08, 0x00, 0x01, 0x80,
            (byte)now.Hour, (byte)now.Minute, (byte)now.Second, language];

    /// <summary>Set the device weekday.</summary>
    public static byte[] SetWeekday(DateTime now)    // 05 00 12 80 <weekday>
        => [0x05, 0x00, 0x12, 0x80, WeekdayCode(now)];

    /// <summary>Clock mode: style 0 = frame with transition, 1 = simple, 2 = rainbow.</summary>
    public static byte[] ClockMode(int style, bool twelveHour, bool showDate, DateTime now)
        => [0x0b, 0x00, 0x06, 0x01,
            (byte)style, (byte)(twelveHour ? 0 : 1), (byte)(showDate ? 1 : 0),
            (byte)(now.Year - 2000), (byte)now.Month, (byte)now.Day, WeekdayCode(now)];

    /// <summary>Rhythm "light" animation level (0–7).</summary>
    public static byte[] RhythmLevel(int level, int mode)   // 06 00 00 02 <level> <mode>
        => [0x06, 0x00, 0x00, 0x02, (byte)Math.Clamp(level, 0, 7), (byte)mode];

    /// <summary>One 11-bar chart frame (10 00 01 02 + style + 11 bars of 1–15).</summary>
    public static byte[] RhythmChart(int style, byte[] bands)
    {
        // The first byte 0x10 is the total packet length of 16.
        byte[] p = new byte[16];
        p[0] = 0x10; p[1] = 0x00; p[2] = 0x01; p[3] = 0x02; p[4] = (byte)style;
        // The frame always holds exactly 11 bars. Bands past the eleventh are ignored.
        for (int i = 0; i < 11; i++)
        {
            // Scales a 0–255 band to 0–15 by integer division. For example, 128 * 15 / 255 = 7 and
            // 255 gives 15. Missing bands count as 0.
            int bar = i < bands.Length ? bands[i] * 15 / 255 : 0;
            // The clamp raises 0 to 1, so every bar shows at least one step.
            p[5 + i] = (byte)Math.Clamp(bar, 1, 15);
        }
        return p;
    }

    /// <summary>Fun-effect mode: 0 randomise, 1–6 built-in, 7 light, 8 custom.</summary>
    public static byte[] DiyFunMode(int mode)               // 05 00 04 01 <mode>
        => [0x05, 0x00, 0x04, 0x01, (byte)mode];

    /// <summary>Play the given slots (1–4) as an animation immediately.</summary>
    public static byte[] PlaySlots(IReadOnlyList<byte> slots)
    {
        // The cap of 100 keeps the count inside its single byte. The packet is then at most 106
        // bytes.
        int n = Math.Min(slots.Count, 100);
        int len = 6 + n;
        var p = new byte[len];
        // The length is little-endian and counts the whole packet, header included. For example, 3
        // slots give length 9, written as 09 00.
        p[0] = (byte)(len & 0xFF);
        p[1] = (byte)((len >> 8) & 0xFF);
        p[2] = 0x08; p[3] = 0x80;
        p[4] = (byte)n;   // one-byte count
        p[5] = 0x00;      // staggered brightness = false
        for (int i = 0; i < n; i++) p[6 + i] = slots[i];
        return p;
    }

    /// <summary>Delete slots: cmd 02 01, count (2 LE), then the cleared slot indices.</summary>
    public static byte[] DeleteSlots(IReadOnlyList<byte> slots)
    {
        int n = Math.Min(slots.Count, 100);
        int len = 6 + n;
        var p = new byte[len];
        p[0] = (byte)(len & 0xFF);
        p[1] = (byte)((len >> 8) & 0xFF);
        p[2] = 0x02; p[3] = 0x01;
        // Unlike PlaySlots, the count here takes two bytes, little-endian.
        p[4] = (byte)(n & 0xFF); p[5] = (byte)((n >> 8) & 0xFF);
        for (int i = 0; i < n; i++) p[6 + i] = slots[i];
        return p;
    }

    /// <summary>
    /// The display's own text command for a line of a slot, on a 16-pixel strip. The display keeps
    /// one text line per slot, line 0; an empty line 0 blanks the slot's text, and an empty other
    /// line needs nothing, so its packet is empty. The windows are joined into one array.
    /// </summary>
    public static byte[] Text(int slot, int line, string text)
    {
        if (line != 0)
            return text.Length == 0 ? []
                : throw new ArgumentOutOfRangeException(nameof(line), "Het display kent maar één tekstregel per slot.");
        return [.. NativeText.Windows(new TextOptions { Text = text }, new NativeTextOptions(), 16, (byte)slot, out _).SelectMany(w => w)];
    }

    /// <summary>Parse a query-type reply into width/height.</summary>
    public static bool TryParseDeviceInfo(byte[] data, out DeviceInfo? info)
    {
        info = null;
        // Bytes 2–3 must be 01 80, the same command SyncTimeAndQueryType sends. An unknown type
        // byte still returns true, with a 0×0 size and KnownType false.
        if (data.Length < 5 || data[2] != 0x01 || data[3] != 0x80) return false;
        byte t = data[4];
        // Some type bytes map to the same size, such as 134 and 140, which are both 128×32.
        bool known = Sizes.TryGetValue(t, out var wh);
        // Replies shorter than 11 bytes are read as having no password set.
        bool pwdSet = data.Length >= 11 && data[10] == 0x01;
        info = new DeviceInfo(t, known ? wh.w : 0, known ? wh.h : 0, pwdSet, known);
        return true;
    }

    private static readonly Dictionary<byte, (int w, int h)> Sizes = new()
    {
        [128] = (64, 64), [129] = (32, 32), [130] = (32, 16), [131] = (64, 16),
        [132] = (96, 16), [133] = (64, 20), [134] = (128, 32), [135] = (144, 16),
        [136] = (192, 16), [137] = (48, 24), [138] = (64, 32), [139] = (96, 32),
        [140] = (128, 32), [141] = (96, 32), [142] = (160, 32), [143] = (192, 32),
        [144] = (256, 32), [145] = (320, 32), [146] = (384, 32), [147] = (448, 32),
    };

    /// <summary>Weekday byte: 1 = Monday … 7 = Sunday.</summary>
    private static byte WeekdayCode(DateTime d)
        => (byte)(d.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)d.DayOfWeek);

    public static string ToHex(ReadOnlySpan<byte> data)
    {
        string hex = Convert.ToHexString(data);   // "0500040080"
        // An empty input gives "". Otherwise each byte is two uppercase digits separated by a
        // space, e.g. "05 00 04 80 00".
        return hex.Length == 0 ? "" : string.Join(' ', Enumerable.Range(0, hex.Length / 2)
                                                      .Select(i => hex.Substring(i * 2, 2)));
    }

    /// <summary>Parse hex from the UI, ignoring every character that is not a hex digit.</summary>
    public static bool TryParseHex(string text, out byte[] data)
    {
        data = [];
        // "0x" prefixes, and separators such as spaces or commas, are dropped.
        string pure = new string(text.Replace("0x", " ").Replace("0X", " ").Where(Uri.IsHexDigit).ToArray());
        // An odd digit count is rejected rather than padded. On failure, data stays an empty
        // array.
        if (pure.Length == 0 || pure.Length % 2 != 0) return false;
        data = Convert.FromHexString(pure);
        return true;
    }
}
