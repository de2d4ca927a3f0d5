/*
 * Splits a 17 to 20 character serial string into fixed-width fields and checks it by comparing its
 * trailing characters with a CRC16 of the first 16 characters. The constructor does all the
 * parsing, so the fields are filled once and only there. The Serial property is not set by this
 * code.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace KwlInbetriebnahme.Generic
{
    class KwlSerial
    {
        public string Serial { get; set;}
        public string SerialPrefix;
        public string PartNumberFromSerial;
        public string ProduktionYear;
        public string ProduktionWeek;
        public string RandomSerialPart;
        public string Checksum;
        public bool IsSerialValid;

        private void CreateSerialInfoFromSerial(string serial)
        {
            // IsSerialValid stays false on every early return, so null, too short or too long
            // input leaves the field strings unset.
            IsSerialValid = false;

            if (serial == null)
                return;

            // The fields before the checksum take 16 characters, so 17 leaves a 1-character
            // checksum and 20 leaves 4.
            if (serial.Length < 17)
                return;

            if (serial.Length > 20)
                return;

            String ReadOut = String.Copy(serial);

            SerialPrefix = ReadOut.Substring(0, 1);
            ReadOut = ReadOut.Remove(0, 1);

            ProduktionYear = ReadOut.Substring(0, 2);
            ReadOut = ReadOut.Remove(0, 2);

            ProduktionWeek = ReadOut.Substring(0, 2);
            ReadOut = ReadOut.Remove(0, 2);

            PartNumberFromSerial = ReadOut.Substring(0, 5);
            ReadOut = ReadOut.Remove(0, 5);

            RandomSerialPart = ReadOut.Substring(0, 6);
            ReadOut = ReadOut.Remove(0, 6);

            // The 1 to 4 characters left after removing the 1+2+2+5+6 field characters.
            Checksum = ReadOut;

            IsSerialValid = CheckSerialChecksum(Checksum, serial);
            
        }

        private bool CheckSerialChecksum(string crc, string serial)
        {
            // Only the five fields are hashed. The checksum text is not part of the input.
            string tmp = serial.Substring(0, 16);

            UInt16 checksum = 0;

            byte[] Adr = Encoding.UTF8.GetBytes(tmp);
            checksum = MathCrc16.Calc(checksum, Adr, (uint)Adr.Length);
            string tmpP = checksum.ToString("X4");
            // Hex formatting pads only up to the given width, so CRC 0x00AB matches "AB", "0AB" or
            // "00AB". CRC 0x12AB still formats to "12AB" under X2 and so matches only a
            // 4-character checksum.
            switch (crc.Length)
            {               
                case 0:
                    return false;

                case 1:
                    if (checksum.ToString("X1") == crc)
                        return true;
                    else return false;
                case 2:
                    if (checksum.ToString("X2") == crc)
                        return true;
                    else return false;
                case 3:
                    if (checksum.ToString("X3") == crc)
                        return true;
                    else return false;
                case 4:
                    if (checksum.ToString("X4") == crc)
                        return true;
                    else return false;
                default:
                    return false;
            }
        }

        public KwlSerial(string serial)
        {
            CreateSerialInfoFromSerial(serial);
        }
    }
}
