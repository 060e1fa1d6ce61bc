// Stand-in for the Windows Bluetooth LE and device-enumeration API (WinRT), which this machine
// cannot have. It reads and pairs the peripherals of the stand-in radio (Bluetooth.GATT.StandInRadio).
// Only what src/ calls.
using System;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using StandInRadio = global::Bluetooth.GATT.StandInRadio;

namespace Windows.Foundation
{
    /// <summary>A pending WinRT result.</summary>
    public class AsyncOperation<TResult>
    {
        readonly Task<TResult> task;
        internal AsyncOperation(Task<TResult> task) => this.task = task;
        public Task<TResult> AsTask() => task;
    }
}

namespace Windows.Devices.Enumeration
{
    public enum DevicePairingKinds { None }

    /// <summary>
    /// Windows defines more statuses than these two, AlreadyPaired among them.
    /// </summary>
    public enum DevicePairingResultStatus { Paired, Failed }

    public class DeviceThumbnail { }

    public class DevicePairingResult
    {
        internal DevicePairingResult(DevicePairingResultStatus status) => Status = status;
        public DevicePairingResultStatus Status { get; }
    }

    public class DevicePairingRequestedEventArgs
    {
        internal bool Accepted { get; private set; }
        public void Accept() => Accepted = true;
    }

    public class DeviceInformationCustomPairing
    {
        readonly string deviceId;
        internal DeviceInformationCustomPairing(string deviceId) => this.deviceId = deviceId;

        public event Action<DeviceInformationCustomPairing, DevicePairingRequestedEventArgs> PairingRequested;

        /// <summary>Raises PairingRequested; the peripheral is paired only if a handler accepts.</summary>
        public AsyncOperation<DevicePairingResult> PairAsync(DevicePairingKinds kinds)
        {
            var args = new DevicePairingRequestedEventArgs();
            PairingRequested?.Invoke(this, args);
            // A peripheral that is already paired gives Paired in this stub, where Windows reports
            // AlreadyPaired; the kinds argument is ignored here.
            var paired = args.Accepted && StandInRadio.SetPaired(deviceId, true) != "Failed";
            return new AsyncOperation<DevicePairingResult>(Task.FromResult(new DevicePairingResult(paired ? DevicePairingResultStatus.Paired : DevicePairingResultStatus.Failed)));
        }
    }

    public class DeviceInformationPairing
    {
        readonly string deviceId;

        internal DeviceInformationPairing(string deviceId)
        {
            this.deviceId = deviceId;
            Custom = new DeviceInformationCustomPairing(deviceId);
        }

        public bool IsPaired => StandInRadio.Find(deviceId)?.IsPaired ?? false;
        public DeviceInformationCustomPairing Custom { get; }
    }

    public class DeviceInformation
    {
        internal DeviceInformation(string deviceId) => Pairing = new DeviceInformationPairing(deviceId);
        public DeviceInformationPairing Pairing { get; }
    }
}

namespace Windows.Devices.Bluetooth
{
    public class BluetoothLEDevice
    {
        BluetoothLEDevice(string deviceId) => DeviceInformation = new DeviceInformation(deviceId);

        /// <summary>The peripheral on the stand-in radio, or null for an unknown id.</summary>
        public static Task<BluetoothLEDevice> FromIdAsync(string deviceId) =>
            Task.FromResult(StandInRadio.Find(deviceId) == null ? null : new BluetoothLEDevice(deviceId));

        public DeviceInformation DeviceInformation { get; }
    }
}
