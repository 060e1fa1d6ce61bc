using Connection.Class;
using Connection.USB;
using UsbHid;

namespace Connection.Tests
{
    public class HidTests
    {
        [Fact]
        public void WatcherBindsPluggedBridgesByVidPidAndBindsOneAgainAfterUnplug()
        {
            // Both bridges share one VID/PID. Binding first to "hid-c" leaves "hid-a" for second.
            StandInBus.Plug("hid-a", 0x10C4, 0xEA80);
            StandInBus.Plug("hid-c", 0x10C4, 0xEA80);
            var first = Behind.Hid(new Variable(BaudRate.BaudRate115200, 0x10C4, 0xEA80));
            // The primary settings of second match no plugged device, so second binds through its
            // second Variable and uses that baud.
            var second = Behind.Hid(new Variable(BaudRate.BaudRate9600, 0x1111, 0x2222), new Variable(BaudRate.BaudRate9600, 0x10C4, 0xEA80));
            var firstLinks = Behind.Links(first);
            var secondLinks = Behind.Links(second);
            try
            {
                first.BoundDevicePath = "hid-c";
                first.InitDeviceWatcher();
                Assert.Equal("connected", firstLinks.Next());
                Assert.True(first.Connected);
                Assert.Equal("hid-c", first.DevicePath);
                // Connecting writes the settings' baud preset as the device's feature report.
                Assert.Equal(BaudRate.BaudRate115200, StandInBus.LastFeature("hid-c"));

                second.InitDeviceWatcher();
                Assert.Equal("connected", secondLinks.Next());
                Assert.Equal("hid-a", second.DevicePath);
                Assert.Equal(BaudRate.BaudRate9600, StandInBus.LastFeature("hid-a"));

                // Unplugging raises disconnected. Replugging the same path binds first to it again
                // and leaves second untouched.
                StandInBus.Unplug("hid-c");
                Assert.Equal("disconnected", firstLinks.Next());
                Assert.False(first.Connected);
                StandInBus.Plug("hid-c", 0x10C4, 0xEA80);
                Assert.Equal("connected", firstLinks.Next());
                Assert.Equal("hid-c", first.DevicePath);
                Assert.Equal("hid-a", second.DevicePath);
            }
            finally
            {
                first.Dispose();
                second.Dispose();
                StandInBus.Unplug("hid-a");
                StandInBus.Unplug("hid-c");
            }
        }

        [Fact]
        public async Task SendMessageGetsTheLoopedBackReplyResolvedByTheDerivedConnection()
        {
            var connection = Behind.Hid(new Variable(BaudRate.BaudRate115200, 0x2222, 0x3333));
            var links = Behind.Links(connection);
            var writes = new List<string>();
            var sent = new List<byte[]>();
            var reports = new List<byte[]>();
            var replies = new List<Command>();
            connection.OnSendRaw += writes.Add;
            connection.OnOriginDataSend += (time, data) => sent.Add(data);
            connection.OnOriginDataReceived += (time, data) => reports.Add(data);
            connection.OnReceived += replies.Add;
            var data = Enumerable.Range(0, 27).Select(i => (byte)(i * 7)).ToArray();
            var message = TestConnection.Packet(0x21, 2, data);
            try
            {
                // With no device bound, SendMessage returns false and an empty Command, and
                // nothing is written.
                var (unsent, empty) = connection.SendMessage(message);
                Assert.False(unsent);
                Assert.Equal(0, empty.CMD);
                Assert.Null(empty.Data);
                Assert.Empty(writes);

                // 16-byte reports carry 2 header bytes and up to 14 payload bytes, so the 30-byte
                // packet (3 + 27) comes back as 14, 14 and 2.
                StandInBus.Plug("hid-send", 0x2222, 0x3333, 16);
                connection.InitDeviceWatcher();
                Assert.Equal("connected", links.Next());
                // Cleared so only the message's own bytes are counted.
                sent.Clear();

                var (ok, reply) = connection.SendMessage(message);

                Assert.True(ok);
                Assert.Equal(0x21, reply.CMD);
                Assert.Equal(2, reply.Device);
                Assert.Equal(data, (byte[])reply.Data);
                Assert.Equal(new[] { "Write:" + Connection.ToHexString(message.Array[0]) }, writes);
                Assert.Equal(message.Array[0], Assert.Single(sent));
                Assert.Equal(new[] { 14, 14, 2 }, reports.Select(r => (int)r[1]));
                Assert.All(reports, r => Assert.Equal(16, r.Length));
                Assert.Same(reply, Assert.Single(replies));

                replies.Clear();
                // No reply matches the filter: each of the 2 attempts raises OnReceived, and the
                // last reply is returned with false.
                var (matched, last) = connection.SendMessage(message, c => c.Device == 9, retry: 2);
                Assert.False(matched);
                Assert.Equal(2, replies.Count);
                Assert.Equal(2, last.Device);

                var (asyncOk, asyncReply) = await connection.SendMessageAsync(message);
                Assert.True(asyncOk);
                Assert.Equal(data, (byte[])asyncReply.Data);

                replies.Clear();
                connection.SendMessageforExtralUsbCommand(TestConnection.Packet(0x22, 5, 1, 2));
                Assert.Equal(new byte[] { 1, 2 }, (byte[])Assert.Single(replies).Data);
            }
            finally
            {
                connection.Dispose();
                StandInBus.Unplug("hid-send");
            }
        }

        [Fact]
        public void DisposeReleasesTheBoundPathToAnotherConnection()
        {
            StandInBus.Plug("hid-shared", 0x3333, 0x4444);
            var holder = Behind.Hid(new Variable(BaudRate.BaudRate9600, 0x3333, 0x4444));
            var waiting = Behind.Hid(new Variable(BaudRate.BaudRate19200, 0x3333, 0x4444));
            var holderLinks = Behind.Links(holder);
            var waitingLinks = Behind.Links(waiting);
            try
            {
                holder.InitDeviceWatcher();
                Assert.Equal("connected", holderLinks.Next());
                waiting.InitDeviceWatcher();
                // Only one device exists and it is taken, so waiting stays unlinked until holder
                // lets go.
                Assert.False(waitingLinks.TryTake(out _, 500));

                holder.Dispose();

                Assert.Equal("disconnected", holderLinks.Next());
                Assert.Equal("connected", waitingLinks.Next());
                Assert.Equal("hid-shared", waiting.DevicePath);
                Assert.Equal(BaudRate.BaudRate19200, StandInBus.LastFeature("hid-shared"));
                // Disposing twice raises nothing more.
                Assert.Empty(holderLinks);
            }
            finally
            {
                holder.Dispose();
                waiting.Dispose();
                StandInBus.Unplug("hid-shared");
            }
        }

        [Fact]
        public async Task AnUnlinkedHidConnectionRefusesBleDisconnectAndDisposesSilently()
        {
            var connection = Behind.Hid(new Variable(BaudRate.BaudRate9600, 0x4444, 0x5555));
            var links = Behind.Links(connection);

            var refusal = await Assert.ThrowsAsync<Exception>(() => connection.DisconnectWithBLE());
            connection.Dispose();

            // An unlinked HID connection refuses the BLE call, and disposing it raises no events.
            Assert.Equal("Connection type does not BLE", refusal.Message);
            Assert.Empty(links);
        }
    }
}
