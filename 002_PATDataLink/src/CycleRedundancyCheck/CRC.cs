/*
 * Table-driven 16-bit CRC with polynomial 0x1021 (4129), initial value 0, and bits processed most
 * significant first. The static constructor fills the 256-entry table once, before any other use
 * of the class. Calculate returns the CRC low byte first. Check recomputes the CRC over all bytes
 * except the last two and compares the result with those two bytes in the same order.
 */
using System;

namespace PATDataLink.CycleRedundancyCheck
{
    internal static class CRC
    {
        private const UInt16 _poly = 4129;
        private static UInt16[] _table = new UInt16[256];
        private static UInt16 _initialValue = 0;

        static CRC()
        {
            UInt16 value, temp;

            for (int i = 0; i < _table.Length; ++i)
            {
                value = 0;
                // Each entry is the CRC of the single byte i placed in the top of the register;
                // for example, entry 1 works out to 0x1021.
                temp = (UInt16)(i << 8);

                for (int j = 0; j < 8; ++j)
                {
                    if (((value ^ temp) & 0x8000) != 0)
                    {
                        value = (UInt16)((value << 1) ^ _poly);
                    }
                    else
                    {
                        value <<= 1;
                    }
                    temp <<= 1;
                }
                _table[i] = value;
            }
        }

        public static bool Check(byte[] data)
        {
            // Data shorter than two bytes throws an index-out-of-range exception here.
            byte byte0 = data[data.Length-2];
            byte byte1 = data[data.Length - 1];

            byte[] original = new byte[data.Length - 2];

            for (int i = 0; i < original.Length; i++)
            {
                original[i] = data[i];
            }

            byte[] crc = Calculate(original);

            if (byte0 == crc[0] && byte1 == crc[1])
            {
                return true;
            }
            return false;
        }

        public static byte[] Calculate(byte[] data)
        {
            UInt16 value = _initialValue;

            for (int i = 0; i < data.Length; ++i)
            {
                // Shifts the register one byte left, dropping overflow through the UInt16 cast,
                // and XORs in the table entry for the old top byte XORed with the input byte. For
                // the single byte 0x01 this gives table[1] = 0x1021.
                value = (UInt16)(value << 8 ^ _table[value >> 8 ^ (0xff & data[i])]);
            }

            byte[] bytes = new byte[2];

            // Low byte first, so the single byte 0x01 yields {0x21, 0x10}.
            bytes[0] = (byte)(value & 0x00FF);    
            bytes[1] = (byte)(value >> 8);    

            return bytes;
        }
    }
}
