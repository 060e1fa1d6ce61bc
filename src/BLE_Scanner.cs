/*
 * Wraps one shared BLEDeviceWatcher for Bluetooth LE devices and re-raises its device, signal
 * strength and enumeration events as static events of this class. InitScan must run before
 * StartScan. It builds the watcher, detaching and disposing any earlier one, and wires its events
 * to private forwarders. The forwarders convert the library event arguments into this namespace's
 * own types. StopScan halts the current watcher, if there is one.
 */
using Bluetooth.GATT;
using Bluetooth.GATT.Exceptions;
using Bluetooth.GATT.Schema;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Timers;
using Connection.Class.GATT;

namespace Connection
{
    public class BLE_Scanner
    {
        /// <summary>
        /// Shared by all callers; null until InitScan runs, and replaced on each later InitScan
        /// call.
        /// </summary>
        internal static BLEDeviceWatcher BLEDeviceWatcher { get; set; }

        public static event EventHandler<DeviceAddedEventArgs> DeviceAdded;
        public static event EventHandler<DeviceRemovedEventArgs> DeviceRemoved;
        /// <summary>
        /// Receives the watcher's own dictionary object, passed through without conversion.
        /// </summary>
        public static event EventHandler<Dictionary<UInt64, int>> SignalStrengthUpdated;
        public static event EventHandler<DeviceUpdatedEventArgs> DeviceUpdated;
        public static event EventHandler<object> DeviceEnumerationCompleted;
        public static event EventHandler<object> DeviceEnumerationStopped;


        /// <summary>
        /// Creates the watcher but does not start it; filter and interval go straight to the
        /// BLEDeviceWatcher constructor, with 500 as the default interval.
        /// </summary>
        public static void InitScan(List<string> filter = null, uint SignalStrengthInterval = 500)
        {
            // Detaching the forwarders before disposal stops the replaced watcher from raising
            // events through this class, so subscribers only see events from the new watcher.
            if (BLEDeviceWatcher != null)
            {
                BLEDeviceWatcher.DeviceAdded -= BLEDeviceWatcher_DeviceAdded;
                BLEDeviceWatcher.DeviceRemoved -= BLEDeviceWatcher_DeviceRemoved;
                BLEDeviceWatcher.DeviceUpdated -= BLEDeviceWatcher_DeviceUpdated;
                BLEDeviceWatcher.DeviceEnumerationCompleted -= BLEDeviceWatcher_DeviceEnumerationCompleted;
                BLEDeviceWatcher.DeviceEnumerationStopped -= BLEDeviceWatcher_DeviceEnumerationStopped;
                BLEDeviceWatcher.SignalStrengthUpdated -= BLEDeviceWatcher_SignalStrengthUpdated;
                BLEDeviceWatcher.Dispose();
            }
                

            BLEDeviceWatcher = new BLEDeviceWatcher(DeviceSelector.BluetoothLe, filter, SignalStrengthInterval);
            BLEDeviceWatcher.DeviceAdded += BLEDeviceWatcher_DeviceAdded;
            BLEDeviceWatcher.DeviceRemoved += BLEDeviceWatcher_DeviceRemoved;
            BLEDeviceWatcher.DeviceUpdated += BLEDeviceWatcher_DeviceUpdated;
            BLEDeviceWatcher.DeviceEnumerationCompleted += BLEDeviceWatcher_DeviceEnumerationCompleted;
            BLEDeviceWatcher.DeviceEnumerationStopped += BLEDeviceWatcher_DeviceEnumerationStopped;
            BLEDeviceWatcher.SignalStrengthUpdated += BLEDeviceWatcher_SignalStrengthUpdated;
        }
        private static void BLEDeviceWatcher_SignalStrengthUpdated(object sender, Dictionary<UInt64, int> e) => SignalStrengthUpdated?.Invoke(sender, e);

        /// <summary>
        /// Each forwarder keeps the watcher as sender and wraps the library argument in this
        /// namespace's event argument type, built from it.
        /// </summary>
        private static void BLEDeviceWatcher_DeviceRemoved(object sender, Bluetooth.GATT.Events.DeviceRemovedEventArgs e) => DeviceRemoved?.Invoke(sender, new DeviceRemovedEventArgs(e));

        private static void BLEDeviceWatcher_DeviceAdded(object sender, Bluetooth.GATT.Events.DeviceAddedEventArgs e) => DeviceAdded?.Invoke(sender, new DeviceAddedEventArgs(e));

        private static void BLEDeviceWatcher_DeviceUpdated(object sender, Bluetooth.GATT.Events.DeviceUpdatedEventArgs e) => DeviceUpdated?.Invoke(sender, new DeviceUpdatedEventArgs(e));

        private static void BLEDeviceWatcher_DeviceEnumerationStopped(object sender, object e) => DeviceEnumerationStopped?.Invoke(sender, e);

        private static void BLEDeviceWatcher_DeviceEnumerationCompleted(object sender, object e) => DeviceEnumerationCompleted?.Invoke(sender, e);

        public static void StartScan()
        {
            // Calling this before InitScan throws NotImplementedException with the message
            // InitScan.
            if (BLEDeviceWatcher == null) throw new NotImplementedException("InitScan");
            // Checking Running means repeated StartScan calls start the watcher only once.
            if (!BLEDeviceWatcher.Running)
                BLEDeviceWatcher.Start();
        }
        public static void StopScan()
        {
            System.Console.WriteLine("BLEDeviceWatcher is stoped.");

            // The message prints even when no watcher exists; without InitScan, the
            // null-conditional call skips Stop.
            BLEDeviceWatcher?.Stop();
        }



    }
}
