/*
 * Holds one screen's grid row and column, address, optional name and upside-down flag.
 */
namespace PixelShow;

internal sealed class GroupMember
{
    public int Row { get; set; }
    public int Column { get; set; }
    public ulong Address { get; set; }
    public string? Name { get; set; }
    public bool UpsideDown { get; set; }
}
