namespace TALTEDEX.Interface
{
	/// <summary>
	/// Zusammenfassung für MathCrc16.
	/// </summary>
	class MathCrc16
	{
		// constants
		private const ushort CRC16POLYREV = 0x8048;

		// Incremental CRC value updating
		// 16 bit CRC16 calculation
		// add one byte to CRC16
		public static ushort Add(ushort crc, ushort data)
		{
			// Shifts all 16 bits of data in, lowest bit first, so a byte from Calc also feeds
			// eight zero bits.
			for (ushort i=0 ; i<16 ; i++) 
			{
				ushort t = (ushort)(data & 1);
				ushort c = (ushort)(crc & 1);
				if (c != t)
					crc = (ushort)((crc>>1) ^ CRC16POLYREV);
				else
					crc >>= 1;
				data >>= 1;
			}
			return crc;
		}

        /// <summary>
        /// calculates a crc16 value
        /// </summary>
        /// <param name="StartValue">start value</param>
        /// <param name="Adr"></param>
		/// <param name="length"></param>
		/// <returns></returns>
		public static ushort Calc(ushort StartValue, byte[] Adr, uint length)
		{
            ushort ch;
			// Length above Adr.Length throws IndexOutOfRangeException; zero returns StartValue
			// unchanged.
			for (uint i=0 ; i<length ; i++) 
			{
				ch = Adr[i];
				StartValue = Add(StartValue, ch);
			}
			return StartValue;
		}
	}
}
