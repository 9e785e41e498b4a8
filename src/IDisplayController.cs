namespace PixelShow;

internal sealed record TargetInfo(string Id, string Name, string Kind, bool Connected, int Width,
    int Height, string? Group);

/// <summary>
/// Kind defaults to "display" when not given.
/// </summary>
internal sealed record DisplayStatus(bool Connected, string Device, int Width, int Height,
    bool Busy, IReadOnlyList<SlotInfo> Slots, string Kind = "display");

/// <summary>
/// Every member except Text2 onward is nullable without a default, so callers must pass each
/// positionally; null leaves that setting unset.
/// </summary>
internal sealed record ApiTextRequest(string? Text, string? Color, string? Background, string? Font,
    float? Size, bool? Bold, bool? Scroll, int? Step, int? Delay, int? Offset, bool? Smooth, int? Slot,
    string? Text2 = null, string? Align = null, string? Align2 = null, bool? Scroll2 = null,
    bool? Native = null, int? Animation = null, int? Speed = null, int? Rainbow = null);

/// <summary>
/// Wat de webbediening (ApiServer) van het programma vraagt; MainForm voert het uit. Een leeg
/// target is het eerste display; anders een id of naam van een display of groep.
/// </summary>
internal interface IDisplayController
{
    Task<IReadOnlyList<TargetInfo>> GetTargetsAsync();
    Task<DisplayStatus> GetStatusAsync(string? target);
    Task SetPowerAsync(string? target, bool on);
    Task SetBrightnessAsync(string? target, int percent);
    Task ShowTextAsync(string? target, ApiTextRequest request);
    Task ShowImageAsync(string? target, byte[] data, FitMode fit, bool smooth, int slot);
    Task DeleteAllAsync(string? target);
    Task PlaySlotsAsync(string? target, IReadOnlyList<int> slots);
    Task PlayPlaylistAsync(string? target);
    Task DeleteSlotsAsync(string? target, IReadOnlyList<int> slots);
}
