/*
 * Bundles the settings for one connection: a baud-rate byte sequence, USB vendor and product IDs,
 * and optional Bluetooth LE details with listen and write characteristic strings and a package
 * length. The USB namespace supplies predefined baud-rate byte sequences to pass in as the first
 * argument.
 */
using Connection.USB;
using System;

namespace Connection
{
    public class Variable
    {
        public byte[] BaudRate { get; private set; }
        public uint VID { get; private set; }
        public uint PID { get; private set; }
        public BLE_Information BLE { get; private set; }

        public Variable(byte[] baudRate, uint vID, uint pID, BLE_Information BLE_Information = null)
        {
            // Keeps the array reference passed in; passing one of the BaudRate fields shares that
            // same array.
            BaudRate = baudRate;
            VID = vID;
            PID = pID;
            // BLE stays null when no Bluetooth details are given.
            this.BLE = BLE_Information;
        }

        public class BLE_Information
        {
            /// <summary>
            /// The constructor always replaces these defaults with its arguments, which must not be
            /// blank.
            /// </summary>
            public string BLE_Characteristics_Listen { get; private set; } = "65521";
            public string BLE_Characteristics_Write { get; private set; } = "65522";
            public int BLE_PackageLength { get; private set; } = 20;

            public BLE_Information(string BLEName, string BLE_Collection, string BLE_Characteristics_Listen, string BLE_Characteristics_Write, int BLE_PackageLength = 20)
            {
                // Each string argument must contain something other than whitespace; otherwise an
                // ArgumentException naming that parameter is thrown. BLE_PackageLength is not
                // checked.
                if (string.IsNullOrWhiteSpace(BLEName))
                {
                    throw new ArgumentException("message", nameof(BLEName));
                }

                if (string.IsNullOrWhiteSpace(BLE_Collection))
                {
                    throw new ArgumentException("message", nameof(BLE_Collection));
                }

                if (string.IsNullOrWhiteSpace(BLE_Characteristics_Listen))
                {
                    throw new ArgumentException("message", nameof(BLE_Characteristics_Listen));
                }

                if (string.IsNullOrWhiteSpace(BLE_Characteristics_Write))
                {
                    throw new ArgumentException("message", nameof(BLE_Characteristics_Write));
                }
                this.BLEName = BLEName;
                this.BLE_Collection = BLE_Collection;
                this.BLE_Characteristics_Listen = BLE_Characteristics_Listen;
                this.BLE_Characteristics_Write = BLE_Characteristics_Write;
                this.BLE_PackageLength = BLE_PackageLength;
            }

            public string BLEName { get; private set; }
            public string BLE_Collection { get; private set; }
        }
    }
}

namespace Connection.USB
{
    public class BaudRate
    {
        #region USB
        /// <summary>
        /// Only the field references are readonly; any caller can still change the contents of
        /// these arrays.
        /// </summary>
        public static readonly byte[] BaudRate9600 = new byte[] { 0, 1, 128, 37, 0, 0, 0, 0, 8 };
        public static readonly byte[] BaudRate19200 = new byte[] { 0, 1, 0, 75, 0, 0, 0, 0, 8 };
        public static readonly byte[] BaudRate38400 = new byte[] { 0, 1, 0, 150, 0, 0, 0, 0, 8 };
        public static readonly byte[] BaudRate57600 = new byte[] { 0, 1, 0, 225, 0, 0, 0, 0, 8 };
        public static readonly byte[] BaudRate115200 = new byte[] { 0, 1, 0, 194, 1, 0, 0, 0, 8 };
        #endregion

    }
}
