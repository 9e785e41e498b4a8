namespace PixelShow;

/// <summary>Een verbinding met de badge, onafhankelijk van het ervoor gebruikte kanaal (USB of BLE).</summary>
abstract class BadgeLink : IDisposable
{
    /// <summary>Statusmeldingen van de verbinding.</summary>
    public event Action<string>? Info;
    protected void Note(string text) => Info?.Invoke(text);

    /// <summary>De verbinding is weggevallen.</summary>
    public event Action? ConnectionLost;
    protected void RaiseLost() => ConnectionLost?.Invoke();

    /// <summary>Kiest het kanaal uit de regel: een regel met USB wordt USB, andere worden BLE.</summary>
    public static BadgeLink Create(DisplayEntry entry)
        => entry.Transport == BadgeTransport.Usb ? new BadgeUsbLink() : new BadgeBleLink(entry.Address);

    public abstract bool IsConnected { get; }
    public abstract Task ConnectAsync();
    public abstract void Disconnect();

    /// <summary>Stuurt <paramref name="data"/> door; <paramref name="usefulLength"/> is de lengte zonder de
    /// opvulling. <paramref name="progress"/> krijgt (verzonden, totaal).</summary>
    public abstract Task SendAsync(byte[] data, int usefulLength, Action<int, int>? progress);

    /// <summary>
    /// Disposing just disconnects; subclasses that hold more must override.
    /// </summary>
    public virtual void Dispose() => Disconnect();
}
