// Part of the stand-in for the Windows Runtime Bluetooth API and the devices; see Devices.cs.

using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Storage.Streams;
using WindowsBle;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothConnectionStatus { Disconnected, Connected }

    public enum BluetoothCacheMode { Uncached = 1 }

    public sealed class BluetoothDeviceId
    {
        internal BluetoothDeviceId(ulong address) => Address = address;

        internal ulong Address { get; }
    }

    public sealed class BluetoothLEDevice : IDisposable
    {
        private readonly GattDeviceService _service;

        private BluetoothLEDevice(SimDevice sim)
        {
            BluetoothDeviceId = new BluetoothDeviceId(sim.Address);
            DeviceInformation = new DeviceInformation("BluetoothLE#" + sim.Text, new Dictionary<string, object>());
            var chars = new List<GattCharacteristic>();
            if (sim.IsDisplay)
            {
                var write = new GattCharacteristic(this, SimDevice.Uuid(0xFA02), GattCharacteristicProperties.WriteWithoutResponse);
                var notify = new GattCharacteristic(this, SimDevice.Uuid(0xFA03), GattCharacteristicProperties.Notify);
                var brain = new DisplayBrain(sim, notify);
                write.Written = data =>
                {
                    sim.Log(data);
                    brain.Receive(data);
                };
                chars.Add(write);
                chars.Add(notify);
            }
            else
            {
                var write = new GattCharacteristic(this, SimDevice.Uuid(0xFEE1),
                    GattCharacteristicProperties.Write | GattCharacteristicProperties.WriteWithoutResponse);
                write.Written = sim.Log;
                chars.Add(write);
            }
            _service = new GattDeviceService(sim.Service, chars);
        }

        public BluetoothConnectionStatus ConnectionStatus { get; private set; } = BluetoothConnectionStatus.Connected;

        public event TypedEventHandler<BluetoothLEDevice, object>? ConnectionStatusChanged;

        public DeviceInformation DeviceInformation { get; }

        public BluetoothDeviceId BluetoothDeviceId { get; }

        /// <summary>The device with this address, or null when none is in range.</summary>
        public static IAsyncOperation<BluetoothLEDevice?> FromBluetoothAddressAsync(ulong bluetoothAddress) =>
            AsyncOperation<BluetoothLEDevice?>.Done(SimDevice.Find(bluetoothAddress) is { } sim ? new BluetoothLEDevice(sim) : null);

        /// <summary>
        /// cacheMode is ignored and the one service comes back at once; on Windows, Uncached asks
        /// the device itself and can fail.
        /// </summary>
        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesAsync(BluetoothCacheMode cacheMode) =>
            AsyncOperation<GattDeviceServicesResult>.Done(new GattDeviceServicesResult([_service]));

        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid, BluetoothCacheMode cacheMode) =>
            AsyncOperation<GattDeviceServicesResult>.Done(new GattDeviceServicesResult(_service.Uuid == serviceUuid ? [_service] : []));

        /// <summary>Closing drops the link: the status turns Disconnected and ConnectionStatusChanged is raised.</summary>
        public void Dispose()
        {
            if (ConnectionStatus == BluetoothConnectionStatus.Disconnected) return;
            ConnectionStatus = BluetoothConnectionStatus.Disconnected;
            ConnectionStatusChanged?.Invoke(this, null!);
        }
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEScanningMode { Active = 1 }

    public sealed class BluetoothLEAdvertisement
    {
        internal BluetoothLEAdvertisement(string localName, Guid service)
        {
            LocalName = localName;
            ServiceUuids = [service];
        }

        public string LocalName { get; }

        public IList<Guid> ServiceUuids { get; }
    }

    public sealed class BluetoothLEAdvertisementReceivedEventArgs
    {
        internal BluetoothLEAdvertisementReceivedEventArgs(SimDevice sim)
        {
            Advertisement = new BluetoothLEAdvertisement(sim.Name, sim.Service);
            BluetoothAddress = sim.Address;
            RawSignalStrengthInDBm = sim.Rssi;
        }

        public BluetoothLEAdvertisement Advertisement { get; }

        public ulong BluetoothAddress { get; }

        public short RawSignalStrengthInDBm { get; }
    }

    /// <summary>While started, every device in range advertises about once a second.</summary>
    public sealed class BluetoothLEAdvertisementWatcher
    {
        private Timer? _timer;

        public BluetoothLEScanningMode ScanningMode { get; set; }

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs>? Received;

        public void Start()
        {
            // ScanningMode is ignored: a timer reports every device in range after 100 ms and then
            // each second, unlike Windows, where Received follows the advertisements the radio
            // actually picks up.
            _timer ??= new Timer(_ =>
            {
                foreach (var sim in SimDevice.InRange())
                    Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs(sim));
            }, null, 100, 1000);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    [Flags]
    public enum GattCharacteristicProperties : uint { WriteWithoutResponse = 4, Write = 8, Notify = 16 }

    public enum GattCommunicationStatus { Success, Unreachable }

    public enum GattWriteOption { WriteWithResponse, WriteWithoutResponse }

    public enum GattClientCharacteristicConfigurationDescriptorValue { Notify = 1 }

    public sealed class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult(IReadOnlyList<GattDeviceService> services) => Services = services;

        /// <summary>
        /// Always Success in this stub; on Windows the result can also be Unreachable, AccessDenied
        /// or ProtocolError.
        /// </summary>
        public GattCommunicationStatus Status => GattCommunicationStatus.Success;

        public IReadOnlyList<GattDeviceService> Services { get; }
    }

    public sealed class GattDeviceService : IDisposable
    {
        private readonly IReadOnlyList<GattCharacteristic> _characteristics;

        internal GattDeviceService(Guid uuid, IReadOnlyList<GattCharacteristic> characteristics)
        {
            Uuid = uuid;
            _characteristics = characteristics;
        }

        public Guid Uuid { get; }

        public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsAsync(BluetoothCacheMode cacheMode) =>
            AsyncOperation<GattCharacteristicsResult>.Done(new GattCharacteristicsResult(_characteristics));

        /// <summary>The service holds nothing of its own; the device's Dispose ends the link.</summary>
        public void Dispose()
        {
        }
    }

    public sealed class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult(IReadOnlyList<GattCharacteristic> characteristics) => Characteristics = characteristics;

        public GattCommunicationStatus Status => GattCommunicationStatus.Success;

        public IReadOnlyList<GattCharacteristic> Characteristics { get; }
    }

    public sealed class GattWriteResult
    {
        internal GattWriteResult(GattCommunicationStatus status) => Status = status;

        public GattCommunicationStatus Status { get; }

        public byte? ProtocolError => null;
    }

    public sealed class GattValueChangedEventArgs
    {
        internal GattValueChangedEventArgs(IBuffer value) => CharacteristicValue = value;

        public IBuffer CharacteristicValue { get; }
    }

    public sealed class GattCharacteristic
    {
        private readonly BluetoothLEDevice _device;
        private bool _notifying;

        internal GattCharacteristic(BluetoothLEDevice device, Guid uuid, GattCharacteristicProperties properties)
        {
            _device = device;
            Uuid = uuid;
            CharacteristicProperties = properties;
        }

        /// <summary>What the device does with a write to this characteristic.</summary>
        internal Action<byte[]>? Written { get; set; }

        public Guid Uuid { get; }

        public GattCharacteristicProperties CharacteristicProperties { get; }

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs>? ValueChanged;

        public IAsyncOperation<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(
            GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            // Only a flag is set and Success is returned; Windows writes the descriptor on the
            // device, and that write can fail. Any value other than Notify turns notifications
            // off.
            _notifying = clientCharacteristicConfigurationDescriptorValue == GattClientCharacteristicConfigurationDescriptorValue.Notify;
            return AsyncOperation<GattCommunicationStatus>.Done(GattCommunicationStatus.Success);
        }

        public IAsyncOperation<GattWriteResult> WriteValueWithResultAsync(IBuffer value, GattWriteOption writeOption)
        {
            if (_device.ConnectionStatus != BluetoothConnectionStatus.Connected)
                return AsyncOperation<GattWriteResult>.Done(new GattWriteResult(GattCommunicationStatus.Unreachable));
            // writeOption is ignored, so writes with and without response act alike, and only this
            // stub's ByteBuffer is accepted, where Windows takes any IBuffer.
            Written?.Invoke(((ByteBuffer)value).Data);
            return AsyncOperation<GattWriteResult>.Done(new GattWriteResult(GattCommunicationStatus.Success));
        }

        /// <summary>The device sends a notification; it arrives only while notifications are on.</summary>
        internal void Notify(byte[] data)
        {
            if (_notifying && _device.ConnectionStatus == BluetoothConnectionStatus.Connected)
                ValueChanged?.Invoke(this, new GattValueChangedEventArgs(new ByteBuffer(data)));
        }
    }

    public sealed class GattSession : IDisposable
    {
        private GattSession()
        {
        }

        public bool MaintainConnection { get; set; }

        /// <summary>
        /// Fixed at 247 here; on Windows this size is negotiated with the device.
        /// </summary>
        public ushort MaxPduSize => 247;

        /// <summary>
        /// The id is not checked; any id gives a new session.
        /// </summary>
        public static IAsyncOperation<GattSession> FromDeviceIdAsync(BluetoothDeviceId deviceId) =>
            AsyncOperation<GattSession>.Done(new GattSession());

        public void Dispose() => MaintainConnection = false;
    }
}

namespace Windows.Devices.Enumeration
{
    public sealed class DeviceInformation
    {
        internal DeviceInformation(string id, IReadOnlyDictionary<string, object> properties)
        {
            Id = id;
            Properties = properties;
        }

        public string Id { get; }

        public IReadOnlyDictionary<string, object> Properties { get; }

        /// <summary>The device with this id; of the asked properties only the signal strength is known.</summary>
        public static IAsyncOperation<DeviceInformation> CreateFromIdAsync(string deviceId, IEnumerable<string> additionalProperties)
        {
            const string signal = "System.Devices.Aep.SignalStrength";
            var props = new Dictionary<string, object>();
            var sim = SimDevice.InRange().FirstOrDefault(d => "BluetoothLE#" + d.Text == deviceId);
            if (sim is not null && additionalProperties.Contains(signal)) props[signal] = (int)sim.Rssi;
            return AsyncOperation<DeviceInformation>.Done(new DeviceInformation(deviceId, props));
        }
    }
}
