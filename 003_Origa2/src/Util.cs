/*
 * Converts between unsigned integers, floats, hex strings and byte arrays. Multi-byte values are
 * read most significant byte first, but ConvertToBytes writes least significant byte first, so the
 * two do not round-trip. Range loops stop at the array's end instead of throwing, and parse
 * failures give zeros.
 */
using System;

namespace Origa2
{
    public partial class Util
    {
        public static byte[] PopulateByteArray(int size, byte value)
        {
            byte[] data = new byte[size];
            for (int i = 0; i < data.Length; i++)
                data[i] = value;
            return data;
        }

        public static UInt32 ConvertBytes(byte[] b, int count = 4, int offset = 0)
        {
            UInt32 retVal = 0;
            // Each byte is shifted in from the right, so {0x12, 0x34} with count 2 gives 0x1234;
            // beyond four bytes, the earliest ones are shifted out.
            for(int i = offset; i < Math.Min(offset + count, b.Length); i++)
            {
                retVal = (retVal << 8) + (UInt32)b[i];
            }
            return retVal;
        }

        public static void ConvertToBytes(UInt32 val, byte[] b, int count = 4, int offset = 0)
        {
            // Writes val's lowest byte first, so 0x1234 with count 2 stores 0x34 and then 0x12.
            for (int i = offset; i < Math.Min(offset + count, b.Length); i++)
            {
                b[i] = (byte)(val & 0x000000FF);
                val >>= 8;
            }
        }

        public static String ByteArrayToHex(byte[] b, int count=4, int offset = 0)
        {
            
            System.Text.StringBuilder hex = new System.Text.StringBuilder();
            for (int i = offset; i < Math.Min(b.Length, offset + count); i++)
            {
                hex.Append(String.Format("{0:X2}", b[i]));
            }
            return hex.ToString();
        }

        public static double Convert4BytesDouble(byte[] b, int offset = 0)
        {
            // Reverses the four big-endian bytes into bb and zero-fills any that lie past b's end,
            // because BitConverter reads in the host's byte order; the resulting float is widened
            // to double.
            byte[] bb = new byte [4];
            for (int i = 0; i < 4; i++)
            {
                if (offset + (3 - i) < b.Length)
                {
                    bb[i] = b[offset +(3 - i)];
                }
                else
                    bb[i] = 0x00;
            }
            return BitConverter.ToSingle(bb, 0);
        }

        public static byte[] HexToByteArray(String s, int size)
        {
            byte[] b = Util.PopulateByteArray(size, 0);
            
            s = s.Trim().ToUpper();
            if (s.StartsWith("0X"))
                s = s.Substring(2);

            // An odd trailing digit is ignored and a non-hex pair becomes 0, so "0x1A2" with size
            // 4 gives {0x1A, 0, 0, 0}.
            for (int i = 0; i < Math.Min(s.Length / 2, size); i++)
            {
                try
                {
                    b[i] = (Byte)int.Parse(s.Substring(2 * i, 2), System.Globalization.NumberStyles.HexNumber);
                }
                catch (Exception)
                {
                    b[i] = 0x00;
                }
            }
            return b;
        }

        public static bool ToUint(String s, out uint val)
        {
            bool retVal = false;

            // Only a 0x prefix selects hex; otherwise the string is parsed as decimal in the
            // current culture, and val is 0 whenever false is returned.
            s = s.Trim().ToLower();
            if (s.StartsWith("0x"))
            {
                if (UInt32.TryParse(s.Substring(2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out val))
                {
                    retVal = true;
                }
                else
                    val = 0;
            }
            else if (UInt32.TryParse(s, out val))
            {
                retVal = true;
            }
            else
                val = 0;
            return retVal;
        }
    }
}
