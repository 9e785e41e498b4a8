namespace PixelShow;

/// <summary>
/// Inhoud voor het display (tekst, PNG, GIF) in vensters van hoogstens 12 KiB. Elk venster is één
/// pakket: <c>len(2 LE) | opdracht(2) | optie | totale grootte(4 LE) | CRC-32(4 LE) | 0 | slot | bytes</c>.
/// Na elk venster bevestigt het display; SendWindowsAsync wacht daarop.
/// </summary>
internal static class ContentPackets
{
    public const int WindowSize = 12 * 1024;

    public static List<byte[]> TextWindows(byte[] payload, byte slot) => Windows(payload, 0x00, 0x01, slot);

    public static List<byte[]> ImageWindows(byte[] file, bool isGif, byte slot)
        => isGif ? Windows(file, 0x03, 0x00, slot) : Windows(file, 0x02, 0x00, slot);

    private static List<byte[]> Windows(byte[] payload, byte cmd0, byte cmd1, byte slot)
    {
        uint crc = Crc32.Compute(payload);
        var windows = new List<byte[]>();
        for (int offset = 0; offset == 0 || offset < payload.Length; offset += WindowSize)
        {
            int count = Math.Min(WindowSize, payload.Length - offset);
            int len = 15 + count;
            var p = new byte[len];
            p[0] = (byte)len; p[1] = (byte)(len >> 8);
            p[2] = cmd0; p[3] = cmd1;
            // De eerste krijgt optie 0, elk volgend venster 2.
            p[4] = (byte)(offset == 0 ? 0x00 : 0x02);
            for (int i = 0; i < 4; i++)
            {
                p[5 + i] = (byte)(payload.Length >> (8 * i));
                p[9 + i] = (byte)(crc >> (8 * i));
            }
            p[13] = 0x00;
            p[14] = slot;
            Array.Copy(payload, offset, p, 15, count);
            windows.Add(p);
        }
        return windows;
    }
}
