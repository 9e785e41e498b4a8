/*
 * Connects to a badge over Bluetooth LE and writes byte payloads to it. ConnectAsync runs on the
 * thread pool: it first tears down any earlier session through Disconnect, then finds the 0xFEE0
 * service, picks a write characteristic and subscribes to every notifying characteristic.
 * SendAsync cuts the payload into chunks and writes them in order. On the first chunk it falls
 * back through chunk sizes and write options, and it remembers the working size in _chunk for
 * later sends. Disconnect clears the fields at once and chains the release of handlers and WinRT
 * objects onto _closing, so teardowns run one after another; ConnectCoreAsync and Dispose wait on
 * that chain.
 */
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace PixelShow;

/// <summary>
/// De badge via <b>Bluetooth LE</b>.
///
/// <para>BLE is een tweede weg naar de badge, naast de verbinding in <see cref="BadgeUsbLink"/>. De badge heeft
/// de <b>GATT-service 0xFEE0</b> met het schrijfkenmerk <b>0xFEE1</b>; ontbreekt dat kenmerk, dan wordt het
/// eerste schrijfbare kenmerk van de service gebruikt. Meldingen van de badge worden gelogd.
/// </para>
/// </summary>
internal sealed class BadgeBleLink : BadgeLink
{
    // GATT-service van de badge en het schrijfkenmerk erin.
    private static readonly Guid ServiceUuid = new("0000fee0-0000-1000-8000-00805f9b34fb");
    private static readonly Guid WriteUuid = new("0000fee1-0000-1000-8000-00805f9b34fb");

    private readonly ulong _address;
    private BluetoothLEDevice? _device;
    private GattDeviceService? _service;
    private GattCharacteristic? _write;
    /// <summary>
    /// Starts at 16 and is overwritten when a first chunk succeeds, so the next SendAsync tries the
    /// size that last worked before the others.
    /// </summary>
    private int _chunk = 16;
    private readonly List<GattCharacteristic> _notifying = [];
    /// <summary>
    /// Tail of the teardown chain: each Disconnect appends a task to it, and ConnectCoreAsync waits
    /// on it before opening the device again.
    /// </summary>
    private Task _closing = Task.CompletedTask;

    public BadgeBleLink(ulong address)
    {
        _address = address;
    }

    /// <summary>
    /// _write is assigned only as the last step of ConnectCoreAsync, so a connect that failed or is
    /// still running reports false here.
    /// </summary>
    public override bool IsConnected => _write != null && _device?.ConnectionStatus == BluetoothConnectionStatus.Connected;

    public override Task ConnectAsync()
    {
        return Task.Run(ConnectCoreAsync);
    }

    /// <summary>
    /// Shortens UUIDs built on the Bluetooth base UUID to their 16-bit form, e.g.
    /// "0000fee1-0000-1000-8000-00805f9b34fb" gives characters 4 to 7, "fee1", returned as
    /// "0xFEE1"; any other UUID is returned in full.
    /// </summary>
    private static string ShortId(Guid uuid)
    {
        string text = uuid.ToString();

        if (text.StartsWith("0000", StringComparison.Ordinal) && text.EndsWith("-0000-1000-8000-00805f9b34fb", StringComparison.Ordinal))
        {
            return "0x" + text.Substring(4, 4).ToUpperInvariant();
        }

        return text;
    }

    private async Task ConnectCoreAsync()
    {
        // Releases objects from an earlier connect; the wait that follows gives up after 8 seconds
        // and the connect continues anyway.
        Disconnect();

        try
        {
            await _closing.WaitAsync(TimeSpan.FromSeconds(8)).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
        }

        BluetoothLEDevice? device = await BluetoothLEDevice.FromBluetoothAddressAsync(_address);

        if (device == null)
        {
            throw new InvalidOperationException("De badge is niet bereikbaar.");
        }

        _device = device;
        // Attached before discovery; if a later step throws, _device stays set, and the next
        // Disconnect releases it and removes this handler.
        device.ConnectionStatusChanged += OnStatusChanged;

        try
        {
            // This full service listing only feeds the log: the services are disposed right away,
            // and a failure here is logged, not thrown.
            GattDeviceServicesResult all = await device.GetGattServicesAsync(BluetoothCacheMode.Uncached);
            Note("Diensten van de badge: " + string.Join(", ", all.Services.Select(x => ShortId(x.Uuid))));

            foreach (GattDeviceService other in all.Services)
            {
                try
                {
                    other.Dispose();
                }
                catch
                {
                }
            }
        }
        catch (Exception ex)
        {
            Note("Diensten opvragen mislukt: " + ex.Message);
        }

        GattDeviceServicesResult found = await device.GetGattServicesForUuidAsync(ServiceUuid, BluetoothCacheMode.Uncached);

        if (found.Status != GattCommunicationStatus.Success || found.Services.Count == 0)
        {
            // On failure, any services that were returned are disposed before the exception;
            // _device remains set until the next Disconnect.
            foreach (GattDeviceService other in found.Services)
            {
                try
                {
                    other.Dispose();
                }
                catch
                {
                }
            }

            throw new InvalidOperationException("De badge-service (0xFEE0) is niet gevonden op dit apparaat.");
        }

        // Only the first matching service is kept; every later call goes through it.
        _service = found.Services[0];

        GattCharacteristicsResult characteristics = await _service.GetCharacteristicsAsync(BluetoothCacheMode.Uncached);

        if (characteristics.Status != GattCommunicationStatus.Success || characteristics.Characteristics.Count == 0)
        {
            throw new InvalidOperationException("De kenmerken van de badge-service konden niet worden gelezen.");
        }

        foreach (GattCharacteristic characteristic in characteristics.Characteristics)
        {
            Note($"Kenmerk {ShortId(characteristic.Uuid)}: {characteristic.CharacteristicProperties}");
        }

        // Selection order: the characteristic with UUID 0xFEE1, else the first one that allows
        // Write or WriteWithoutResponse, else the connect fails.
        GattCharacteristic? write = characteristics.Characteristics.FirstOrDefault(k => k.Uuid == WriteUuid)
                                ?? characteristics.Characteristics.FirstOrDefault(k =>
                                       k.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Write) ||
                                       k.CharacteristicProperties.HasFlag(GattCharacteristicProperties.WriteWithoutResponse))
                                ?? throw new InvalidOperationException("Geen schrijfbaar kenmerk gevonden in de badge-service.");

        Note("Schrijven naar kenmerk " + ShortId(write.Uuid));

        // A notification subscription that fails is only logged, so a badge without working
        // notifications can still be written to.
        foreach (GattCharacteristic notify in characteristics.Characteristics.Where(k => k.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify)))
        {
            try
            {
                // The handler is attached before the descriptor write, and the characteristic lands
                // in _notifying with it, so Disconnect removes the handler even if the write throws.
                notify.ValueChanged += OnValueChanged;
                _notifying.Add(notify);

                GattCommunicationStatus status = await notify.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);

                Note($"Meldingen aan voor {ShortId(notify.Uuid)}: {status}");
            }
            catch (Exception ex)
            {
                Note("Meldingen aanzetten voor " + ShortId(notify.Uuid) + " mislukt: " + ex.Message);
            }
        }

        // Assigned last, so IsConnected and SendAsync see a connection only after every earlier
        // step has succeeded.
        _write = write;
    }

    private void OnValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
    {
        using DataReader reader = DataReader.FromBuffer(args.CharacteristicValue);
        // Copies the whole notification value and logs it as hex, with the arrow marking data that
        // came from the badge.
        byte[] data = new byte[reader.UnconsumedBufferLength];
        reader.ReadBytes(data);

        Note("← " + ShortId(sender.Uuid) + ": " + LedProtocol.ToHex(data));
    }

    public override void Disconnect()
    {
        // The list and fields are snapshotted and cleared synchronously, so callers see a
        // disconnected link at once. A connect that follows can fill them again while the
        // background task releases only the captured objects.
        List<GattCharacteristic> notifying = _notifying.ToList();
        _notifying.Clear();

        BluetoothLEDevice? device = _device;
        GattDeviceService? service = _service;

        _device = null;
        _service = null;
        _write = null;

        // With neither a device nor a service there is nothing to release; _closing is left
        // unchanged.
        if (device == null && service == null)
        {
            return;
        }

        Task previous = _closing;

        _closing = Task.Run(async () =>
        {
            try
            {
                // Waits for the previous teardown, ignoring its errors, so two teardowns never
                // release objects at the same time.
                await previous.ConfigureAwait(false);
            }
            catch
            {
            }

            foreach (GattCharacteristic notify in notifying)
            {
                try
                {
                    notify.ValueChanged -= OnValueChanged;
                }
                catch
                {
                }
            }

            try
            {
                if (device != null)
                {
                    device.ConnectionStatusChanged -= OnStatusChanged;
                }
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

            // A full collection and finalizer pass run inside the task, so anyone waiting on
            // _closing also waits for them.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        });
    }

    private static IBuffer ToBuffer(byte[] data, int offset, int length)
    {
        using DataWriter writer = new();
        // Copies the requested slice into a new array and detaches it as a WinRT buffer for a
        // single write.
        writer.WriteBytes(data.AsSpan(offset, length).ToArray());

        return writer.DetachBuffer();
    }

    public override async Task SendAsync(byte[] data, int usefulLength, Action<int, int>? progress)
    {
        GattCharacteristic write = _write ?? throw new InvalidOperationException("Niet verbonden.");

        GattCharacteristicProperties properties = write.CharacteristicProperties;
        // Option order is WriteWithoutResponse first when supported, then WriteWithResponse; if
        // neither flag is set, WriteWithResponse is tried alone.
        List<GattWriteOption> options = [];

        if (properties.HasFlag(GattCharacteristicProperties.WriteWithoutResponse))
        {
            options.Add(GattWriteOption.WriteWithoutResponse);
        }

        if (properties.HasFlag(GattCharacteristicProperties.Write))
        {
            options.Add(GattWriteOption.WriteWithResponse);
        }

        if (options.Count == 0)
        {
            options.Add(GattWriteOption.WriteWithResponse);
        }

        int optionIndex = 0;
        // The remembered size comes first, followed by whichever of 16, 20 and 64 are missing:
        // with _chunk 20 the order is 20, 16, 64.
        List<int> sizes = [_chunk];

        foreach (int k in new[] { 16, 20, 64 })
        {
            if (!sizes.Contains(k))
            {
                sizes.Add(k);
            }
        }

        int sizeIndex = 0;
        int sent = 0;
        int sequence = 0;

        while (sent < data.Length)
        {
            int chunk = sizes[sizeIndex];
            // The last chunk may be shorter: 50 bytes in chunks of 20 go out as 20, 20 and 10.
            int length = Math.Min(chunk, data.Length - sent);

            GattWriteResult? result = null;

            try
            {
                result = await write.WriteValueWithResultAsync(ToBuffer(data, sent, length), options[optionIndex]);
            }
            catch (Exception ex) when (sent >= usefulLength || sent + length >= data.Length)
            {
                Note($"Verbinding verbroken na {sent} van {data.Length} bytes ({ex.GetType().Name}); de badge had alles al en begint vermoedelijk met afspelen.");
                progress?.Invoke(1, 1);
                break;
            }

            if (result.Status != GattCommunicationStatus.Success)
            {
                // Een geweigerd opvulstuk betekent dat de badge alles al had: geen fout, alleen nog afronden.
                if (sent >= usefulLength)
                {
                    Note($"Opvulling geweigerd bij {sent} bytes ({result.Status}); de badge had alles al.");
                    progress?.Invoke(1, 1);
                    break;
                }

                byte? attError = result.ProtocolError;
                string attCode = attError.HasValue ? "0x" + attError.Value.ToString("X2") : "-";

                Note($"Schrijven mislukt bij deel {sequence + 1} ({chunk} bytes, {options[optionIndex]}): {result.Status}, ATT-code {attCode}");

                // Fallbacks apply only to the first chunk, where sent is still 0, so continue
                // retries the same bytes. ATT code 13 steps through the sizes first; after that,
                // each other error code steps through the write options.
                if (sequence == 0 && attError == 13 && sizeIndex + 1 < sizes.Count)
                {
                    sizeIndex++;
                    Note($"Opnieuw proberen met stukjes van {sizes[sizeIndex]} bytes");
                    continue;
                }

                if (sequence == 0 && optionIndex + 1 < options.Count)
                {
                    optionIndex++;
                    Note("Opnieuw proberen met " + options[optionIndex]);
                    continue;
                }

                // These three ATT codes add a hint to pair the badge in Windows first.
                string hint = attError is 0x05 or 0x08 or 0x0F
                    ? " Koppel de badge eerst in Windows (Instellingen > Bluetooth en apparaten) en probeer opnieuw."
                    : "";

                throw new InvalidOperationException($"Schrijven mislukt ({result.Status}, ATT-code {attCode}).{hint}");
            }

            // The size of a successful first chunk stays fixed for the rest of this payload and is
            // stored for later sends; the chosen write option is not stored.
            if (sequence == 0)
            {
                _chunk = chunk;
                Note($"Stukjes van {chunk} bytes werken ({options[optionIndex]}).");
            }

            sent += length;
            sequence++;

            if (options[optionIndex] == GattWriteOption.WriteWithoutResponse)
            {
                // Unacknowledged writes are spaced 10 ms apart; acknowledged writes follow one
                // another without a pause.
                await Task.Delay(10);
            }

            // The total is the chunk count rounded up, e.g. (50 + 19) / 20 = 3 for 50 bytes in
            // chunks of 20; Math.Max keeps it at least the number sent.
            progress?.Invoke(sequence, Math.Max(sequence, (data.Length + chunk - 1) / chunk));
        }
    }

    private void OnStatusChanged(BluetoothLEDevice sender, object args)
    {
        // Only a drop to Disconnected raises RaiseLost; other status changes are ignored.
        if (sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
        {
            RaiseLost();
        }
    }

    public override void Dispose()
    {
        base.Dispose();

        try
        {
            // Waits at most 2 seconds for pending teardown, and any error from it is swallowed so
            // Dispose does not throw.
            _closing.Wait(TimeSpan.FromSeconds(2));
        }
        catch
        {
        }
    }
}
