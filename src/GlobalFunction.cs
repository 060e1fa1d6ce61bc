/*
 * Collects static helpers used across the connection code: bit and byte conversions, hex
 * formatting and searching, decoding of ASCII hex digits out of received bytes, a blocking bridge
 * for async calls, dictionary-of-lists extensions and a recursive text dump of objects.
 * SearchArrayByArray relies on the fixed three-character spacing that ByteToHexString produces
 * with a one-character delimiter. PrintAllProperties uses ByteToHexString and Indent, and calls
 * itself recursively, passing its builder down by ref.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Connection
{
    public static class GlobalFunction
    {
        /// <summary>
        /// 支援 WinRT API 的藍芽，例如 OBDLinkMX+
        /// </summary>
        public static bool WinRT_API_Support => Bluetooth.GATT.PublicFunction.WinRT_API_Support;

        /// <summary>
        /// 二进制数组转换为整数
        /// </summary>
        public static int BitArrayToNumeral(BitArray binary)
        {
            int result = 0;
            // The first element of the BitArray is the most significant bit. For example, the bits
            // true, false, true (length 3) give 4 | 1 = 5. With more than 32 bits the shift counts
            // exceed an int, and C# masks them to five bits.
            for (int i = binary.Length, j = 0; j < i; j++)
                if (binary[j])
                    result |= 1 << i - 1 - j;
            return result;
        }

        /// <summary>
        /// Byte 轉 16 進位位元組字串
        /// </summary>
        /// <param name="Delimiter">分隔的</param>
        public static string ByteToHexString(byte[] p, string Delimiter)
        {
            // A null array yields an empty string. The capacity reserves two hex digits plus one
            // delimiter per byte, which is enough for a one-character delimiter. For example,
            // {0x0A, 0xFF} with "-" gives "0A-FF".
            StringBuilder str = new StringBuilder(p == null ? 0 : p.Length * 3);
            if (p != null)
                for (int i = 0; i < p.Length; i++)
                {
                    str.Append(p[i].ToString("X2"));
                    // No delimiter follows the last byte.
                    if (i != p.Length - 1) str.Append(Delimiter);
                }
            return str.ToString();
        }

        /// <summary>
        /// 搜尋陣列
        /// </summary>
        public static int SearchArrayByArray(byte[] bigarray, byte[] littlearray)
        {
            // Both sides use the same "," delimiter, so byte boundaries line up and a match can't
            // start in the middle of a byte's digits. An empty or null little array becomes an
            // empty string, which IndexOf finds at 0.
            string bigarrayString = ByteToHexString(bigarray, ",");
            string arrary = ByteToHexString(littlearray, ",");
            int p = bigarrayString.IndexOf(arrary);
            // Each byte takes three characters, so the character offset divided by 3 is the byte
            // index. For example, {01,02,03} searched for {02,03} matches at offset 3, which is
            // index 1. Not found gives -1.
            return p < 0 ? -1 : p / 3;
        }

        /// <summary>
        /// 4 個 Byte 的 ASCII 當成 16 進位數
        /// </summary>
        public static int FourByte_ToASCII_As_HEX_To_Int(List<byte> bytes, int index)
        {
            // Takes up to four bytes from index, or fewer if the list ends first, and reads them
            // as ASCII. For example, the bytes for "00FF" give 255.
            string 轉string = Encoding.ASCII.GetString(bytes.Skip(index).Take(4).ToArray());
            // Returns -1 when the taken text is exactly "Er".
            if (轉string == "Er") return -1;

            // Text that isn't valid hex makes Convert.ToInt32 throw a FormatException.
            return Convert.ToInt32(轉string, 16);
        }

        /// <summary>
        /// 2 個 Byte 的 ASCII 當成 16 進位數
        /// </summary>
        public static int TwoByte_ToASCII_As_HEX_To_Int(List<byte> bytes, int index)
        {
            // For example, the bytes for "1A" give 26.
            string 轉string = Encoding.ASCII.GetString(bytes.Skip(index).Take(2).ToArray());
            if (轉string == "Er") return -1;
            // An empty slice, as when index is at or past the end of the list, also returns -1
            // here.
            if (string.IsNullOrEmpty(轉string)) return -1;

            return Convert.ToInt32(轉string, 16);
        }

        /// <summary>
        /// 2 個 Byte 的 ASCII 當成 16 進位數
        /// </summary>
        public static int TwoByte_ToASCII_As_HEX_To_Int(byte[] bytes, int index)
        {
            // Decodes the same way as the list overload but has no empty-slice check, so an index
            // at or past the end of the array reaches Convert.ToInt32 with an empty string.
            string 轉string = Encoding.ASCII.GetString(bytes.Skip(index).Take(2).ToArray());
            if (轉string == "Er") return -1;

            return Convert.ToInt32(轉string, 16);
        }

        /// <summary>
        /// 4 個 Byte 的 ASCII
        /// </summary>
        public static string FourByte_ToASCII(List<byte> bytes, int index)
        {
            // Takes up to four characters; near the end of the list the string comes back shorter
            // rather than padded.
            return Encoding.ASCII.GetString(bytes.Skip(index).Take(4).ToArray());
        }

        /// <summary>
        /// 4 個 Byte 的 ASCII
        /// </summary>
        public static string FourByte_ToASCII(byte[] bytes, int index)
        {
            return Encoding.ASCII.GetString(bytes.Skip(index).Take(4).ToArray());
        }

        public static bool GetBit(byte Byte, int Index)
        {
            if (Index < 0 || Index > 7) throw new ArgumentOutOfRangeException("Index");
            // Index 0 is the least significant bit. For example, 0x04 with index 2 gives true.
            return (((Byte & (1 << Index)) >> Index) == 1);
        }

        /// <summary>
        /// Returns the changed copy; the argument is a value, so the caller's byte stays as it was.
        /// For example, 0x0F with index 1 and false gives 0x0D.
        /// </summary>
        public static byte SetBit(byte Byte, int Index, bool Bool)
        {
            if (Index < 0 || Index > 7) throw new ArgumentOutOfRangeException("Index");
            if (Bool) Byte |= (byte)(1 << Index);
            else Byte &= (byte)~(1 << Index);
            return Byte;
        }

        /// <summary>
        /// Writes the result back into the caller's variable instead of returning it.
        /// </summary>
        public static void SetBit(ref byte Byte, int Index, bool Bool)
        {
            if (Index < 0 || Index > 7) throw new ArgumentOutOfRangeException("Index");
            if (Bool) Byte = (byte)(Byte | (1 << Index));
            else Byte = (byte)(Byte & ~(1 << Index));
        }

        public static T InvokeAsyncMethod<T>(Func<Task<T>> func)
        {
            SynchronizationContext old = SynchronizationContext.Current;
            // Clearing the current context before calling func lets awaits inside it continue on
            // the thread pool instead of queuing back to this thread, which is blocked on Result.
            // Without this step a UI thread could end up waiting on itself forever.
            SynchronizationContext.SetSynchronizationContext(null);
            try
            {
                // Blocks until the task finishes; a failure comes out wrapped in an
                // AggregateException.
                return func().Result;
            }
            finally
            {
                // Puts the caller's context back once the result is in, or once func has failed.
                SynchronizationContext.SetSynchronizationContext(old);
            }
        }

        /// <summary>
        /// 新增或加入物件
        /// </summary>
        public static void Add(this Dictionary<string, List<string>> keyValuePairs, string key, string value)
        {
            // Creates the list the first time a key is used, so values for a key accumulate in
            // insertion order and duplicates are kept.
            if (!keyValuePairs.ContainsKey(key)) keyValuePairs.Add(key, new List<string>());
            keyValuePairs[key].Add(value);
        }

        /// <summary>
        /// Joins the lists of the given keys in the order the keys are passed; missing keys are
        /// skipped, and a key passed twice adds its list twice.
        /// </summary>
        public static List<string> Concat(this Dictionary<string, List<string>> keyValuePairs, params string[] keys)
        {
            List<string> L = new List<string>();
            foreach (var i in keys)
                if (keyValuePairs.ContainsKey(i)) L.AddRange(keyValuePairs[i]);
            return L;
        }

        /// <summary>
        /// Builds into a new StringBuilder seeded with the caller's text, then assigns it back
        /// through ref at the end, so the caller's variable points to a different builder
        /// afterwards. With append false the old text is cleared first; recursive calls pass true
        /// so their output accumulates.
        /// </summary>
        public static void PrintAllProperties(object obj, ref StringBuilder stringbuilder, string name = null, int 縮排 = 0, bool append = false)
        {
            if (!append) stringbuilder.Clear();
            var sb = new StringBuilder(stringbuilder.ToString());
            // A given name becomes an indented header line ending in a line break; for example,
            // name "Id" at indent 2 gives "  Id: \r\n". The scalar cases below strip the break so
            // the value stays on the header's line.
            name = name == null ? null : $"{Indent(縮排)}{name}: \r\n";
            // Case order matters: the concrete list and array types must come before IList[] and
            // IList, which would also match them.
            switch (obj)
            {
                case Dictionary<string, List<string>> o:
                    // The header is written again before each key.
                    foreach (var i in o)
                    {
                        sb.Append(name);
                        sb.Append($"{Indent(縮排 + 2)}{i.Key}: ");
                        sb.Append(Indent(縮排 + 2)).AppendLine(string.Join(", ", i.Value));
                    }
                    break;
                case List<int> o:
                    sb.Append(name);
                    sb.Append(Indent(縮排 + 2)).Append(string.Join(", ", o));
                    break;
                case List<double> o:
                    sb.Append(name);
                    sb.Append(Indent(縮排 + 2)).Append(string.Join(", ", o));
                    break;
                case List<string> o:
                    sb.Append(name);
                    sb.Append(Indent(縮排 + 2)).Append(string.Join(",", o));
                    break;
                case int[] o:
                    sb.Append(name);
                    sb.Append(Indent(縮排 + 2)).Append(string.Join(", ", o));
                    break;
                case byte[] o:
                    sb.Append(name);
                    sb.Append(Indent(縮排 + 2)).Append(ByteToHexString(o, ", "));
                    break;
                case List<byte> o:
                    sb.Append(name);
                    sb.Append(Indent(縮排 + 2)).Append(ByteToHexString(o.ToArray(), ", "));
                    break;
                case List<byte>[] o:
                    for (int i = 0; i < o.Length; i++)
                    {
                        // The index goes into the header. For example, "  Data: \r\n" becomes "
                        // Data:[0] \r\n". A null name adds no header here either.
                        sb.Append(name?.Replace(":", string.Format(":[{0}]", i)));
                        sb.Append(Indent(縮排 + 2)).AppendLine(ByteToHexString(o[i].ToArray(), ", "));
                    }
                    break;
                case List<int>[] o:
                    for (int i = 0; i < o.Length; i++)
                    {
                        sb.Append(name?.Replace(":", string.Format(":[{0}]", i)));
                        sb.Append(Indent(縮排 + 2)).AppendLine(string.Join(", ", o[i]));
                    }
                    break;
                case List<double>[] o:
                    for (int i = 0; i < o.Length; i++)
                    {
                        sb.Append(name?.Replace(":", string.Format(":[{0}]", i)));
                        sb.Append(Indent(縮排 + 2)).AppendLine(string.Join(", ", o[i]));
                    }
                    break;
                case List<DateTime> o:
                    sb.Append(name);
                    sb.Append(Indent(縮排 + 2)).Append(string.Join(", ", o.Select(x => x.ToString("yyyy-MM-dd HH:mm:ss"))));
                    break;
                case List<DateTimeOffset> o:
                    sb.Append(name);
                    sb.Append(Indent(縮排 + 2)).Append(string.Join(", ", o.Select(x => x.ToString("yyyy-MM-dd HH:mm:ss"))));
                    break;
                case DateTime o:
                    if (name != null) sb.Append(name.Replace("\r\n", ""));
                    sb.Append(Indent(縮排 + 2)).Append(o.ToString("yyyy-MM-dd HH:mm:ss"));
                    break;
                case DateTimeOffset o:
                    if (name != null) sb.Append(name.Replace("\r\n", ""));
                    sb.Append(Indent(縮排 + 2)).Append(o.ToString("yyyy-MM-dd HH:mm:ss"));
                    break;
                case IList[] o:
                    for (int i = 0; i < o.Length; i++)
                    {
                        sb.Append(name?.Replace(":", string.Format(":[{0}]", i)));
                        sb.Append(Indent(縮排 + 2)).AppendLine(string.Join(", ", o[i]));
                    }
                    break;
                case IList o:
                    sb.Append(name);
                    foreach (var item in o)
                    {
                        // Recurses into each item with append true so its text lands in the same
                        // builder, then adds an indented line after it.
                        PrintAllProperties(item, ref sb, name, 縮排, true);
                        sb.AppendLine(Indent(縮排 + 2));
                    }
                    break;
                default:
                    if (obj == null)
                    {
                        // A null value prints as the text null after the header.
                        if (name != null) sb.Append(name.Replace("\r\n", ""));
                        sb.Append("null");

                    }
                    else if (obj is string)
                    {
                        if (name != null) sb.Append(name.Replace("\r\n", ""));
                        sb.Append(obj);
                    }
                    else if (obj.GetType().IsClass)
                    {
                        sb.Append(name);
                        // Named objects indent their properties by two more, while a call with no
                        // name keeps the caller's indent; each property then recurses with its own
                        // name as header.
                        if (!string.IsNullOrEmpty(name)) 縮排 += 2;//非前兩次遞迴
                        // Reads the public properties through TypeDescriptor.
                        foreach (PropertyDescriptor descriptor in TypeDescriptor.GetProperties(obj))
                        {
                            PrintAllProperties(descriptor.GetValue(obj), ref sb, descriptor.Name, 縮排, true);
                        }
                        if (!string.IsNullOrEmpty(name)) 縮排 -= 2;//非前兩次遞迴
                    }
                    else if (obj.GetType().Equals(typeof((bool, Class.Command))))
                    {
                        (bool, Class.Command) bc = ((bool, Class.Command))obj;
                        sb.AppendLine(string.Format("Success: {0}", bc.Item1));
                        PrintAllProperties(bc.Item2, ref sb, "Command", 縮排, true);
                    }
                    else
                    {
                        // Other value types, such as numbers and enums, print through their
                        // ToString.
                        if (name != null) sb.Append(name.Replace("\r\n", ""));
                        sb.Append(obj);
                    }
                    break;
            }
            // Every call ends with a line break, so each nested value lands on its own line.
            stringbuilder = sb.AppendLine();
        }

        internal static string Indent(int n)
        {
            // Returns n spaces, or an empty string for 0.
            return string.Join("", Enumerable.Repeat(' ', n).ToArray());
        }
    }
}
