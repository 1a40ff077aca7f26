/*
 * Holds 16 bytes of pseudo-random memory content together with a parallel array of hex strings
 * that starts out empty. Byte1, Byte2, Byte3 and Values all return and replace the same mem array,
 * while Byte0 exposes hexMem.
 */
using System;

namespace Origa2
{
    public class MemoryContent
    {
        byte[] mem;
        string[] hexMem;

        public MemoryContent()
        {
            mem = new byte[0x10];
            // A fixed seed yields the same byte sequence on every run; Next(0, 255) excludes 255,
            // so the bytes range from 0 to 254.
            Random rnd = new Random(4711);
            hexMem = new string[0x10];

            for (int i = 0; i < Values.Length; i++)
            {
                Values[i] = (byte)rnd.Next(0, 255);
            }
        }

        public byte[] Values
        {
            get { return mem; }
            set { mem = value; }
        }

        public string[] Byte0
        {
            get { return hexMem; }
            set { hexMem = value; }
        }

        public byte[] Byte1
        {
            get { return mem; }
            set { mem = value; }
        }

        public byte[] Byte2
        {
            get { return mem; }
            set { mem = value; }
        }

        public byte[] Byte3
        {
            get { return mem; }
            set { mem = value; }
        }
    }
}
