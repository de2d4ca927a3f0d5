/*
 * Computes a 16-bit CRC bit by bit, least significant bit first, feeding each byte of a buffer
 * through Add. Calc returns the running value, so passing an earlier result as StartValue
 * continues a CRC across several buffers.
 */
using System;

namespace KwlInbetriebnahme.Generic
{
    class MathCrc16
    {
        const UInt16 CRC16POLYREV = 0x8048;

        /// <summary>
        /// When the low bits of data and crc differ, the right-shifted crc is XORed with
        /// CRC16POLYREV. Otherwise crc is only shifted.
        /// </summary>
        public static UInt16 Add(UInt16 crc, UInt16 data)
        {
            for (UInt16 n = 0; n <= 16; n++)
            {
                UInt16 CS = (UInt16)(data & 0x01);
                UInt16 CRC = (UInt16)(crc & 0x01);
                if (CRC != CS)
                    crc = (UInt16)((crc >> 1) ^ CRC16POLYREV);
                else
                    crc >>= 1;
                data >>= 1;
            }
            return crc;
        }


        public static UInt16 Calc(UInt16 StartValue, byte[] Adr, UInt32 length)      //checksum caculation starts here, already defined crc,text Adress and length should be brought into function for checksum calculation
        {
            UInt16 data;
            // length must not exceed Adr.Length.
            for (UInt32 i = 0; i < length; i++)
            {
                data = Adr[i];
                StartValue = Add(StartValue, data);
            }
            return StartValue;
        }
    }
}
