using System.Collections;
using System.Text;
using Connection.Class;
using Connection.USB;

namespace Connection.Tests
{
    public class HelperTests
    {
        [Fact]
        public void BleInformationRejectsEachBlankStringNamingIt()
        {
            // Whitespace, empty, null and tab are all refused, and ParamName tells which argument
            // failed.
            Assert.Equal("BLEName", Assert.Throws<ArgumentException>(() => new Variable.BLE_Information(" ", "s", "l", "w")).ParamName);
            Assert.Equal("BLE_Collection", Assert.Throws<ArgumentException>(() => new Variable.BLE_Information("n", "", "l", "w")).ParamName);
            Assert.Equal("BLE_Characteristics_Listen", Assert.Throws<ArgumentException>(() => new Variable.BLE_Information("n", "s", null, "w")).ParamName);
            Assert.Equal("BLE_Characteristics_Write", Assert.Throws<ArgumentException>(() => new Variable.BLE_Information("n", "s", "l", "\t")).ParamName);
        }

        [Fact]
        public void BaudRatePresetsCarryTheBaudLittleEndianInBytesTwoToFive()
        {
            // Each key is the expected baud. Bytes 2 to 5 of the preset hold it little-endian, so
            // 9600 (0x2580) appears as 80 25 00 00.
            var presets = new Dictionary<uint, byte[]>
            {
                [9600] = BaudRate.BaudRate9600,
                [19200] = BaudRate.BaudRate19200,
                [38400] = BaudRate.BaudRate38400,
                [57600] = BaudRate.BaudRate57600,
                [115200] = BaudRate.BaudRate115200,
            };
            foreach (var preset in presets)
                Assert.Equal(preset.Key, BitConverter.ToUInt32(preset.Value, 2));
        }

        [Fact]
        public void BitsBytesAndHexConvert()
        {
            // Index 0 is the least significant bit: true, false, true gives 1 + 4 = 5.
            Assert.Equal(5, GlobalFunction.BitArrayToNumeral(new BitArray(new[] { true, false, true })));
            Assert.Equal("0A,FF", GlobalFunction.ByteToHexString(new byte[] { 0x0A, 0xFF }, ","));
            Assert.Equal("", GlobalFunction.ByteToHexString(null, ","));
            // ToHexString puts a space after every byte, trailing one included. ByteToHexString
            // only puts the separator between bytes.
            Assert.Equal("0A FF ", Connection.ToHexString(new byte[] { 0x0A, 0xFF }));
            Assert.Equal("", Connection.ToHexString(null));
        }

        [Fact]
        public void SearchArrayByArrayGivesTheByteIndexOrMinusOne()
        {
            var big = new byte[] { 0x01, 0x02, 0x03, 0x12, 0x30 };
            Assert.Equal(0, GlobalFunction.SearchArrayByArray(big, new byte[] { 0x01, 0x02 }));
            Assert.Equal(3, GlobalFunction.SearchArrayByArray(big, new byte[] { 0x12, 0x30 }));
            // The bytes must appear in the same order and next to each other. Here 02 and 03 are
            // present but reversed, so the result is -1.
            Assert.Equal(-1, GlobalFunction.SearchArrayByArray(big, new byte[] { 0x03, 0x02 }));
        }

        [Fact]
        public void AsciiHexReadersParseHexTextAndGiveMinusOneForEr()
        {
            // Offsets: 2 to 5 are "1A2F", 6 to 7 are "7F", 8 to 9 are "Er", and 10 is past the
            // end.
            var text = Encoding.ASCII.GetBytes("xx1A2F7FEr").ToList();
            Assert.Equal(0x1A2F, GlobalFunction.FourByte_ToASCII_As_HEX_To_Int(text, 2));
            Assert.Equal(0x7F, GlobalFunction.TwoByte_ToASCII_As_HEX_To_Int(text, 6));
            Assert.Equal(0x7F, GlobalFunction.TwoByte_ToASCII_As_HEX_To_Int(text.ToArray(), 6));
            // "Er" gives -1 for the list readers and for the array reader. The two-byte list
            // reader also gives -1 at an offset past the end.
            Assert.Equal(-1, GlobalFunction.FourByte_ToASCII_As_HEX_To_Int(text, 8));
            Assert.Equal(-1, GlobalFunction.TwoByte_ToASCII_As_HEX_To_Int(text, 8));
            Assert.Equal(-1, GlobalFunction.TwoByte_ToASCII_As_HEX_To_Int(text.ToArray(), 8));
            Assert.Equal(-1, GlobalFunction.TwoByte_ToASCII_As_HEX_To_Int(text, 10));
            // "xx1A" is neither hex nor "Er", so parsing throws instead of returning -1.
            Assert.Throws<FormatException>(() => GlobalFunction.FourByte_ToASCII_As_HEX_To_Int(text, 0));
            Assert.Equal("1A2F", GlobalFunction.FourByte_ToASCII(text, 2));
            // FourByte_ToASCII returns the raw text, "Er" included, without interpreting it.
            Assert.Equal("7FEr", GlobalFunction.FourByte_ToASCII(text.ToArray(), 6));
        }

        [Fact]
        public void GetBitAndSetBitTakeBitsZeroToSeven()
        {
            // 0x05 is 0b101, so bit 2 is set and bit 1 is clear.
            Assert.True(GlobalFunction.GetBit(0x05, 2));
            Assert.False(GlobalFunction.GetBit(0x05, 1));
            Assert.Equal(0x80, GlobalFunction.SetBit(0x00, 7, true));
            Assert.Equal(0x04, GlobalFunction.SetBit(0x05, 0, false));
            byte value = 0x01;
            // 0x01 becomes 0x09 once bit 3 is set, then 0x08 once bit 0 is cleared.
            GlobalFunction.SetBit(ref value, 3, true);
            GlobalFunction.SetBit(ref value, 0, false);
            Assert.Equal(0x08, value);

            // Bit indices outside 0 to 7 throw for every overload.
            Assert.Throws<ArgumentOutOfRangeException>(() => GlobalFunction.GetBit(0, 8));
            Assert.Throws<ArgumentOutOfRangeException>(() => GlobalFunction.SetBit(0, -1, true));
            Assert.Throws<ArgumentOutOfRangeException>(() => GlobalFunction.SetBit(ref value, 8, true));
        }

        [Fact]
        public void DictionaryAddKeepsInsertionOrderAndConcatFollowsTheKeys()
        {
            var claims = new Dictionary<string, List<string>>();
            // Add appends to the key's list and creates the list on first use.
            claims.Add("a", "1");
            claims.Add("b", "2");
            claims.Add("a", "3");
            // Values follow the keys in argument order: "a" yields 1 then 3, a repeated key
            // repeats its values, and a missing key adds nothing.
            Assert.Equal(new[] { "2", "1", "3", "2" }, claims.Concat("b", "a", "missing", "b"));
        }

        [Fact]
        public void InvokeAsyncMethodBlocksForTheResultAndPutsTheContextBack()
        {
            // A non-null context is installed so the test can see that it is still current after a
            // result and after a fault.
            var context = new SynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                Assert.Equal(42, GlobalFunction.InvokeAsyncMethod(async () => { await Task.Yield(); return 6 * 7; }));
                Assert.Same(context, SynchronizationContext.Current);
                // The fault surfaces wrapped in AggregateException, not as the inner
                // TimeoutException.
                Assert.Throws<AggregateException>(() => GlobalFunction.InvokeAsyncMethod<int>(async () => { await Task.Yield(); throw new TimeoutException(); }));
                Assert.Same(context, SynchronizationContext.Current);
            }
            finally
            {
                // Cleared so later tests on this thread run without a context.
                SynchronizationContext.SetSynchronizationContext(null);
            }
        }

        /// <summary>
        /// One property of each shape the dumper handles: a plain value, a nested object, a list
        /// and a byte array.
        /// </summary>
        class Reading
        {
            public string Name { get; set; } = "probe";
            public Inner Inner { get; set; } = new Inner();
            public List<int> Values { get; set; } = new List<int> { 1, 2 };
            public byte[] Raw { get; set; } = { 0x0A, 0xFF };
        }

        class Inner
        {
            public int Level { get; set; } = 3;
        }

        [Fact]
        public void PrintAllPropertiesDumpsNestedPropertiesListsAndBytes()
        {
            var n = Environment.NewLine;
            var dump = new StringBuilder("left over");

            GlobalFunction.PrintAllProperties(new Reading(), ref dump);

            // "left over" is gone, so each call starts a fresh dump. Nested blocks follow a
            // literal "\r\n", are indented two spaces and end with an extra blank line. Bytes
            // print as hex joined by ", ".
            Assert.Equal($"Name: probe{n}Inner: \r\n  Level: 3{n}{n}Values: \r\n  1, 2{n}Raw: \r\n  0A, FF{n}{n}", dump.ToString());

            // A top-level sequence prints each element as one indented line.
            GlobalFunction.PrintAllProperties(new[] { new List<int> { 1, 2 }, new List<int> { 3 } }, ref dump);

            Assert.Equal($"  1, 2{n}  3{n}{n}", dump.ToString());
        }

        [Fact]
        public void PrintAllPropertiesDumpsWhatSendMessageReturns()
        {
            var n = Environment.NewLine;
            var dump = new StringBuilder();
            (bool, Command) sent = (true, new Command { CMD = 0x21, Device = 2, Data = new byte[] { 3 } });

            GlobalFunction.PrintAllProperties(sent, ref dump);

            // The unnamed tuple's items print as Success and Command, the pair SendMessage
            // returns. CMD 0x21 prints as decimal 33, and each nesting level adds two spaces.
            Assert.Equal($"Success: True{n}Command: \r\n  CMD: 33{n}  Device: 2{n}  Data: \r\n    03{n}{n}{n}", dump.ToString());
        }

        [Fact]
        public void MessageClonesCopyTheByteArraysAndStartAtIndexZero()
        {
            // The original's Index is 1, yet both clones start at 0. They also own their arrays,
            // so writing to a copy leaves the original unchanged.
            var original = new Message(7, new byte[] { 1, 2 }, new byte[] { 3 }) { Index = 1 };
            foreach (var copy in new[] { (Message)original.Clone(), original.DeepClone() })
            {
                Assert.Equal(7, copy.Command);
                Assert.Equal(0, copy.Index);
                Assert.Equal(original.Array, copy.Array);
                copy.Array[0][0] = 9;
                Assert.Equal(1, original.Array[0][0]);
            }
        }

        [Fact]
        public void WinRtSupportFollowsTheRadio()
        {
            Assert.True(GlobalFunction.WinRT_API_Support);
        }
    }
}
