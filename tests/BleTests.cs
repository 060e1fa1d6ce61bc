using System.Collections.Concurrent;
using System.Reflection;
using Bluetooth.GATT;
using Connection.Class;
using Connection.Class.GATT;

namespace Connection.Tests
{
    public class BleTests
    {
        /// <summary>
        /// Returns a new dictionary on each call. The 180f service is one the settings never name,
        /// so the Claims check shows that every service is reported.
        /// </summary>
        static Dictionary<string, List<string>> Services() => new Dictionary<string, List<string>>
        {
            ["fff0"] = new List<string> { "fff1", "fff2" },
            ["180f"] = new List<string> { "2a19" },
        };

        /// <summary>
        /// VID and PID 0 match no bridge. The 20 is the chunk length that the send test checks its
        /// writes against.
        /// </summary>
        static Variable Settings(string write = "fff2", string listen = "fff1") =>
            new Variable(USB.BaudRate.BaudRate9600, 0, 0, new Variable.BLE_Information("Meter", "fff0", listen, write, 20));

        [Fact]
        public async Task ScannerForwardsTheWatcherEventsOfPeripheralsMatchingTheFilter()
        {
            var added = new BlockingCollection<WatcherDevice>();
            var updated = new BlockingCollection<WatcherDevice>();
            var removed = new BlockingCollection<WatcherDevice>();
            var enumeration = new BlockingCollection<string>();
            var signals = new BlockingCollection<Dictionary<ulong, int>>();
            EventHandler<DeviceAddedEventArgs> onAdded = (s, e) => added.Add(e.Device);
            EventHandler<DeviceUpdatedEventArgs> onUpdated = (s, e) => updated.Add(e.Device);
            EventHandler<DeviceRemovedEventArgs> onRemoved = (s, e) => removed.Add(e.Device);
            EventHandler<object> onCompleted = (s, e) => enumeration.Add("completed");
            EventHandler<object> onStopped = (s, e) => enumeration.Add("stopped");
            EventHandler<Dictionary<ulong, int>> onSignal = (s, e) => signals.Add(e);
            BLE_Scanner.DeviceAdded += onAdded;
            BLE_Scanner.DeviceUpdated += onUpdated;
            BLE_Scanner.DeviceRemoved += onRemoved;
            BLE_Scanner.DeviceEnumerationCompleted += onCompleted;
            BLE_Scanner.DeviceEnumerationStopped += onStopped;
            BLE_Scanner.SignalStrengthUpdated += onSignal;
            try
            {
                // Before any InitScan, StartScan must throw with the message "InitScan".
                Assert.Equal("InitScan", Assert.Throws<NotImplementedException>(BLE_Scanner.StartScan).Message);
                StandInRadio.Add(new StandInPeripheral("scan-1", "Scan Meter", 0xA1, -40, Services()));
                StandInRadio.Add(new StandInPeripheral("scan-2", "Other Meter", 0xA2, -70, Services()));

                // The 50 ms is the signal-strength interval; the first reading must hold only
                // scan-1's address, mapped to -40.
                BLE_Scanner.InitScan(new List<string> { "Scan" }, 50);
                BLE_Scanner.StartScan();

                var found = added.Next();
                Assert.Equal(("scan-1", "Scan Meter", 0xA1ul, -40), (found.Id, found.Name, found.Address, found.SignalStrength));
                Assert.Equal("completed", enumeration.Next());
                Assert.Empty(added);
                Assert.Equal(new Dictionary<ulong, int> { [0xA1] = -40 }, signals.Next());

                // Pairing changes the peripheral on the radio, and the scan must pass this on as
                // an update with IsPaired true.
                Assert.Equal("Paired", (await PairingHelper.PairDeviceAsync("scan-1")).Status);
                Assert.True(updated.Next().IsPaired);
                StandInRadio.Remove("scan-1");
                Assert.Equal("scan-1", removed.Next().Id);
                // A peripheral added while the scan runs must be reported without restarting the
                // scan.
                StandInRadio.Add(new StandInPeripheral("scan-3", "Scan Meter 3", 0xA3, -60, Services()));
                Assert.Equal("scan-3", added.Next().Id);

                BLE_Scanner.InitScan(new List<string> { "Other" }, 50);
                StandInRadio.Add(new StandInPeripheral("scan-4", "Scan Meter 4", 0xA4, -60, Services()));
                BLE_Scanner.StartScan();
                // Of the peripherals still on the radio, only "Other Meter" contains "Other", so
                // scan-2 is the single one enumerated.
                Assert.Equal("scan-2", added.Next().Id);
                Assert.Equal("completed", enumeration.Next());
                BLE_Scanner.StopScan();
                Assert.Equal("stopped", enumeration.Next());
                Assert.Empty(added);
            }
            finally
            {
                // The scan was already stopped on the normal path; the watcher's Stop returns
                // early when not running, so this second stop does nothing then.
                BLE_Scanner.StopScan();
                BLE_Scanner.DeviceAdded -= onAdded;
                BLE_Scanner.DeviceUpdated -= onUpdated;
                BLE_Scanner.DeviceRemoved -= onRemoved;
                BLE_Scanner.DeviceEnumerationCompleted -= onCompleted;
                BLE_Scanner.DeviceEnumerationStopped -= onStopped;
                BLE_Scanner.SignalStrengthUpdated -= onSignal;
            }
        }

        [Fact]
        public async Task PairingHelperPairsAndUnpairsAKnownPeripheralAndFailsAnUnknownId()
        {
            StandInRadio.Add(new StandInPeripheral("pair-1", "Pair Meter", 0xB1, -50, Services()));

            Assert.False(await PairingHelper.IsPair("pair-1"));
            // Status texts come from the radio's SetPaired: pairing twice gives AlreadyPaired, and
            // unpairing twice gives AlreadyUnpaired.
            Assert.Equal("Paired", (await PairingHelper.PairDeviceAsync("pair-1")).Status);
            Assert.True(await PairingHelper.IsPair("pair-1"));
            Assert.Equal("AlreadyPaired", (await PairingHelper.PairDeviceAsync("pair-1")).Status);
            Assert.Equal("Unpaired", (await PairingHelper.UnpairDeviceAsync("pair-1")).Status);
            Assert.False(await PairingHelper.IsPair("pair-1"));
            Assert.Equal("AlreadyUnpaired", (await PairingHelper.UnpairDeviceAsync("pair-1")).Status);

            // An unknown id gives Failed both ways, and IsPair falls back to false.
            Assert.Equal("Failed", (await PairingHelper.PairDeviceAsync("no-such-id")).Status);
            Assert.Equal("Failed", (await PairingHelper.UnpairDeviceAsync("no-such-id")).Status);
            Assert.False(await PairingHelper.IsPair("no-such-id"));
        }

        [Fact]
        public async Task ConnectWithBleNeedsPairingMapsTheClaimsAndRaisesOneDisconnectWhenOutOfRange()
        {
            StandInRadio.Add(new StandInPeripheral("ble-connect", "Connect Meter", 0xC1, -45, Services()));
            var connection = Behind.Ble(Settings());
            var links = Behind.Links(connection);
            try
            {
                var unknown = await connection.ConnectWithBLE("no-such-id");
                Assert.Equal((false, "Device not found"), (unknown.Complete, unknown.Message));
                var refused = await connection.ConnectWithBLE("ble-connect");
                Assert.Equal((false, "Device has not Paired"), (refused.Complete, refused.Message));
                Assert.Empty(links);

                // TryToPair pairs the peripheral before connecting, and the pairing stays in place
                // after the call.
                var result = await connection.ConnectWithBLE("ble-connect", TryToPair: true);
                Assert.True(result.Complete);
                Assert.True(await PairingHelper.IsPair("ble-connect"));
                Assert.Equal(Services(), result.Claims);
                Assert.Equal("connected", links.Next());
                Assert.True(connection.Connected);
                Assert.Equal("ble-connect", connection.DevicePath);

                Assert.True(await connection.DisconnectWithBLE());
                Assert.Equal("disconnected", links.Next());
                Assert.False(connection.Connected);

                Assert.True((await connection.ConnectWithBLE("ble-connect")).Complete);
                Assert.Equal("connected", links.Next());
                // Going out of range drops each monitor on the peripheral with notification, and
                // the connection must report exactly one disconnect.
                StandInRadio.SetInRange("ble-connect", false);
                Assert.Equal("disconnected", links.Next());
                Assert.False(connection.Connected);
                StandInRadio.SetInRange("ble-connect", true);
                StandInRadio.SetInRange("ble-connect", false);
                Assert.Empty(links);

                StandInRadio.SetInRange("ble-connect", true);
                // fff9 is not in fff0, so the connect fails with no claims and no link event.
                connection.Settings = Settings(listen: "fff9");
                var unheard = await connection.ConnectWithBLE("ble-connect");
                Assert.Equal((false, "Characteristic fff9 not found"), (unheard.Complete, unheard.Message));
                Assert.Empty(unheard.Claims);
                Assert.False(connection.Connected);
                Assert.Empty(links);

                connection.Settings = Settings();
                Assert.True((await connection.ConnectWithBLE("ble-connect")).Complete);
                Assert.Equal("connected", links.Next());
            }
            finally
            {
                connection.Dispose();
            }
        }

        [Fact]
        public async Task BleSendGoesOutInPackageLengthChunksAndAFailedWriteStopsTheRest()
        {
            StandInRadio.Add(new StandInPeripheral("ble-send", "Send Meter", 0xD1, -40, Services(), isPaired: true));
            var connection = Behind.Ble(Settings());
            var writes = new List<string>();
            connection.OnSendRaw += writes.Add;
            var message = TestConnection.Packet(0x31, 3, Enumerable.Range(0, 42).Select(i => (byte)(i * 3)).ToArray());
            var chunks = message.Array[0].Chunk(20).Select(Connection.ToHexString).ToArray();
            try
            {
                Assert.True((await connection.ConnectWithBLE("ble-send")).Complete);

                var (ok, reply) = connection.SendMessage(message);

                Assert.True(ok);
                Assert.Equal(message.Array[0].Skip(3), (byte[])reply.Data);
                // Every chunk is logged as "Write:" plus its hex, in order.
                Assert.Equal(chunks.Select(c => "Write:" + c), writes);
                Assert.Equal(new[] { 20, 20, 5 }, message.Array[0].Chunk(20).Select(c => c.Length));

                connection.Settings = Settings(write: "missing");
                writes.Clear();
                var (failed, none) = connection.SendMessage(message, retry: 1);
                Assert.False(failed);
                Assert.Null(none.Data);
                // The first chunk is tried and fails, and the two later chunks are never written.
                Assert.Equal(new[] { "Write:" + chunks[0], "Write failed:" + chunks[0] }, writes);
            }
            finally
            {
                connection.Dispose();
            }
        }

        [Fact]
        public async Task KeepAliveRunsWhenIdleButNotWhileSendingAndStopsOnDispose()
        {
            StandInRadio.Add(new StandInPeripheral("ble-keep", "Keep Meter", 0xE1, -40, Services(), isPaired: true));
            var connection = Behind.Ble(Settings(), keepConnection: true);
            try
            {
                Assert.True((await connection.ConnectWithBLE("ble-keep")).Complete);
                Assert.True(connection.SendMessage(TestConnection.Packet(0x41, 4, 1)).Item1);
                // After a send, the idle connection must produce a keep-alive within 5 seconds.
                Assert.True(connection.KeepAlives.Wait(5000));

                // The reply claims 200 data bytes and brings one, so the send waits two windows.
                var start = TestConnection.Clock.Elapsed;
                Assert.False(connection.SendMessage(new Message(0x42, new byte[] { 0x42, 4, 200, 1 }), retry: 1, timeout: 400).Item1);
                var end = TestConnection.Clock.Elapsed;
                // Two 400 ms windows come to 800 ms, and the 700 to 2000 ms range leaves slack for
                // timing.
                Assert.InRange((end - start).TotalMilliseconds, 700, 2000);
                // Keep-alives are allowed in the first 150 ms after the send starts; none may fall
                // later while the send runs.
                Assert.DoesNotContain(connection.KeepAliveTimes, t => t > start + TimeSpan.FromMilliseconds(150) && t < end);
                var after = connection.KeepAliveTimes.Count;
                // Once the send is over, keep-alives must resume.
                Assert.True(SpinWait.SpinUntil(() => connection.KeepAliveTimes.Count > after, 5000));

                connection.Dispose();
                // Consumes every keep-alive signalled before the dispose; after that, none may
                // come within 500 ms.
                while (connection.KeepAlives.Wait(0)) { }
                Assert.False(connection.KeepAlives.Wait(500));
            }
            finally
            {
                // Reached after the Dispose above on the normal path, so this test expects a
                // second Dispose to be harmless.
                connection.Dispose();
            }
        }

        [Fact]
        public void KeepConnectWithTheDefaultConnectionKeepWaitsUntilDispose()
        {
            const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
            var connection = Behind.Ble(Settings());
            // What a connection has when its InitBLE sets no ConnectionKeep. KeepConnect runs on
            // this thread, so a fault in it fails this test instead of ending the run.
            typeof(Connection).GetProperty("ConnectionKeep", Private).SetValue(connection, new ConnectionKeep(TimeSpan.MaxValue, null));
            typeof(Connection).GetMethod("KeepConnect", Private).Invoke(connection, null);
            connection.Dispose();
        }
    }
}
