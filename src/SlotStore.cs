namespace PixelShow;

/// <summary>Houdt van elk geheugenvak een kopie van wat erop ligt, per apparaat.</summary>
internal static class SlotStore
{
    private static string Root => AppPaths.SlotsDir;
    /// <summary>
    /// One folder per device, named with 12 zero-padded hex digits. For example, device 0xAB gives
    /// "0000000000AB".
    /// </summary>
    private static string DeviceDir(ulong device) => Path.Combine(Root, device.ToString("X12"));

    /// <summary>Bewaart <paramref name="file"/> als kopie van vak <paramref name="slot"/> en geeft de bestandsnaam terug, of null bij een fout.</summary>
    public static string? Save(ulong device, int slot, byte[] file, bool isGif)
    {
        try
        {
            var dir = DeviceDir(device);
            Directory.CreateDirectory(dir);
            // Eerder in hetzelfde vak gelegd? Dan de oude kopie weghalen, anders weten we straks niet welke we moeten lezen.
            foreach (var ext in new[] { ".gif", ".png" })
            {
                var old = Path.Combine(dir, slot + ext);
                if (File.Exists(old)) File.Delete(old);
            }
            // Only the bare file name is returned. Read, Exists and Delete join it with the device
            // folder again.
            var name = slot + (isGif ? ".gif" : ".png");
            File.WriteAllBytes(Path.Combine(dir, name), file);
            return name;
        }
        catch { return null; }
    }

    /// <summary>Staat de kopie van dit vak nog op schijf?</summary>
    public static bool Exists(ulong device, SlotEntry entry)
        => !string.IsNullOrEmpty(entry.CopyFile)
           && File.Exists(Path.Combine(DeviceDir(device), entry.CopyFile!));

    public static bool IsGif(SlotEntry entry)
        => entry.CopyFile?.EndsWith(".gif", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Returns null when there is no copy, the file is gone, or reading fails.
    /// </summary>
    public static byte[]? Read(ulong device, SlotEntry entry)
    {
        try
        {
            if (string.IsNullOrEmpty(entry.CopyFile)) return null;
            var path = Path.Combine(DeviceDir(device), entry.CopyFile!);
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Does nothing when there is no copy. Errors are ignored.
    /// </summary>
    public static void Delete(ulong device, SlotEntry entry)
    {
        try
        {
            if (string.IsNullOrEmpty(entry.CopyFile)) return;
            var path = Path.Combine(DeviceDir(device), entry.CopyFile!);
            if (File.Exists(path)) File.Delete(path);
        }
        catch { }
    }

    public static void DeleteAll(ulong device)
    {
        try
        {
            var dir = DeviceDir(device);
            // Recursive, so every slot copy of this device goes at once.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
        catch { }
    }
}
