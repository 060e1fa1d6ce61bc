// Stand-in for the Bluetooth.GATT library over the Windows Bluetooth LE API, and for the radio and
// peripherals behind it, which this machine cannot have. One radio in memory (StandInRadio) holds
// the peripherals that this file and the Windows stand-in both see; each peripheral is a loopback
// that notifies on the listened characteristic what is written to it. Only what src/ calls, plus
// StandInRadio to add, remove and move peripherals.
using Bluetooth.GATT.Events;
using Bluetooth.GATT.Exceptions;
using Bluetooth.GATT.Schema;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Bluetooth.GATT
{
    public class StandInPeripheral
    {
        /// <param name="services">service UUID to its characteristic UUIDs</param>
        public StandInPeripheral(string id, string name, ulong address, int signalStrength, Dictionary<string, List<string>> services, bool isPaired = false)
        {
            Id = id;
            Name = name;
            Address = address;
            SignalStrength = signalStrength;
            Services = services;
            IsPaired = isPaired;
        }

        public string Id { get; }
        public string Name { get; }
        public ulong Address { get; }
        public int SignalStrength { get; }
        public Dictionary<string, List<string>> Services { get; }
        public bool IsPaired { get; internal set; }
        public bool InRange { get; internal set; } = true;
        internal List<DataMonitor> Monitors { get; } = new List<DataMonitor>();
    }

    /// <summary>The stand-in radio: the peripherals both stand-ins see.</summary>
    public static class StandInRadio
    {
        internal static readonly object Lock = new object();
        static readonly List<StandInPeripheral> peripherals = new List<StandInPeripheral>();
        internal static event Action<StandInPeripheral> Added, Removed, Updated;

        public static void Add(StandInPeripheral peripheral)
        {
            lock (Lock) peripherals.Add(peripheral);
            Added?.Invoke(peripheral);
        }

        public static void Remove(string id)
        {
            var peripheral = Find(id);
            if (peripheral == null) return;
            SetInRange(id, false);
            lock (Lock) peripherals.Remove(peripheral);
            Removed?.Invoke(peripheral);
        }

        /// <summary>Out of range drops every DataMonitor connected to the peripheral.</summary>
        public static void SetInRange(string id, bool inRange)
        {
            var peripheral = Find(id);
            if (peripheral == null) return;
            DataMonitor[] dropped;
            lock (Lock)
            {
                peripheral.InRange = inRange;
                dropped = inRange ? new DataMonitor[0] : peripheral.Monitors.ToArray();
            }
            foreach (var monitor in dropped) monitor.Drop(true);
        }

        internal static StandInPeripheral Find(string id)
        {
            lock (Lock) return peripherals.FirstOrDefault(p => p.Id == id);
        }

        internal static List<StandInPeripheral> All()
        {
            lock (Lock) return peripherals.ToList();
        }

        /// <summary>Pairs or unpairs, giving the status text PairingHelper reports.</summary>
        internal static string SetPaired(string id, bool paired)
        {
            var peripheral = Find(id);
            if (peripheral == null) return "Failed";
            if (peripheral.IsPaired == paired) return paired ? "AlreadyPaired" : "AlreadyUnpaired";
            peripheral.IsPaired = paired;
            Updated?.Invoke(peripheral);
            return paired ? "Paired" : "Unpaired";
        }
    }

    public static class PublicFunction
    {
        /// <summary>The stand-in radio is always there.</summary>
        public static bool WinRT_API_Support => true;
    }

    public static class PairingHelper
    {
        public static Task<Schema.PairingResult> PairDeviceAsync(string deviceId) => Task.FromResult(new Schema.PairingResult(StandInRadio.SetPaired(deviceId, true)));

        public static Task<Schema.PairingResult> UnpairDeviceAsync(string deviceId) => Task.FromResult(new Schema.PairingResult(StandInRadio.SetPaired(deviceId, false)));

        public static Task<bool> IsPair(string deviceId) => Task.FromResult(StandInRadio.Find(deviceId)?.IsPaired ?? false);
    }

    public enum DeviceSelector { BluetoothLe }

    public class BLEDeviceWatcher : IDisposable
    {
        readonly List<string> filter;
        readonly uint signalStrengthInterval;
        Timer timer;
        bool disposed;

        public event EventHandler<Events.DeviceAddedEventArgs> DeviceAdded;
        public event EventHandler<Events.DeviceRemovedEventArgs> DeviceRemoved;
        public event EventHandler<Events.DeviceUpdatedEventArgs> DeviceUpdated;
        public event EventHandler<object> DeviceEnumerationCompleted;
        public event EventHandler<object> DeviceEnumerationStopped;
        /// <summary>Address to signal strength, every interval while running.</summary>
        public event EventHandler<Dictionary<ulong, int>> SignalStrengthUpdated;

        public BLEDeviceWatcher(DeviceSelector selector, List<string> filter, uint signalStrengthIntervalMs)
        {
            this.filter = filter;
            signalStrengthInterval = signalStrengthIntervalMs;
        }

        public bool Running { get; private set; }

        bool Matches(StandInPeripheral p) => filter == null || filter.Count == 0 || filter.Any(f => p.Name.Contains(f));

        void OnAdded(StandInPeripheral p) { if (Matches(p)) DeviceAdded?.Invoke(this, new Events.DeviceAddedEventArgs(new WatcherDevice(p))); }
        void OnRemoved(StandInPeripheral p) { if (Matches(p)) DeviceRemoved?.Invoke(this, new Events.DeviceRemovedEventArgs(new WatcherDevice(p))); }
        void OnUpdated(StandInPeripheral p) { if (Matches(p)) DeviceUpdated?.Invoke(this, new Events.DeviceUpdatedEventArgs(new WatcherDevice(p))); }

        /// <summary>Reports each peripheral present, then the enumeration completing.</summary>
        public void Start()
        {
            if (disposed) throw new GattException("The watcher has been disposed");
            Running = true;
            StandInRadio.Added += OnAdded;
            StandInRadio.Removed += OnRemoved;
            StandInRadio.Updated += OnUpdated;
            foreach (var p in StandInRadio.All()) OnAdded(p);
            DeviceEnumerationCompleted?.Invoke(this, null);
            timer = new Timer(_ => SignalStrengthUpdated?.Invoke(this, StandInRadio.All().Where(Matches).ToDictionary(p => p.Address, p => p.SignalStrength)),
                null, signalStrengthInterval, signalStrengthInterval);
        }

        public void Stop()
        {
            if (!Running) return;
            Running = false;
            StandInRadio.Added -= OnAdded;
            StandInRadio.Removed -= OnRemoved;
            StandInRadio.Updated -= OnUpdated;
            timer.Dispose();
            DeviceEnumerationStopped?.Invoke(this, null);
        }

        public void Dispose()
        {
            Stop();
            disposed = true;
        }
    }

    /// <summary>A GATT link to one peripheral, listening to one characteristic.</summary>
    public class DataMonitor : IDisposable
    {
        readonly ManualResetEventSlim connected = new ManualResetEventSlim(false);
        StandInPeripheral peripheral;

        public event Action<byte[]> OnDataReceived;
        public event EventHandler<ConnectionStatusChangedEventArgs> ConnectionStatusChanged;

        public DataMonitor(string deviceId)
        {
            DeviceID = deviceId;
        }

        public string DeviceID { get; }
        public bool IsConnected { get; private set; }
        public List<BluetoothGattService> BluetoothGattServices { get; } = new List<BluetoothGattService>();

        /// <param name="service">the service UUID to the characteristic UUID to listen to</param>
        public Task<Schema.ConnectionResult> ConnectAsync(Dictionary<string, List<string>> service)
        {
            var p = StandInRadio.Find(DeviceID);
            string missing = p == null ? $"Device {DeviceID} not found" : !p.InRange ? $"Device {DeviceID} is out of range" : null;
            foreach (var s in service)
                foreach (var c in s.Value)
                    missing = missing ?? (!p.Services.TryGetValue(s.Key, out var characteristics) ? $"Service {s.Key} not found"
                        : !characteristics.Contains(c) ? $"Characteristic {c} not found" : null);
            if (missing == null)
            {
                lock (StandInRadio.Lock) p.Monitors.Add(this);
                peripheral = p;
                BluetoothGattServices.Clear();
                BluetoothGattServices.AddRange(p.Services.Select(s => new BluetoothGattService(s.Key, s.Value)));
                IsConnected = true;
                connected.Set();
            }
            return Task.FromResult(new Schema.ConnectionResult
            {
                Complete = missing == null,
                Message = missing ?? "Connected",
                DeviceId = DeviceID,
                Name = p?.Name,
                IsConnected = IsConnected,
                IsPaired = p?.IsPaired,
                HasError = missing != null,
                ErrorMessage = missing,
            });
        }

        /// <summary>Loopback: what is written comes back through OnDataReceived as [0, length, payload...].</summary>
        public Task<bool> WriteDeviceInfoAsync(string service, string characteristic, byte[] data)
        {
            var p = peripheral;
            bool written = IsConnected && p.Services.TryGetValue(service, out var characteristics) && characteristics.Contains(characteristic);
            if (written)
                OnDataReceived?.Invoke(new byte[] { 0, (byte)data.Length }.Concat(data).ToArray());
            return Task.FromResult(written);
        }

        public void WaitForConnected() => connected.Wait();

        /// <param name="DeviceHasDisconnected">the caller already knows of the loss, so no ConnectionStatusChanged is raised</param>
        public Task<bool> DisconnectAsync(bool DeviceHasDisconnected)
        {
            var wasConnected = IsConnected;
            Drop(!DeviceHasDisconnected);
            return Task.FromResult(wasConnected);
        }

        internal void Drop(bool notify)
        {
            if (!IsConnected) return;
            IsConnected = false;
            connected.Reset();
            lock (StandInRadio.Lock) peripheral.Monitors.Remove(this);
            if (notify) ConnectionStatusChanged?.Invoke(this, new ConnectionStatusChangedEventArgs(false));
        }

        public void Dispose() => Drop(false);
    }
}

namespace Bluetooth.GATT.Events
{
    public class ConnectionStatusChangedEventArgs : EventArgs
    {
        public ConnectionStatusChangedEventArgs(bool isConnected) => IsConnected = isConnected;
        public bool IsConnected { get; }
    }

    public abstract class DeviceEventArgs : EventArgs
    {
        protected DeviceEventArgs(WatcherDevice device) => Device = device;
        public WatcherDevice Device { get; }
    }

    public class DeviceAddedEventArgs : DeviceEventArgs { public DeviceAddedEventArgs(WatcherDevice device) : base(device) { } }
    public class DeviceRemovedEventArgs : DeviceEventArgs { public DeviceRemovedEventArgs(WatcherDevice device) : base(device) { } }
    public class DeviceUpdatedEventArgs : DeviceEventArgs { public DeviceUpdatedEventArgs(WatcherDevice device) : base(device) { } }
}

namespace Bluetooth.GATT.Exceptions
{
    public class GattException : Exception
    {
        public GattException(string message) : base(message) { }
    }
}

namespace Bluetooth.GATT.Schema
{
    public class ConnectionResult
    {
        public bool Complete { get; set; }
        public string Message { get; set; }
        public string DeviceId { get; set; }
        public string Name { get; set; }
        public bool IsConnected { get; set; }
        public bool? IsPaired { get; set; }
        public bool HasError { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class PairingResult
    {
        public PairingResult(string status) => Status = status;
        public string Status { get; }
    }

    public class BluetoothGattService
    {
        public BluetoothGattService(string serviceUuid, IEnumerable<string> characteristicUuids)
        {
            ServiceUuid = serviceUuid;
            BluetoothGattCharacteristics = characteristicUuids.Select(c => new BluetoothGattCharacteristic(c)).ToList();
        }

        public string ServiceUuid { get; }
        public List<BluetoothGattCharacteristic> BluetoothGattCharacteristics { get; }
    }

    public class BluetoothGattCharacteristic
    {
        public BluetoothGattCharacteristic(string characteristicUuid) => CharacteristicUuid = characteristicUuid;
        public string CharacteristicUuid { get; }
    }

    /// <summary>A peripheral as the watcher reports it.</summary>
    public class WatcherDevice
    {
        internal WatcherDevice(StandInPeripheral p)
        {
            Id = p.Id;
            Address = p.Address;
            Name = p.Name;
            IsPaired = p.IsPaired;
            lock (StandInRadio.Lock) IsConnected = p.Monitors.Count > 0;
            IsConnectable = p.InRange;
            SignalStrength = p.SignalStrength;
        }

        public string Id { get; }
        public ulong Address { get; }
        public bool IsEnabled { get; } = true;
        public bool IsDefault { get; }
        public string Name { get; }
        public bool IsPaired { get; }
        public bool IsConnected { get; }
        public bool IsConnectable { get; }
        public string Kind { get; } = "AssociationEndpoint";
        public Dictionary<string, object> Properties { get; } = new Dictionary<string, object>();
        public Windows.Devices.Enumeration.DeviceThumbnail DeviceThumbnail { get; }
        public int SignalStrength { get; }
    }
}
