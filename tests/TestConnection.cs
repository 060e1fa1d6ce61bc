using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using Connection.Class;

// CheckKey counts refusals in static fields, and the stand-ins keep one bus and one radio.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Connection.Tests
{
    /// <summary>
    /// A device's connection as a program writes it. Its packets are [CMD, Device, data length,
    /// data...]; both stand-ins deliver them as [report id, length, payload...].
    /// </summary>
    public class TestConnection : Connection
    {
        public TestConnection() { }
        public TestConnection(string key, bool KeepConnection) : base(key, KeepConnection) { }

        /// <summary>
        /// The validator refuses this key, so normal construction always throws "Key Fail!" and
        /// tests build connections through Behind.
        /// </summary>
        public override string InternalKey => "a key the validator refuses";
        public Variable Settings;
        public Variable SecondSettings;
        public override Variable Variable => Settings;
        public override Variable Variable_Second => SecondSettings;
        public readonly SemaphoreSlim KeepAlives = new SemaphoreSlim(0);
        public readonly ConcurrentQueue<TimeSpan> KeepAliveTimes = new ConcurrentQueue<TimeSpan>();
        public static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();

        protected override void InitBLE()
        {
            // Every 100 ms the keep-alive records the time and releases the semaphore, so tests
            // can count the ticks and time them.
            ConnectionKeep = new ConnectionKeep(TimeSpan.FromMilliseconds(100), () =>
            {
                KeepAliveTimes.Enqueue(Clock.Elapsed);
                KeepAlives.Release();
                return Task.CompletedTask;
            });
        }

        /// <summary>
        /// Drops the report id and length byte. For [id, 14, ...] this keeps the 14 payload bytes.
        /// </summary>
        protected override byte[] GetEffectiveByte(byte[] Bytes) => Bytes.Skip(2).Take(Bytes[1]).ToArray();

        /// <summary>
        /// Packets span several reports. The total length is known once 3 bytes have arrived: 3 +
        /// data length, e.g. 3 + 27 = 30.
        /// </summary>
        protected override void Resolve(byte[] Bytes, AutoResetEvent ResolveEvent)
        {
            messageReceiced.AddRange(Bytes);
            if (messageLength == 0 && messageReceiced.Count >= 3)
                messageLength = 3 + messageReceiced[2];
            if (messageLength == 0 || messageReceiced.Count < messageLength)
                return;
            command = new Command { CMD = messageReceiced[0], Device = messageReceiced[1], Data = messageReceiced.GetRange(3, messageLength - 3).ToArray() };
            // State is reset before OnReceived, so a reply can start the next packet cleanly.
            messageReceiced.Clear();
            messageLength = 0;
            CallOnReceived(command);
            ResolveEvent.Set();
        }

        public static Message Packet(byte cmd, byte device, params byte[] data) =>
            new Message(cmd, new byte[] { cmd, device, (byte)data.Length }.Concat(data).ToArray());
    }

    public class KeylessConnection : TestConnection
    {
        public override string InternalKey => "";
    }

    /// <summary>
    /// Creates connections beginning behind the licence check: the constructor runs on an
    /// uninitialised object (so the field initializers run) and its refusal is caught; then only
    /// what the constructor body does after the check is done.
    /// </summary>
    public static class Behind
    {
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        static TestConnection Refused(params object[] args)
        {
            // No constructor runs here. Invoking one on this object runs the field initializers,
            // then throws at the key check.
            var connection = (TestConnection)RuntimeHelpers.GetUninitializedObject(typeof(TestConnection));
            // Argument types pick the overload: none gives the HID constructor, and (string, bool)
            // gives the BLE one.
            var constructor = typeof(TestConnection).GetConstructor(args.Select(a => a.GetType()).ToArray());
            var refusal = Assert.Throws<TargetInvocationException>(() => constructor.Invoke(connection, args));
            Assert.Equal("Key Fail!", refusal.InnerException.Message);
            ((System.Diagnostics.Stopwatch)typeof(Connection).GetProperty("Stopwatch", Private).GetValue(connection)).Start();
            return connection;
        }

        public static TestConnection Hid(Variable settings, Variable second = null)
        {
            var connection = Refused();
            connection.Settings = settings;
            connection.SecondSettings = second;
            return connection;
        }

        public static TestConnection Ble(Variable settings, bool keepConnection = false)
        {
            var connection = Refused("key", keepConnection);
            connection.Settings = settings;
            // ConnectionType 1 marks BLE; InitBLE and KeepConnect then do what the constructor
            // would.
            typeof(Connection).GetProperty(nameof(Connection.ConnectionType)).SetValue(connection, (byte)1);
            typeof(Connection).GetMethod("InitBLE", Private).Invoke(connection, null);
            if (keepConnection)
                Task.Factory.StartNew(() => typeof(Connection).GetMethod("KeepConnect", Private).Invoke(connection, null));
            return connection;
        }

        /// <summary>"connected" and "disconnected", in the order the connection raises them.</summary>
        public static BlockingCollection<string> Links(Connection connection)
        {
            // Handlers fire on other threads, so events are queued and can be awaited with a
            // timeout.
            var links = new BlockingCollection<string>();
            connection.OnConnected += () => links.Add("connected");
            connection.OnDisConnected += () => links.Add("disconnected");
            return links;
        }

        public static T Next<T>(this BlockingCollection<T> events)
        {
            Assert.True(events.TryTake(out var item, 5000), "nothing came within 5 s");
            return item;
        }
    }
}
