/*
 * Holds plain data types passed around the connection layer: a command record, a USB HID device
 * holder, a keep-alive schedule, and an outgoing message made of byte arrays with a send position.
 * The GATT namespace copies the Bluetooth.GATT schema and event types into local classes. Each
 * local class copies the fields of its source in a constructor, so callers work with these types
 * instead of the Bluetooth library's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Connection.Class
{
    /// <summary>
    /// Groups a command byte, a device byte and an untyped payload; nothing here checks what type
    /// the payload is.
    /// </summary>
    public class Command
    {
        public byte CMD { get; set; }
        public byte Device { get; set; }
        public object Data { get; set; }
    }

    public class ConnectedDevice
    {
        public ConnectedDevice(UsbHid.UsbHidDevice UsbHidDevice)
        {
            this.UsbHidDevice = UsbHidDevice;
        }

        public UsbHid.UsbHidDevice UsbHidDevice { get; set; }
    }

    public class ConnectionKeep
    {
        /// <summary>
        /// Stores an interval and an async delegate; the setters are private, so both stay fixed
        /// once the object is constructed.
        /// </summary>
        public ConnectionKeep(TimeSpan frequency_KeepConnect, Func<Task> keepConnectMethod)
        {
            Frequency_KeepConnect = frequency_KeepConnect;
            KeepConnectMethod = keepConnectMethod;
        }

        /// <summary>
        /// 保持連線的頻率
        /// </summary>
        public TimeSpan Frequency_KeepConnect { get; private set; }

        /// <summary>
        /// 保持連線的方法
        /// </summary>
        public Func<Task> KeepConnectMethod { get; private set; }
    }

    public class Message : ICloneable
    {
        /// <summary>
        /// 追發送顧的指令
        /// </summary>
        public List<byte[]> Array { get; internal set; } = new List<byte[]>();
        /// <summary>
        /// Leaves Array as the empty list from its initializer, so a message built this way never
        /// has a null Array; Index starts at zero.
        /// </summary>
        public Message(byte command)
        {
            this.Command = command;
        }

        /// <summary>
        /// Copies the outer list, but the byte arrays themselves stay shared with the caller, so a
        /// later change to one of them shows up in this message. A null argument makes the List
        /// constructor throw ArgumentNullException.
        /// </summary>
        public Message(byte command, params byte[][] Array) : this(command)
        {
            this.Array = new List<byte[]>(Array);
        }

        /// <summary>
        /// Follows the same copying rule as the params overload: a new list holding the same array
        /// references.
        /// </summary>
        public Message(byte command, List<byte[]> Array) : this(command)
        {
            this.Array = new List<byte[]>(Array);
        }

        /// <summary>
        /// Builds a new outer list and clones each byte array, so editing the copy's bytes leaves
        /// the source untouched; Index is not carried over and starts at zero in the copy.
        /// </summary>
        public object Clone()
        {
            return new Message(Command, Array.Select(x => (byte[])x.Clone()).ToList());
        }

        /// <summary>
        /// Typed wrapper over Clone for callers that want a Message without casting.
        /// </summary>
        public Message DeepClone()
        {
            return (Message)Clone();
        }

        /// <summary>
        /// 指令傳送第幾個了
        /// </summary>
        public int Index { get; set; }
        /// <summary>
        /// 若為 AT，則第一碼為 ?。若為 ELM，則 AT 為第一碼。若為一般指令則當第一碼
        /// </summary>
        public byte Command { get; internal set; }
    }
}

namespace Connection.Class.GATT
{
    public class ConnectionResult
    {
        public ConnectionResult()
        {
        }

        /// <summary>
        /// The parameter names match the properties, hence the this. qualifiers.
        /// </summary>
        public ConnectionResult(bool Complete, string Message)
        {
            this.Complete = Complete;
            this.Message = Message;
        }

        /// <summary>
        /// 嘗試連線的結果
        /// </summary>
        public ConnectionResult(Bluetooth.GATT.Schema.ConnectionResult connectionResult)
        {
            // Copies each schema field one to one; Complete, Message and Claims keep their
            // defaults, so Claims is an empty dictionary rather than null.
            DeviceId = connectionResult.DeviceId;
            Name = connectionResult.Name;
            IsConnected = connectionResult.IsConnected;
            IsPaired = connectionResult.IsPaired;
            HasError = connectionResult.HasError;
            ErrorMessage = connectionResult.ErrorMessage;
        }

        public string DeviceId { get; set; }
        public string Name { get; set; }
        public bool IsConnected { get; set; }
        public bool? IsPaired { get; set; }
        public bool HasError { get; set; }
        public string ErrorMessage { get; set; }
        public bool Complete { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// 服務 UUID 對應其特徵 UUID
        /// </summary>
        public Dictionary<string, List<string>> Claims { get; set; } = new Dictionary<string, List<string>>();
    }

    public class DeviceAddedEventArgs
    {
        public DeviceAddedEventArgs()
        {
        }

        /// <summary>
        /// Wraps the event's device in a new WatcherDevice, so handlers see only local types; the
        /// removed and updated wrappers below do the same.
        /// </summary>
        public DeviceAddedEventArgs(Bluetooth.GATT.Events.DeviceAddedEventArgs e)
        {
            Device = new WatcherDevice(e.Device);
        }

        public WatcherDevice Device { get; set; }
    }

    public class DeviceRemovedEventArgs
    {
        public DeviceRemovedEventArgs(Bluetooth.GATT.Events.DeviceRemovedEventArgs e)
        {
            Device = new WatcherDevice(e.Device);
        }

        public WatcherDevice Device { get; set; }
    }

    public class DeviceUpdatedEventArgs
    {
        public DeviceUpdatedEventArgs(Bluetooth.GATT.Events.DeviceUpdatedEventArgs e)
        {
            Device = new WatcherDevice(e.Device);
        }

        public WatcherDevice Device { get; set; }
    }

    public class PairingResult
    {
        public PairingResult()
        {
        }

        public PairingResult(string Status)
        {
            this.Status = Status;
        }

        public string Status { get; set; }
    }

    public class WatcherDevice
    {
        public WatcherDevice()
        {
        }

        public WatcherDevice(Bluetooth.GATT.Schema.WatcherDevice watcherDevice)
        {
            Id = watcherDevice.Id;
            Address = watcherDevice.Address;
            IsEnabled = watcherDevice.IsEnabled;
            IsDefault = watcherDevice.IsDefault;
            Name = watcherDevice.Name;
            IsPaired = watcherDevice.IsPaired;
            IsConnected = watcherDevice.IsConnected;
            IsConnectable = watcherDevice.IsConnectable;
            Kind = watcherDevice.Kind;
            // Properties and DeviceThumbnail are assigned by reference, so this object and the
            // source share the same dictionary and thumbnail object.
            Properties = watcherDevice.Properties;
            DeviceThumbnail = watcherDevice.DeviceThumbnail;
            SignalStrength = watcherDevice.SignalStrength;
        }

        public string Id { get; set; }
        public ulong Address { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsDefault { get; set; }
        public string Name { get; set; }
        public bool IsPaired { get; set; }
        public bool IsConnected { get; set; }
        public bool IsConnectable { get; set; }
        public string Kind { get; set; }
        public Dictionary<string, object> Properties { get; set; }
        public Windows.Devices.Enumeration.DeviceThumbnail DeviceThumbnail { get; set; }
        public int SignalStrength { get; set; }
    }
}
