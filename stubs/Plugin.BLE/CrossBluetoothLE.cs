// Stand-in for Plugin.BLE's CrossBluetoothLE and the phone's Bluetooth adapter. The trackers in range
// are those listed in PHONE/devices.json (PHONE is $PHONE_DIR, default ./phone), read afresh at each
// scan and each IsOn look; Tracker.cs answers their protocol.
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE
{
    public static class CrossBluetoothLE
    {
        static readonly Lazy<IBluetoothLE> _current = new(() => new BluetoothLE());

        public static IBluetoothLE Current => _current.Value;
    }

    class BluetoothLE : IBluetoothLE
    {
        /// <summary>
        /// Never raised in this stub, unlike Plugin.BLE, which raises it when the adapter's state
        /// changes; IsOn here just rereads devices.json on each look.
        /// </summary>
        public event EventHandler<BluetoothStateChangedArgs> StateChanged;

        public bool IsAvailable => true;

        public bool IsOn => TrackerFile.Load().On;

        public IAdapter Adapter { get; } = new Adapter();
    }

    class Adapter : IAdapter
    {
        readonly List<IDevice> _discovered = new();
        readonly List<IDevice> _connected = new();

        public event EventHandler<DeviceEventArgs> DeviceDiscovered;
        public event EventHandler<DeviceEventArgs> DeviceConnected;
        public event EventHandler ScanTimeoutElapsed;

        public int ScanTimeout { get; set; } = 10000;
        public ScanMode ScanMode { get; set; }

        public IReadOnlyList<IDevice> DiscoveredDevices
        {
            get { lock (_discovered) return _discovered.ToList(); }
        }

        public IReadOnlyList<IDevice> ConnectedDevices
        {
            get { lock (_connected) return _connected.ToList(); }
        }

        /// <summary>
        /// serviceUuids and allowDuplicatesKey are ignored in this stub, whereas Plugin.BLE hands
        /// them to the platform scan.
        /// </summary>
        public async Task StartScanningForDevicesAsync(Guid[] serviceUuids = null, Func<IDevice, bool> deviceFilter = null, bool allowDuplicatesKey = false, CancellationToken cancellationToken = default)
        {
            var file = TrackerFile.Load();
            var found = file.On ? file.Devices.Select(x => new Tracker(x)).Where(x => deviceFilter == null || deviceFilter(x)).ToList() : new List<Tracker>();
            lock (_discovered)
            {
                _discovered.Clear();
                _discovered.AddRange(found);
            }
            foreach (var tracker in found)
            {
                DeviceDiscovered?.Invoke(this, new DeviceEventArgs { Device = tracker });
            }
            await Task.Delay(ScanTimeout, cancellationToken);
            ScanTimeoutElapsed?.Invoke(this, EventArgs.Empty);
        }

        public async Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters = default, CancellationToken cancellationToken = default)
        {
            await Task.Delay(50, cancellationToken);
            lock (_connected)
            {
                if (!_connected.Contains(device))
                {
                    _connected.Add(device);
                }
            }
            DeviceConnected?.Invoke(this, new DeviceEventArgs { Device = device });
        }

        public Task DisconnectDeviceAsync(IDevice device)
        {
            lock (_connected)
            {
                _connected.Remove(device);
            }
            return Task.CompletedTask;
        }
    }
}
