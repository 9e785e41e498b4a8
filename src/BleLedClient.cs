/*
 * Manages a Bluetooth LE link to an LED display on Windows. An advertisement watcher reports
 * nearby devices, and ConnectAsync opens one device, finds service 0x00FA and picks a write and a
 * notify characteristic. The write methods split byte arrays into packets sized from the GATT
 * session. OnValueChanged parses notifications and completes the acknowledgement sources that
 * SendWindowsAsync waits on, so uploads depend on notifications being enabled during connect.
 * Disconnect clears the fields at once and releases the old objects on a background task chained
 * through _closing, which the next connect waits for.
 */
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Storage.Streams;

namespace PixelShow;

/// <summary>
/// BLE-verbinding met de LED-display: schrijven op kenmerk FA02 van dienst 00FA,
/// meldingen via het eerste kenmerk dat Notify ondersteunt.
/// </summary>
internal sealed class BleLedClient : IDisposable
{
    /// <summary>
    /// Both GUIDs are 16-bit Bluetooth UUIDs (0x00FA and 0xFA02) expanded on the Bluetooth base
    /// UUID; ServiceUuid selects the service in ConnectCoreAsync and WriteUuid names the preferred
    /// write characteristic.
    /// </summary>
    public static readonly Guid ServiceUuid =
        new("000000fa-0000-1000-8000-00805f9b34fb");
    public static readonly Guid WriteUuid =
        new("0000fa02-0000-1000-8000-00805f9b34fb");

    private BluetoothLEAdvertisementWatcher? _watcher;
    private BluetoothLEDevice? _device;
    private GattSession? _session;
    private GattDeviceService? _service;
    private GattCharacteristic? _write;
    private GattCharacteristic? _notify;
    /// <summary>
    /// Payload bytes per write. It starts at 20, the payload of the default 23-byte ATT MTU, and
    /// ConnectCoreAsync raises it from the session's MaxPduSize; it falls back to 20 if the session
    /// cannot be opened.
    /// </summary>
    private int _chunkSize = 20;
    // Vorig vrijgeven. Geketend zodat een nieuwe verbinding eerst wacht tot
    // de vorige is losgelaten.
    private Task _closing = Task.CompletedTask;

    public event Action<ulong, string, short, IReadOnlyList<Guid>>? DeviceFound;
    public event Action<byte[]>? NotificationReceived;
    public event Action? ConnectionLost;

    /// <summary>
    /// True only after ConnectCoreAsync has found a write characteristic and while the device still
    /// reports Connected. Disconnect nulls _write first, so this turns false immediately, before
    /// the release task runs.
    /// </summary>
    public bool IsConnected =>
        _write is not null && _device?.ConnectionStatus == BluetoothConnectionStatus.Connected;

    public int ChunkSize => _chunkSize;

    public void StartScan()
    {
        // Stopping first ensures at most one watcher runs and that an earlier one no longer raises
        // DeviceFound.
        StopScan();
        _watcher = new BluetoothLEAdvertisementWatcher
        {
            ScanningMode = BluetoothLEScanningMode.Active,
        };
        _watcher.Received += (_, e) =>
        {
            var name = e.Advertisement.LocalName;
            // Raised on the watcher's callback thread for every advertisement, so the same address
            // is reported repeatedly.
            DeviceFound?.Invoke(
                e.BluetoothAddress, name, e.RawSignalStrengthInDBm,
                e.Advertisement.ServiceUuids.ToArray());
        };
        _watcher.Start();
    }

    /// <summary>
    /// Signaalsterkte van een verbonden apparaat, gelezen uit de eigenschap
    /// System.Devices.Aep.SignalStrength van de apparaatgegevens. Geeft null
    /// als die ontbreekt of buiten het bereik valt.
    /// </summary>
    public async Task<short?> TryReadRssiAsync()
    {
        try
        {
            // Without a connected device there is no id to look up, so null is returned without a
            // query.
            var id = _device?.DeviceInformation?.Id;
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            const string key = "System.Devices.Aep.SignalStrength";
            var info = await DeviceInformation
                .CreateFromIdAsync(id, new[] { key })
                .AsTask().ConfigureAwait(false);
            if (info.Properties.TryGetValue(key, out var value) &&
                value is IConvertible c)
            {
                // Only values strictly between -127 and 0 are accepted: -65 returns -65, while 0
                // or -127 fall through to null. Any exception during the lookup or the conversion
                // also yields null.
                var dbm = Convert.ToInt32(c);
                if (dbm is < 0 and > -127)
                {
                    return (short)dbm;
                }
            }
        }
        catch
        {
        }
        return null;
    }

    public void StopScan()
    {
        if (_watcher is null)
        {
            return;
        }
        try
        {
            _watcher.Stop();
        }
        catch
        {
        }
        // The watcher is dropped even if Stop threw, so StartScan always creates a fresh one.
        _watcher = null;
    }

    /// <summary>
    /// De hele reeks (ook de wachttijd op het vrijgeven van een vorige
    /// verbinding) wordt op een achtergrondthread uitgevoerd.
    /// </summary>
    public Task ConnectAsync(ulong address) => Task.Run(() => ConnectCoreAsync(address));

    private async Task ConnectCoreAsync(ulong address)
    {
        var endpoint = BleAddress.Format(address);
        DebugLog.Step("BLE: oude verbinding loslaten");
        // Disconnect only schedules the release of the old objects on _closing; the wait below
        // makes sure they are gone before the device is opened again.
        Disconnect();
        StopScan();
        // Eerst wachten tot een vorige verbinding is vrijgegeven, hoogstens 8 seconden.
        try
        {
            // If the previous release takes longer than 8 seconds the connect proceeds anyway, and
            // the release keeps running in the background.
            await _closing.WaitAsync(TimeSpan.FromSeconds(8)).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            DebugLog.Write($"BLE {endpoint}: vorige verbinding laat zich niet snel loslaten; toch verder");
        }
        DebugLog.Step("BLE: apparaat openen");
        DebugLog.Write($"BLE {endpoint}: apparaat openen");
        var device = await BluetoothLEDevice.FromBluetoothAddressAsync(address)
            ?? throw new InvalidOperationException("Het apparaat is niet bereikbaar.");
        _device = device;
        // Subscribed right after opening, so a drop during service discovery is already reported
        // through ConnectionLost.
        device.ConnectionStatusChanged += OnConnectionStatusChanged;

        DebugLog.Step("BLE: diensten opvragen");
        DebugLog.Write($"BLE {endpoint}: diensten opvragen");
        var services = await device.GetGattServicesForUuidAsync(
            ServiceUuid, BluetoothCacheMode.Uncached);
        if (services.Status != GattCommunicationStatus.Success || services.Services.Count == 0)
        {
            // On failure any returned services are disposed here, because they are never stored in
            // _service and Disconnect would not release them.
            foreach (var s in services.Services)
            {
                try { s.Dispose(); } catch { }
            }
            throw new InvalidOperationException("De LED-service (0x00FA) is niet gevonden op dit apparaat.");
        }
        var service = services.Services[0];
        _service = service;

        DebugLog.Step("BLE: kenmerken opvragen");
        DebugLog.Write($"BLE {endpoint}: kenmerken opvragen");
        var chars = await service.GetCharacteristicsAsync(BluetoothCacheMode.Uncached);
        if (chars.Status != GattCommunicationStatus.Success)
        {
            throw new InvalidOperationException("Kenmerken van de LED-service konden niet worden gelezen.");
        }
        // _notify is null here because Disconnect cleared it, so the first characteristic with the
        // Notify flag is chosen. If several characteristics carry WriteUuid, the last one wins.
        foreach (var c in chars.Characteristics)
        {
            if (c.Uuid == WriteUuid)
            {
                _write = c;
            }
            if (_notify is null && c.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
            {
                _notify = c;
            }
        }
        // When no characteristic has the FA02 UUID, the first one that allows either write mode is
        // used instead.
        _write ??= chars.Characteristics.FirstOrDefault(c =>
            c.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Write) ||
            c.CharacteristicProperties.HasFlag(GattCharacteristicProperties.WriteWithoutResponse));
        if (_write is null)
        {
            throw new InvalidOperationException("Geen schrijfbaar kenmerk gevonden.");
        }

        if (_notify is not null)
        {
            DebugLog.Step("BLE: meldingen aanzetten");
            // The handler is attached before the descriptor is written, so a notification sent
            // right after enabling is not missed.
            _notify.ValueChanged += OnValueChanged;
            // Without notifications no acknowledgement arrives, so every upload would time out.
            if (await _notify.WriteClientCharacteristicConfigurationDescriptorAsync(
                    GattClientCharacteristicConfigurationDescriptorValue.Notify) != GattCommunicationStatus.Success)
                throw new InvalidOperationException("De meldingen van het display konden niet worden aangezet.");
        }

        try
        {
            DebugLog.Step("BLE: sessie openen");
            var session = await GattSession.FromDeviceIdAsync(device.BluetoothDeviceId);
            _session = session;
            session.MaintainConnection = true;
            // Three bytes are subtracted for the ATT write header, then the result is kept within
            // 20..512. A MaxPduSize of 247 gives 244; a MaxPduSize of 23 gives 20.
            _chunkSize = Math.Clamp(session.MaxPduSize - 3, 20, 512);
        }
        catch
        {
            _chunkSize = 20;
        }
        DebugLog.Write($"BLE {endpoint}: verbonden (pakketgrootte {_chunkSize})");
        DebugLog.Step("BLE: klaar");
    }

    /// <summary>
    /// Verbinding asynchroon vrijgeven op een achtergrondthread, pas nadat een
    /// eventueel vorig vrijgeven klaar is.
    /// </summary>
    public void Disconnect()
    {
        // The fields are copied and nulled first, so IsConnected and the write methods see a
        // disconnected client immediately and a following connect can fill them again. The copies
        // are released later.
        var notify = _notify;
        var device = _device;
        var service = _service;
        var session = _session;
        _session = null;
        _device = null;
        _service = null;
        _write = null;
        _notify = null;
        // When nothing was open, no release task is chained and _closing keeps its previous task.
        if (notify is null && device is null && service is null && session is null)
        {
            return;
        }
        var previous = _closing;
        _closing = Task.Run(async () =>
        {
            try
            {
                // Each release waits for the previous one and ignores its failure, so releases run
                // strictly in order.
                await previous.ConfigureAwait(false);
            }
            catch
            {
            }
            try
            {
                // Every release step has its own try, so a failure in one still lets the rest run,
                // ending with the device.
                if (notify is not null)
                {
                    notify.ValueChanged -= OnValueChanged;
                }
            }
            catch
            {
            }
            try
            {
                if (device is not null)
                {
                    device.ConnectionStatusChanged -= OnConnectionStatusChanged;
                }
            }
            catch
            {
            }
            try { if (session is not null) { session.MaintainConnection = false; } } catch { }
            try
            {
                session?.Dispose();
            }
            catch
            {
            }
            try
            {
                service?.Dispose();
            }
            catch
            {
            }
            try
            {
                device?.Dispose();
            }
            catch
            {
            }
            GC.Collect();
            GC.WaitForPendingFinalizers();
            DebugLog.Write("BLE: verbinding vrijgegeven");
        });
    }

    public async Task WriteAsync(byte[] data, bool preferWithResponse = true)
    {
        var write = _write ?? throw new InvalidOperationException("Niet verbonden.");
        // Write with response takes precedence when the characteristic supports it, unless the caller
        // prefers without and the characteristic allows that; otherwise it writes without confirmation.
        var option = write.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Write)
            && (preferWithResponse || !write.CharacteristicProperties.HasFlag(GattCharacteristicProperties.WriteWithoutResponse))
            ? GattWriteOption.WriteWithResponse
            : GattWriteOption.WriteWithoutResponse;
        // Data goes out in _chunkSize pieces: 50 bytes with a chunk size of 20 become writes of
        // 20, 20 and 10. An empty array sends nothing. A failed piece throws, and the remaining
        // pieces are not sent.
        for (var offset = 0; offset < data.Length; offset += _chunkSize)
        {
            var count = Math.Min(_chunkSize, data.Length - offset);
            var writer = new DataWriter();
            writer.WriteBytes(data.AsSpan(offset, count).ToArray());
            using (writer)
            {
                var result = await write.WriteValueWithResultAsync(
                    writer.DetachBuffer(), option);
                if (result.Status != GattCommunicationStatus.Success)
                {
                    throw new InvalidOperationException($"Schrijven mislukt ({result.Status}).");
                }
            }
        }
    }

    private void OnValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
    {
        using var reader = Windows.Storage.Streams.DataReader.FromBuffer(args.CharacteristicValue);
        var bytes = new byte[reader.UnconsumedBufferLength];
        reader.ReadBytes(bytes);
        // Melding van 5 bytes met id 5: laatste byte 0/1 = venster bevestigd, 3 = alles ontvangen
        if (bytes.Length == 5 && bytes[0] == 5)
        {
            // Status 3 also completes the window source, so the last window's wait succeeds. Any
            // other notification only goes to NotificationReceived. TrySetResult ignores a
            // repeated acknowledgement, and the null checks ignore one that arrives while no
            // upload is waiting.
            switch (bytes[4])
            {
                case 0:
                case 1:
                    _windowAck?.TrySetResult();
                    break;
                case 3:
                    _windowAck?.TrySetResult();
                    _allAck?.TrySetResult();
                    break;
            }
        }
        // Every notification, acknowledgements included, is passed on to subscribers on the
        // characteristic's callback thread.
        NotificationReceived?.Invoke(bytes);
    }

    private TaskCompletionSource? _windowAck;
    private TaskCompletionSource? _allAck;
    private const int ContentChunkSize = 244;

    /// <summary>
    /// Verstuurt de vensters een voor een en wacht na elk venster op de
    /// bevestiging van het display (melding met id 5); pas dan gaat het
    /// schrijven verder. Na het laatste venster wordt gewacht op de melding
    /// dat alles ontvangen is.
    /// </summary>
    public async Task SendWindowsAsync(
        IReadOnlyList<byte[]> windows, Action<int, int>? progress = null,
        int ackTimeoutSeconds = 8)
    {
        var write = _write ?? throw new InvalidOperationException("Niet verbonden.");
        // Unlike WriteAsync there is no preference here: with-response is used whenever the
        // characteristic supports it.
        var option = write.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Write)
            ? GattWriteOption.WriteWithResponse
            : GattWriteOption.WriteWithoutResponse;
        // Pieces are at most 244 bytes even if the session allows more. With a chunk size of 20, a
        // 500-byte window needs 25 writes.
        var chunk = Math.Min(ContentChunkSize, _chunkSize);
        var timeout = TimeSpan.FromSeconds(ackTimeoutSeconds);
        // Created before any window is sent, so a status-3 notification that arrives together with
        // the last window's acknowledgement is still recorded. RunContinuationsAsynchronously
        // keeps the awaiting code off the notification thread that calls TrySetResult.
        _allAck = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            for (var w = 0; w < windows.Count; w++)
            {
                // A fresh source per window, set before its first write, so an acknowledgement
                // that arrives while the last pieces are still being written completes this
                // window.
                _windowAck = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                var data = windows[w];
                for (var offset = 0; offset < data.Length; offset += chunk)
                {
                    var count = Math.Min(chunk, data.Length - offset);
                    var writer = new DataWriter();
                    writer.WriteBytes(data.AsSpan(offset, count).ToArray());
                    using (writer)
                    {
                        var result = await write.WriteValueWithResultAsync(
                            writer.DetachBuffer(), option);
                        if (result.Status != GattCommunicationStatus.Success)
                        {
                            throw new InvalidOperationException($"Schrijven mislukt ({result.Status}).");
                        }
                    }
                }
                try
                {
                    // The timeout applies per window, so the total upload time can grow with the
                    // number of windows.
                    await _windowAck.Task.WaitAsync(timeout);
                }
                catch (TimeoutException)
                {
                    throw new TimeoutException("Het display bevestigde een deel niet (time-out).");
                }
                // Reports the number of windows acknowledged so far and the total, for example (1,
                // 4) up to (4, 4).
                progress?.Invoke(w + 1, windows.Count);
            }
            try
            {
                // Only a notification ending in 3 completes this; acknowledgements 0 or 1 are not
                // enough. An empty window list goes straight to this wait.
                await _allAck.Task.WaitAsync(timeout);
            }
            catch (TimeoutException)
            {
                throw new TimeoutException("Het display bevestigde de ontvangst niet (time-out).");
            }
        }
        finally
        {
            // Cleared in every case, so later notifications no longer complete a finished or
            // failed upload.
            _windowAck = null;
            _allAck = null;
        }
    }

    // One rhythm packet at a time per display: a rhythm frame is skipped while the previous one runs.
    private readonly SemaphoreSlim _lane = new(1, 1);

    /// <summary>
    /// Stuurt een los pakket (ritme) zonder op antwoord te wachten, maar alleen als er geen vorig
    /// pakket loopt; geeft terug of het verstuurd is.
    /// </summary>
    public async Task<bool> SendTempDataAsync(byte[] data)
    {
        // Wait(0) does not block: if a packet is still being written, this one is dropped and
        // false is returned.
        if (!_lane.Wait(0))
        {
            return false;
        }
        try
        {
            // Write without response is preferred here. If WriteAsync throws, the exception
            // reaches the caller and the lane is still released.
            await WriteAsync(data, preferWithResponse: false).ConfigureAwait(false);
            return true;
        }
        finally
        {
            _lane.Release();
        }
    }

    private void OnConnectionStatusChanged(BluetoothLEDevice sender, object args)
    {
        // Only the Disconnected state raises ConnectionLost; other status changes are ignored.
        if (sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
        {
            ConnectionLost?.Invoke();
        }
    }

    public void Dispose()
    {
        // Dispose blocks for at most 2 seconds on the release. If the release takes longer, the
        // method returns while it continues, and any failure is ignored.
        StopScan();
        Disconnect();
        // Kort wachten tot de verbinding is vrijgegeven.
        try { _closing.Wait(TimeSpan.FromSeconds(2)); } catch { }
    }
}
