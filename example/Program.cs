// The library's example: a device's program derives its connection from Connection.Connection and
// uses the library against the stand-ins (a HID bridge and two BLE peripherals plugged in here).
using Connection;
using Connection.Class;

var services = new Dictionary<string, List<string>> { ["fff0"] = new List<string> { "fff1", "fff2" } };
// The VID 0x10C4 and PID 0xEA80 match the Meter's settings, so a VID/PID search finds this bridge;
// its reports are 64 bytes by default.
UsbHid.StandInBus.Plug("usb-bridge-1", 0x10C4, 0xEA80);
Bluetooth.GATT.StandInRadio.Add(new Bluetooth.GATT.StandInPeripheral("ble-meter-1", "Meter One", 0x0011223344A1, -48, services));
Bluetooth.GATT.StandInRadio.Add(new Bluetooth.GATT.StandInPeripheral("ble-meter-2", "Meter Two", 0x0011223344A2, -63, services));

try
{
    // The using declaration disposes the meter when the try block ends, including when
    // InitDeviceWatcher throws; any exception is printed and the example goes on to the scan.
    using var meter = new Meter();
    meter.InitDeviceWatcher();
}
catch (Exception refusal)
{
    Console.WriteLine($"Key check: {refusal.Message}");
}

BLE_Scanner.DeviceAdded += (sender, e) => Console.WriteLine($"Found {e.Device.Name} ({e.Device.Id}), signal {e.Device.SignalStrength} dBm");
BLE_Scanner.DeviceEnumerationCompleted += (sender, e) => Console.WriteLine("Scan: enumeration completed");
BLE_Scanner.InitScan();
BLE_Scanner.StartScan();
BLE_Scanner.StopScan();

Console.WriteLine($"ble-meter-1 paired: {await PairingHelper.IsPair("ble-meter-1")}");
Console.WriteLine($"Pair ble-meter-1: {(await PairingHelper.PairDeviceAsync("ble-meter-1")).Status}");
Console.WriteLine($"ble-meter-1 paired: {await PairingHelper.IsPair("ble-meter-1")}");
Console.WriteLine($"Unpair ble-meter-1: {(await PairingHelper.UnpairDeviceAsync("ble-meter-1")).Status}");
Console.WriteLine($"WinRT API support: {GlobalFunction.WinRT_API_Support}");

/// <summary>A meter's connection: each report carries one packet [CMD, Device, data...].</summary>
class Meter : Connection.Connection
{
    public override string InternalKey => "meter-licence-key";

    /// <summary>
    /// Going by the argument order the tests use, the BLE information is a name, the service fff0,
    /// the characteristic listened to (fff1) and the one written to (fff2).
    /// </summary>
    public override Variable Variable { get; } = new Variable(Connection.USB.BaudRate.BaudRate115200, 0x10C4, 0xEA80,
        new Variable.BLE_Information("Meter", "fff0", "fff1", "fff2"));

    /// <summary>
    /// Byte 1 is the payload length, so the report [0, 3, a, b, c, 0, ...] gives [a, b, c]; a
    /// length larger than the report takes only the bytes there are.
    /// </summary>
    protected override byte[] GetEffectiveByte(byte[] Bytes) => Bytes.Skip(2).Take(Bytes[1]).ToArray();

    protected override void Resolve(byte[] Bytes, AutoResetEvent ResolveEvent)
    {
        // The packet [0x31, 3, 7, 8] gives CMD 0x31, Device 3 and Data [7, 8]; a packet shorter
        // than two bytes throws IndexOutOfRangeException.
        command = new Command { CMD = Bytes[0], Device = Bytes[1], Data = Bytes.Skip(2).ToArray() };
        CallOnReceived(command);
        // Set comes last, so a thread released by the event finds command already assigned and the
        // handlers already run.
        ResolveEvent.Set();
    }
}
