/*
 * Holds the firmware details of a device or update file and turns them into display text: a
 * version string and a date decoded from a packed 32-bit timestamp. The class is marked
 * Serializable, so whole instances can be serialized.
 */
using System;

namespace KWL_Update
{
    /// <summary>
    /// Firmware-Informationen eines Geraets oder einer Update-Datei (Parameter 39 - 44)
    /// </summary>
    [Serializable]
    public class Device_Info
    {
        /// <summary>
        /// Starts as true. Only false changes GetFirmwareVersionString, which then returns "Version
        /// -" instead of High.Low.
        /// </summary>
        public bool IsValidFirmwareInfo = true;
        public String FirmwareName;
        public UInt32 FirmwareChecksum;
        public UInt32 FirmwareSize;
        public UInt32 FirmwareVersionHigh;
        public UInt32 FirmwareVersionLow;
        public UInt32 FirmwareUpdateDateTime;
        public String DeviceInfoText;

        public String GetFirmwareVersionString()
        {
            if (IsValidFirmwareInfo == false)
                return "Version -";
            return "Version " + FirmwareVersionHigh.ToString() + "." + FirmwareVersionLow.ToString();
        }

        /// <summary>
        /// Zeitpunkt des letzten Updates; gepackt wie in Form1.WriteFirmwareInfo:
        /// Jahr (ab Bit 20), Monat (4 Bit), Tag (5 Bit), Stunde (5 Bit), Minute (6 Bit)
        /// </summary>
        public String GetUpdateDateTime()
        {
            // Bit layout: year in bits 20-31, month in 16-19, day in 11-15, hour in 6-10, minute
            // in 0-5. For example, (2024<<20)|(3<<16)|(15<<11)|(14<<6)|30 gives 15.03.2024 14:30.
            int Year = (int)(FirmwareUpdateDateTime >> 20);
            int Month = (int)((FirmwareUpdateDateTime >> 16) & 0x0F);
            int Day = (int)((FirmwareUpdateDateTime >> 11) & 0x1F);
            int Hour = (int)((FirmwareUpdateDateTime >> 6) & 0x1F);
            int Minute = (int)(FirmwareUpdateDateTime & 0x3F);

            // The month is checked before DaysInMonth is called, because DaysInMonth would throw
            // on a bad month. A zero timestamp yields year 0 and returns "-".
            if ((Year < 1) || (Month < 1) || (Month > 12) || (Day < 1) || (Day > DateTime.DaysInMonth(Year, Month)) || (Hour > 23) || (Minute > 59))
                return "-";

            return new DateTime(Year, Month, Day, Hour, Minute, 0).ToString("dd.MM.yyyy HH:mm");
        }
    }
}
