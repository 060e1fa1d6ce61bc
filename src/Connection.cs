/*
 * Keeps one device link open, either USB HID or Bluetooth LE. It sends messages to the device in
 * chunks and waits until a subclass has parsed the reply. Incoming bytes from the HID device's
 * DataReceived or the DataMonitor's OnDataReceived go into ReceivedMessage, which passes them
 * through GetEffectiveByte and Resolve. Resolve gets the event that the pending send is waiting
 * on. For HID, InitDeviceWatcher starts a background scan by VID/PID, and a static set of claimed
 * device paths, shared by all instances, keeps two instances off one device. For BLE, the
 * KeepConnection constructor switches to BLE mode, ConnectWithBLE opens the link, and an optional
 * loop sends keep-alives when idle. Dispose stops the loops, releases the link and the claimed
 * path, and raises OnDisConnected only if a link had been made.
 */
using Bluetooth.GATT;
using Bluetooth.GATT.Events;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UsbHid;
using UsbHid.USB.Classes;
using UsbHid.USB.Classes.Messaging;
using Windows.Devices.Enumeration;
using Connection.Class;
using Connection.Class.GATT;

namespace Connection
{
    public abstract partial class Connection : IDisposable
    {
        /// <summary>
        /// HID link, used when ConnectionType is 0; WaitConnect swaps it under _hidDeviceLock, and
        /// Device_OnDisConnected clears it under the same lock.
        /// </summary>
        UsbHidDevice hidDevice = null;
        /// <summary>
        /// BLE link, used when ConnectionType is 1; Device_OnDisConnected takes it with
        /// Interlocked.Exchange, so only one caller tears a given monitor down.
        /// </summary>
        DataMonitor dataMonitor = null;


        ///<summary>設備是否已確認連接</summary>
        public bool Connected
        {
            get
            {
                // Either link counts; the lock keeps this read from interleaving with WaitConnect
                // installing a new device.
                lock (_hidDeviceLock)
                    return (hidDevice?.IsDeviceConnected ?? false) || (dataMonitor?.IsConnected ?? false);
            }
        }
        /// <summary>
        /// Gives the HID device path in mode 0 and the BLE device id in any other mode.
        /// </summary>
        public string DevicePath => ConnectionType == 0 ? hidDevice?.DevicePath : dataMonitor?.DeviceID;
        /// <summary>
        /// When true, TryFindDevice first looks for BoundDevicePath before claiming any other
        /// matching device.
        /// </summary>
        public bool RememberLastDevice { get; set; } = true;
        //表示正在通訊中
        bool IsCommunication { get; set; }
        public delegate void ConnectedDelegate();
        public event ConnectedDelegate OnConnected;
        public delegate void DisConnectedDelegate();
        public event DisConnectedDelegate OnDisConnected;
        /// <summary>
        /// Within this class, OnReceived and OnReceivedRaw are raised only through CallOnReceived
        /// and CallOnReceivedRaw, which a subclass's Resolve can call.
        /// </summary>
        public delegate void OnReceivedDelegate(Command Command);
        public event OnReceivedDelegate OnReceived;
        public delegate void OnReceivedRawDelegate(byte[] EffectiveByte);
        public event OnReceivedRawDelegate OnReceivedRaw;
        public delegate void OriginDataEventHandler(TimeSpan time, byte[] data);
        /// <summary>送出的封包</summary>
        public event OriginDataEventHandler OnOriginDataSend;
        /// <summary>接收到的封包</summary>
        public event OriginDataEventHandler OnOriginDataReceived;
        /// <summary>
        /// Cleared, together with messageLength, at the start of each send, so a subclass
        /// reassembling a reply starts from empty.
        /// </summary>
        protected List<byte> messageReceiced = new List<byte>();
        /// <summary>
        /// Started in every constructor; OnOriginDataSend and OnOriginDataReceived get timestamps
        /// measured from construction.
        /// </summary>
        private Stopwatch Stopwatch { get; set; } = new Stopwatch();


        /// <summary>
        /// Last reply parsed by the subclass; SendMessageAsync sets it to null when ResetCommand is
        /// true and returns whatever it holds when the wait ends.
        /// </summary>
        protected Command command;
        protected int messageLength = 0;
        /// <summary>
        /// Set by every received chunk; the wait in SendMessageAsync uses it to extend the timeout
        /// while data is still arriving.
        /// </summary>
        volatile bool ReceiveAnything = false;
        /// <summary>
        /// Replaced with a fresh event on each send; ReceivedMessage passes whichever event is
        /// current to Resolve.
        /// </summary>
        volatile AutoResetEvent _resolveEvent = new AutoResetEvent(false);


        /// <summary>
        /// 0 means HID and 1 means BLE; only the constructor taking KeepConnection sets 1.
        /// </summary>
        public byte ConnectionType { get; private set; } = 0;
        /// <summary>
        /// Set by TryFindDevice to the vendor id that matched, which is either Variable.VID or
        /// Variable_Second.VID.
        /// </summary>
        public uint VID { get; set; } = 0;
        public int HidDeviceIndex { get; set; } = 0;
        /// <summary>
        /// The parameterless constructor reads this override before the derived constructor body
        /// runs, so the override must not depend on fields set there.
        /// </summary>
        public virtual string InternalKey { get; }

        /// <summary>
        /// The device path this instance has claimed in _occupiedPaths; it is cleared when the HID
        /// device disconnects and in Dispose.
        /// </summary>
        public string BoundDevicePath { get; set; }

        /// <summary>
        /// Supplies VID, PID, BaudRate and the BLE service, characteristic and packet length used
        /// throughout.
        /// </summary>
        public abstract Variable Variable { get; }

        /// <summary>
        /// Fallback VID/PID pair; WaitConnect tries it only when the primary pair finds no free
        /// device.
        /// </summary>
        public virtual Variable Variable_Second { get; } = null;

        /// <summary>要連線的服務及要監聽的特徵，取自 Variable.BLE</summary>
        Dictionary<string, List<string>> BLE_Service => new Dictionary<string, List<string>>
        {
            { Variable.BLE.BLE_Collection, new List<string> { Variable.BLE.BLE_Characteristics_Listen } }
        };

        /// <summary>
        /// The default has a TimeSpan.MaxValue period and no method, so no keep-alive is sent until
        /// InitBLE replaces it.
        /// </summary>
        protected ConnectionKeep ConnectionKeep { get; set; } = new ConnectionKeep(TimeSpan.MaxValue, null);

        /// <summary>
        /// Measures idle time for KeepConnect; it is restarted on each send, each received chunk,
        /// each new BLE link and each keep-alive.
        /// </summary>
        Stopwatch LastCommandSend { get; set; } = new Stopwatch();
        /// <summary>
        /// Shared by WaitConnect and KeepConnect, and created by whichever of them starts first;
        /// Dispose cancels it, which ends both loops.
        /// </summary>
        CancellationTokenSource CancellationTokenSource { get; set; } = null;
        /// <summary>
        /// Wakes WaitConnect after a disconnect or in Dispose, so it rescans at once instead of
        /// waiting out the poll.
        /// </summary>
        readonly AutoResetEvent WaitConnectEvent = new AutoResetEvent(false);
        private bool Disposed = false;

        /// <summary>
        /// Static, so scanning and claiming paths are serialized across every instance in the
        /// process.
        /// </summary>
        private static readonly object _scanLock = new object();
        /// <summary>
        /// Paths claimed by any instance; with two instances and two matching devices, each
        /// instance gets a different path.
        /// </summary>
        private static readonly HashSet<string> _occupiedPaths = new HashSet<string>();

        ///<summary></summary>
        /// <param name="Bytes">完整封包</param>
        protected abstract byte[] GetEffectiveByte(byte[] Bytes);

        ///<summary></summary>
        /// <param name="Bytes">資料</param>
        /// <param name="ResolveEvent">解析完成信號</param>
        protected abstract void Resolve(byte[] Bytes, AutoResetEvent ResolveEvent);

        protected Connection()
        {
            // InternalKey comes from the derived override; an empty key or a failed check stops
            // construction.
            if (string.IsNullOrEmpty(InternalKey))
                throw new Exception("Need to override InternalKey to use");
            if (!CheckKey.Check(InternalKey))
                throw new Exception("Key Fail!");

            Stopwatch.Start();

        }
        /// <summary>
        /// Constructs without a link; HID use then needs InitDeviceWatcher to find a device.
        /// </summary>
        protected Connection(string key)
        {
            if (!CheckKey.Check(key))
                throw new Exception("Key Fail!");

            Stopwatch.Start();

        }

        //適用於多設備連線
        public void InitDeviceWatcher()
        {
            // Only the first call starts the scan loop; later calls do nothing while the token
            // source exists.
            if (CancellationTokenSource == null)
            {
                CancellationTokenSource = new CancellationTokenSource();
                Task.Factory.StartNew(() => WaitConnect(), CancellationTokenSource.Token);
            }
        }

        /// <summary>
        /// Adopts a device found elsewhere, wiring the same three handlers that WaitConnect wires;
        /// BoundDevicePath stays unset here.
        /// </summary>
        protected Connection(string key, ConnectedDevice hidDevice)
        {
            if (!CheckKey.Check(key))
                throw new Exception("Key Fail!");

            Stopwatch.Start();

            this.hidDevice = hidDevice.UsbHidDevice;
            this.hidDevice.OnConnected += Device_OnConnected;
            this.hidDevice.OnDisConnected += Device_OnDisConnected;
            this.hidDevice.DataReceived += ReceivedMessage;

            // Sends the configured baud rate to the device as a feature report before any traffic.
            this.hidDevice.SetFeature(this.Variable.BaudRate);
        }

        protected Connection(string key, bool KeepConnection)
        {
            if (!CheckKey.Check(key))
                throw new Exception("Key Fail!");

            Stopwatch.Start();

            // Set before InitBLE, so an override already sees BLE mode.
            ConnectionType = 1;

            // InitBLE is the hook where a subclass is expected to replace ConnectionKeep.
            InitBLE();

            if (ConnectionKeep.KeepConnectMethod == null)
                Console.WriteLine("ConnectionKeep still is a default value.\r\nYou should edit it by override InitBLE()");

            // The keep-alive loop runs on a background task and stops only when Dispose cancels
            // the token or sets Disposed.
            if (KeepConnection)
                Task.Factory.StartNew(() => KeepConnect());

        }
        protected virtual void InitBLE() { }

        async void KeepConnect()
        {
            // With no ConnectionKeep there is nothing to schedule, so the loop never starts.
            if (ConnectionKeep == null)
                return;

            // Creates the token source here when InitDeviceWatcher has not, so Dispose can still
            // cancel the delay below.
            if (CancellationTokenSource == null)
                CancellationTokenSource = new CancellationTokenSource();

            while (!Disposed)
            {

                // A keep-alive is sent only after the link has been idle longer than
                // Frequency_KeepConnect and no send is in progress. Sends, received data and a new
                // BLE link restart LastCommandSend.
                if (LastCommandSend.Elapsed.Ticks > ConnectionKeep.Frequency_KeepConnect.Ticks && !IsCommunication)
                {
                    // Takes a local copy because Device_OnDisConnected can set dataMonitor to null
                    // at any moment.
                    var monitor = dataMonitor;
                    if (monitor != null)
                    {
                        monitor.WaitForConnected();

                        // Restarted before awaiting the method, so idle time counts from the start
                        // of this keep-alive and a slow keep-alive cannot trigger another right
                        // away.
                        LastCommandSend.Restart();
                        if (ConnectionKeep.KeepConnectMethod != null)
                            try
                            {
                                // Any exception from the keep-alive method is swallowed, so one
                                // failure does not end the loop.
                                await ConnectionKeep.KeepConnectMethod();
                            }
                            catch { }
                    }
                }
                try
                {
                    // Dispose cancels this token, which ends the loop. Task.Delay takes at most
                    // uint.MaxValue - 1 ms, so a longer period, such as the default TimeSpan.MaxValue,
                    // waits that long.
                    await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(ConnectionKeep.Frequency_KeepConnect.TotalMilliseconds, uint.MaxValue - 1)), CancellationTokenSource.Token).ConfigureAwait(false);
                }
                catch (TaskCanceledException) { break; }
                // Dispose may have disposed the token source while a keep-alive was running.
                catch (ObjectDisposedException) { break; }
            }
        }

        /// <summary>
        /// 0 or 1 flag that keeps OnConnected to one raise per BLE link; Device_OnDisConnected sets
        /// it back to 0.
        /// </summary>
        private int _bleConnectedNotified = 0;
        private readonly object _hidDeviceLock = new object();

        /// <summary>
        /// On a lost link it runs the disconnect path; in BLE mode that path ignores the device
        /// argument.
        /// </summary>
        private void DataMonitor_ConnectionStatusChanged(object sender, ConnectionStatusChangedEventArgs e)
        {
            if (e.IsConnected)
                NotifyBLEConnected();
            else
                Device_OnDisConnected(hidDevice);
        }

        private void NotifyBLEConnected()
        {
            // Exchange returns the old value, so only the first caller sees 0 and goes on; for
            // example, ConnectWithBLE and a status event racing each other raise OnConnected once
            // between them.
            if (Interlocked.Exchange(ref _bleConnectedNotified, 1) != 0)
                return;
            Device_OnConnected(hidDevice);
        }

        /// <summary>
        /// Accepts every pairing request unconditionally; it is used with DevicePairingKinds.None,
        /// which asks for no confirmation.
        /// </summary>
        private static void PairingRequestedAccept(DeviceInformationCustomPairing sender, DevicePairingRequestedEventArgs args)
        {
            args.Accept();
        }

        public async Task<ConnectionResult> ConnectWithBLE(string deviceID, bool TryToPair = false)
        {

            //請用 await 取得返回值，因為設備連線不需要卡住UI

            var bluetoothLEDevice = await Windows.Devices.Bluetooth.BluetoothLEDevice.FromIdAsync(deviceID);
            // FromIdAsync returns null when no device matches the id.
            if (bluetoothLEDevice == null)
                return new ConnectionResult() { Complete = false, Message = "Device not found" };

            if (!bluetoothLEDevice.DeviceInformation.Pairing.IsPaired)
            {
                if (TryToPair)
                {
                    // The handler has to be attached before PairAsync so that the request raised
                    // during pairing is answered.
                    bluetoothLEDevice.DeviceInformation.Pairing.Custom.PairingRequested += PairingRequestedAccept;
                    var pairResult = await bluetoothLEDevice.DeviceInformation.Pairing.Custom.PairAsync(DevicePairingKinds.None).AsTask();
                    // A failed pairing clears TryToPair, so it ends in the same "has not Paired"
                    // result as not trying.
                    if (pairResult.Status != DevicePairingResultStatus.Paired)
                        TryToPair = false;

                }
                if (!TryToPair)
                {
                    return new ConnectionResult() { Complete = false, Message = "Device has not Paired" };
                }
            }

            // A new monitor replaces the reference before the connect attempt; it connects to one
            // service and listens on the single characteristic taken from Variable.BLE.
            dataMonitor = new DataMonitor(deviceID);
            var connectResult = await dataMonitor.ConnectAsync(BLE_Service).ConfigureAwait(false);
            ConnectionResult result = new ConnectionResult(connectResult.Complete, connectResult.Message);
            if (connectResult.Complete)
            {
                // Data handling is wired only after a successful connect, so a failed attempt
                // leaves no handler attached.
                dataMonitor.OnDataReceived += ReceivedMessage;
                // OnConnected is raised only once the link is up and heard, so a failed attempt
                // raises none.
                NotifyBLEConnected();
                // The idle time before a keep-alive counts from the moment the link is up.
                LastCommandSend.Restart();
                // Claims maps each discovered service UUID to the characteristic UUIDs found under
                // it, creating the list the first time a service appears.
                foreach (var service in dataMonitor.BluetoothGattServices)
                    foreach (var characteristic in service.BluetoothGattCharacteristics)
                    {
                        if (!result.Claims.ContainsKey(service.ServiceUuid))
                            result.Claims.Add(service.ServiceUuid, new List<string>());
                        result.Claims[service.ServiceUuid].Add(characteristic.CharacteristicUuid);
                    }

                // Subscribed last, so status changes are only handled once the link is fully set
                // up.
                dataMonitor.ConnectionStatusChanged += DataMonitor_ConnectionStatusChanged;

            }
            return result;
        }

        public async Task<bool> DisconnectWithBLE(bool DeviceHasDisconnected = false)
        {
            // Only meant for BLE mode; in HID mode it throws rather than returning false.
            if (ConnectionType != 1)
                throw new Exception("Connection type does not BLE");
            // Returns false without doing anything when there is no monitor or it is not
            // connected.
            if (dataMonitor?.IsConnected ?? false)
            {
                return await dataMonitor.DisconnectAsync(DeviceHasDisconnected).ConfigureAwait(false);
            }
            return false;
        }
        public void HID_Disconnect()
        {
            // Disposes the current HID device but leaves the reference, its handlers and the
            // claimed path untouched.
            hidDevice?.Dispose();
        }

        void WaitConnect()
        {
            while (!CancellationTokenSource.IsCancellationRequested)
            {
                bool alreadyConnected;
                // The device is read under the lock, but the wait below happens outside it so
                // other threads can use the device.
                lock (_hidDeviceLock) { alreadyConnected = hidDevice?.IsDeviceConnected ?? false; }
                if (alreadyConnected)
                {
                    // Blocks with no timeout until a disconnect or Dispose sets the event, then
                    // loops to check cancellation and rescan.
                    WaitConnectEvent.WaitOne();
                    continue;
                }

                // The whole scan-and-claim runs under _scanLock, so two instances cannot both see
                // a path as free and both take it.
                lock (_scanLock)
                {
                    var candidate = TryFindDevice(Variable.VID, Variable.PID);
                    if (candidate == null && Variable_Second != null)
                        candidate = TryFindDevice(Variable_Second.VID, Variable_Second.PID);

                    if (candidate != null)
                    {
                        // The lock order is always _scanLock and then _hidDeviceLock;
                        // Device_OnDisConnected takes them one after another, never nested, so
                        // they cannot deadlock.
                        lock (_hidDeviceLock)
                        {
                            hidDevice = candidate;
                            hidDevice.OnConnected += Device_OnConnected;
                            hidDevice.OnDisConnected += Device_OnDisConnected;
                            hidDevice.DataReceived += ReceivedMessage;
                            hidDevice.SetFeature(Variable.BaudRate);
                        }
                    }
                }

                // Waits up to 200 ms between scans; a Set from a disconnect or Dispose ends the
                // wait early.
                if (WaitConnectEvent.WaitOne(200))
                    WaitConnectEvent.Reset();
            }
        }

        ///<summary>掃描 HID 裝置（持有 _scanLock）</summary>
        private UsbHidDevice TryFindDevice(uint vid, uint pid)
        {
            // Every HID device matching the pair, keyed by device path; none found means no
            // candidate.
            var foundDevices = DeviceDiscovery.FindHidDevices(new VidPidMatcher(vid, pid));
            if (foundDevices.Count == 0) return null;


            // Reconnects to the same physical device when it is present again; its path is already
            // in _occupiedPaths, so it is not added again.
            if (RememberLastDevice && !string.IsNullOrEmpty(BoundDevicePath))
            {
                for (int i = 0; i < foundDevices.Count; i++)
                {
                    if (foundDevices[i].Key == BoundDevicePath)
                    {
                        VID = vid;
                        return new UsbHidDevice(foundDevices[i].Key, true);
                    }
                }

                // The bound device is gone, so its claim is released and any free matching device
                // may be picked below.
                _occupiedPaths.Remove(BoundDevicePath);
                BoundDevicePath = null;
            }

            // Takes the first path no instance has claimed; for example, with paths A and B where
            // A is claimed, it binds B.
            for (int i = 0; i < foundDevices.Count; i++)
            {
                if (_occupiedPaths.Contains(foundDevices[i].Key))
                    continue;

                VID = vid;
                BoundDevicePath = foundDevices[i].Key;
                _occupiedPaths.Add(foundDevices[i].Key);
                return new UsbHidDevice(foundDevices[i].Key, true);
            }

            return null; // 全部實例都被佔走了
        }
        protected virtual async void Device_OnDisConnected(UsbHidDevice device)
        {
            if (ConnectionType == 1)
            {
                // Only the caller that gets a non-null monitor does the teardown; a second
                // disconnect event for the same link finds null and raises nothing.
                var oldMonitor = Interlocked.Exchange(ref dataMonitor, null);
                if (oldMonitor != null)
                {
                    // Reset so the next successful ConnectWithBLE raises OnConnected again.
                    Interlocked.Exchange(ref _bleConnectedNotified, 0);
                    oldMonitor.OnDataReceived -= ReceivedMessage;
                    oldMonitor.ConnectionStatusChanged -= DataMonitor_ConnectionStatusChanged;

                    // Errors while disconnecting are ignored, since the link is being dropped
                    // either way.
                    try { await oldMonitor.DisconnectAsync(true).ConfigureAwait(false); }
                    catch { }

                    if (!Disposed)
                    {
                        // Dispose may already have disposed the event, so ObjectDisposedException
                        // is caught even after the Disposed check.
                        try { WaitConnectEvent.Set(); }
                        catch (ObjectDisposedException) { }
                    }
                    OnDisConnected?.Invoke();
                }

                return;
            }

            string boundPath = null;
            lock (_hidDeviceLock)
            {
                // Teardown runs only for the device currently held; an event from a device that
                // has already been replaced changes nothing, but OnDisConnected below is still
                // raised.
                if (hidDevice != null && hidDevice == device)
                {
                    hidDevice.OnConnected -= Device_OnConnected;
                    hidDevice.OnDisConnected -= Device_OnDisConnected;
                    hidDevice.DataReceived -= ReceivedMessage;
                    hidDevice.Dispose();
                    hidDevice = null;

                    // The path is captured inside _hidDeviceLock and released under _scanLock
                    // afterwards, so the two locks are never held together.
                    boundPath = BoundDevicePath;
                    BoundDevicePath = null;
                }
            }

            if (boundPath != null)
            {
                lock (_scanLock)
                {
                    _occupiedPaths.Remove(boundPath);
                }
            }

            if (!Disposed)
            {
                try { WaitConnectEvent.Set(); }
                catch (ObjectDisposedException) { }
            }

            OnDisConnected?.Invoke();
        }
        protected virtual void Device_OnConnected(UsbHidDevice device)
        {
            OnConnected?.Invoke();
        }
        /// <summary>
        /// Lets subclasses raise OnConnected themselves, for example after their own handshake.
        /// </summary>
        protected void CallOnConnected()
        {
            OnConnected?.Invoke();
        }
        public void CallOnReceived(Command Command)
        {
            OnReceived?.Invoke(Command);
        }
        public void CallOnReceivedRaw(byte[] EffectiveByte)
        {
            OnReceivedRaw?.Invoke(EffectiveByte);
        }
        /// <summary>
        /// Runs for every chunk from either link; it restarts the idle timer, reports the raw
        /// chunk, marks activity, and then hands the stripped bytes to the subclass.
        /// </summary>
        protected void ReceivedMessage(byte[] data)
        {
            LastCommandSend.Restart();
            OnOriginDataReceived?.Invoke(Stopwatch.Elapsed, data);
            ReceiveAnything = true;
            Resolve(GetEffectiveByte(data), _resolveEvent);

        }


        ///<summary>Destructor 解構子，當此類別被刪除時會調用</summary>
        ~Connection() { Dispose(false); }
        ///<summary>釋放並清除所有資料來此物件以及衍生物件</summary>
        public void Dispose() { Dispose(true); }

        protected void Dispose(bool Disposing)
        {
            // Makes repeated Dispose calls no-ops.
            if (Disposed) return;
            if (Disposing)
            {
                // Cancel comes before Set, so WaitConnect, woken from its wait, sees the
                // cancellation and leaves its loop.
                CancellationTokenSource?.Cancel();
                WaitConnectEvent?.Set();

                CancellationTokenSource?.Dispose();
                WaitConnectEvent.Dispose();
                _resolveEvent?.Dispose();
                HID_Disconnect();
                // Taken before the monitor is cleared, since the decision to raise OnDisConnected
                // below depends on it.
                var hadMonitor = dataMonitor != null;
                if (dataMonitor?.IsConnected ?? false)
                    dataMonitor?.DisconnectAsync(true).Wait();
                dataMonitor?.Dispose();
                dataMonitor = null;

                hidDevice?.Dispose();
                hidDevice = null;
                var boundPath = BoundDevicePath;
                BoundDevicePath = null;
                if (boundPath != null)
                {
                    lock (_scanLock) { _occupiedPaths.Remove(boundPath); }
                }

                // For example, an HID instance that claimed a path raises OnDisConnected here,
                // while one that never found a device raises nothing.
                var hasEstablished = (ConnectionType == 0 && boundPath != null) ||
                                     (ConnectionType == 1 && hadMonitor);
                if (hasEstablished) OnDisConnected?.Invoke();
            }
            // When called from the finalizer, only this flag is set; nothing else is released.
            Disposed = true;
            GC.SuppressFinalize(this);
        }



        public delegate void OnSendRawDelegate(string Text);
        public event OnSendRawDelegate OnSendRaw;
        /// <summary>
        /// Hook run before each send through SendMessageAsync; it may replace the message, turn off
        /// the command reset, or change the timeout, where int.MinValue skips waiting for a reply.
        /// </summary>
        protected virtual void Inject_SendMessage(ref Message message, ref bool Reset, ref int Timeout)
        {
        }


        /// <summary>
        /// Writes each byte as two uppercase hex digits followed by a space, so {0x0A, 0xFF} gives
        /// "0A FF "; null gives an empty string.
        /// </summary>
        public static string ToHexString(byte[] bytes)
        {
            string hexString = string.Empty;
            if (bytes != null)
            {
                StringBuilder strB = new StringBuilder();

                for (int i = 0; i < bytes.Length; i++)
                {
                    strB.Append(bytes[i].ToString("X2"));
                    strB.Append(" ");
                }
                hexString = strB.ToString();
            }
            return hexString;
        }
        async Task<Command> SendMessageAsync(Message message, bool ResetCommand = true, int timeout = 0)
        {
            // Raised before Inject_SendMessage, so it reports the bytes as they were passed in.
            OnOriginDataSend?.Invoke(Stopwatch.Elapsed, message.Array[message.Index]);
            Inject_SendMessage(ref message, ref ResetCommand, ref timeout);
            // Holds off keep-alives for the whole exchange; the finally block clears it on every
            // exit.
            IsCommunication = true;
            try
            {

                LastCommandSend.Restart();

                ReceiveAnything = false;
                messageReceiced.Clear();
                messageLength = 0;
                // A fresh event for each send, so a signal left over from an earlier exchange
                // cannot end this wait.
                var resolveEvent = new AutoResetEvent(false);
                _resolveEvent = resolveEvent;

                if (ResetCommand)
                {
                    command = null;
                }

                switch (ConnectionType)
                {
                    case 0:
                        {
                            UsbHidDevice snapshot;
                            lock (_hidDeviceLock)
                            {
                                // Sends only when the device is connected at the moment of the
                                // snapshot; the send itself happens outside the lock.
                                snapshot = (hidDevice?.IsDeviceConnected ?? false) ? hidDevice : null;
                            }

                            if (snapshot != null)
                            {
                                byte[] temp;
                                OnSendRaw?.Invoke("Write:" + ToHexString(message.Array[message.Index]));
                                // Each report carries InputReportByteLength - 2 payload bytes;
                                // with a 65-byte report, a 100-byte message goes as 63 bytes and
                                // then 37 bytes, the last buffer zero-padded and its length byte
                                // set to 37.
                                for (int i = 0; i < message.Array[message.Index].Length; i += snapshot.InputReportByteLength - 2)
                                {
                                    temp = new byte[snapshot.InputReportByteLength - 2];
                                    int MessageLength = Math.Min(temp.Length, message.Array[message.Index].Length - i);
                                    Array.Copy(message.Array[message.Index], i, temp, 0, MessageLength);
                                    snapshot.SendMessage(new CommandMessage((byte)MessageLength, temp, snapshot.InputReportByteLength));
                                }
                            }
                            else
                            {
                                // Without a connected device, returns the current command (null
                                // after a reset) without waiting.
                                return command;
                            }
                            break;
                        }
                    case 1:
                        {
                            if (dataMonitor?.IsConnected ?? false)
                            {
                                byte[] temp;
                                // BLE chunks are exact-sized; with a 20-byte packet length, a
                                // 45-byte message is written as 20, 20 and 5 bytes.
                                for (int i = 0; i < message.Array[message.Index].Length; i += Variable.BLE.BLE_PackageLength)
                                {
                                    temp = new byte[Math.Min(Variable.BLE.BLE_PackageLength, message.Array[message.Index].Length - i)];
                                    Array.Copy(message.Array[message.Index], i, temp, 0, temp.Length);
                                    OnSendRaw?.Invoke("Write:" + ToHexString(temp));
                                    bool writeSuccess = await dataMonitor.WriteDeviceInfoAsync(Variable.BLE.BLE_Collection, Variable.BLE.BLE_Characteristics_Write, temp).ConfigureAwait(false);
                                    // Stops at the first failed write and returns without waiting
                                    // for a reply.
                                    if (!writeSuccess)
                                    {
                                        OnSendRaw?.Invoke("Write failed:" + ToHexString(temp));
                                        return command;
                                    }
                                }
                            }
                            else
                            {
                                return command;
                            }
                            break;
                        }
                }
                // int.MinValue skips the wait entirely and returns whatever command holds at that
                // moment.
                if (timeout != int.MinValue)
                {
                    /*接收資料，時間長度是可以調整的*/
                    if (timeout == 0)
                        timeout = GetTimeout(message.Command, ref command);
                    // Each pass waits up to timeout ms; if no signal came but data arrived during
                    // that window, the flag is cleared and it waits again. With 500 ms and a chunk
                    // at 300 ms but no signal, it waits another 500 ms, and it stops on the signal
                    // or after a silent window.
                    while (!resolveEvent.WaitOne(timeout) && ReceiveAnything)
                        ReceiveAnything = false;
                }
                return command;
            }
            finally
            {
                IsCommunication = false;
            }

        }
        /// <summary>
        /// Default reply wait of 500 ms for a timeout of 0; an override can pick a value per
        /// command byte and also adjust Result.
        /// </summary>
        protected virtual int GetTimeout(byte Command, ref Command Result) => 500;
        //要做完封包重組才能正確即時取得

        /*使用此function，Timeout會失效*/
        public void SendMessageforExtralUsbCommand(Message message)
        {
            // HID only; unlike SendMessageAsync, it raises no send events, does not wait for a
            // reply, and does not touch IsCommunication or the idle timer.
            messageReceiced.Clear();
            messageLength = 0;

            UsbHidDevice snapshot;
            lock (_hidDeviceLock) { snapshot = (hidDevice?.IsDeviceConnected ?? false) ? hidDevice : null; }

            if (snapshot != null)
            {
                byte[] temp;
                for (int i = 0; i < message.Array[message.Index].Length; i += snapshot.InputReportByteLength - 2)
                {
                    temp = new byte[snapshot.InputReportByteLength - 2];
                    int MessageLength = Math.Min(temp.Length, message.Array[message.Index].Length - i);
                    Array.Copy(message.Array[message.Index], i, temp, 0, MessageLength);
                    snapshot.SendMessage(new CommandMessage((byte)MessageLength, temp, snapshot.InputReportByteLength));
                }
            }
        }
        //要做完封包重組才能正確即時取得
        /// <summary>接收到此封包才返回，不會管指令</summary>
        ///<exception cref="TimeoutException"/>
        public Command SendMessageAPI(Message message, bool ResetCommand = true, int timeout = 0)
        {
            // Runs the asynchronous send through GlobalFunction.InvokeAsyncMethod and returns the
            // Command it yields.
            return GlobalFunction.InvokeAsyncMethod(() => SendMessageAsync(message, ResetCommand, timeout));
        }
        /// <summary>
        /// 接收到指定封包後才會返回，若重試後仍失敗將返回 False
        /// ,送出指令前會自動重設 command，Timeout 單位 毫秒
        /// </summary>
        /// <param name="message"></param>
        /// <param name="predicate">判斷回應是否為預期的封包</param>
        /// <param name="timeout">毫秒</param>
        /// <returns></returns>
        public virtual (bool, Command) SendMessage(Message message, Func<Command, bool> predicate = null, int retry = 3, bool ResetCommand = true, int timeout = 0)
        {
            // Sends up to retry times; it succeeds when the predicate accepts the reply or, with
            // no predicate, when the reply's CMD equals message.Command. The predicate can receive
            // null.
            Command command = new Command();

            for (int i = 0; i < retry; i++)
            {
                command = SendMessageAPI(message, ResetCommand, timeout);

                if (predicate == null)
                {
                    if (command != null && command.CMD == message.Command)
                    {
                        return (true, command);
                    }
                }
                else
                {
                    if (predicate.Invoke(command))
                    {
                        return (true, command);
                    }
                }
            }

            // A null last reply is replaced by an empty Command; with retry 0, nothing is sent and
            // the initial empty Command is returned.
            return (false, command ?? new Command());
        }

        /// <summary>異步版 SendMessage，不阻塞 UI 執行緒</summary>
        public async Task<(bool, Command)> SendMessageAsync(Message message, Func<Command, bool> predicate = null, int retry = 3, bool ResetCommand = true, int timeout = 0)
        {
            Command command = new Command();

            for (int i = 0; i < retry; i++)
            {
                // Same retry rules as SendMessage, but the caller's thread is not blocked while
                // waiting.
                command = await SendMessageAsync(message, ResetCommand, timeout);

                if (predicate == null)
                {
                    if (command != null && command.CMD == message.Command)
                    {
                        return (true, command);
                    }
                }
                else
                {
                    if (predicate.Invoke(command))
                    {
                        return (true, command);
                    }
                }
            }

            // Unlike SendMessage, the last reply is returned as it is and can be null.
            return (false, command);
        }
    }
}
