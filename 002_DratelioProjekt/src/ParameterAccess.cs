using System;

namespace TALTEDEX.Interface
{
    /// <summary>
    /// Zugriffsrechte eines Parameters (Bitfeld in Parameter.AccessModes, 255 = alle Rechte).
    /// </summary>
    public enum AccessFlags : ushort
    {
        viewerRead = 0x01,
        viewerWrite = 0x02,
        userRead = 0x04,
        userWrite = 0x08,
        proRead = 0x10,
        proWrite = 0x20,
        devRead = 0x40,
        devWrite = 0x80,
        /// <summary>
        /// Read flags combine to 0x55 and write flags to 0xAA; together they give 0xFF = 255, the
        /// "all rights" value.
        /// </summary>
        allRead = viewerRead | userRead | proRead | devRead,
        allWrite = viewerWrite | userWrite | proWrite | devWrite
    }

    /// <summary>
    /// Zugriffsrechte eines Parameters als Konstanten zum Maskieren von Parameter.AccessModes.
    /// </summary>
    public static class ParameterAccess
    {
        public static class Flag
        {
            /// <summary>
            /// A nonzero result of AccessModes &amp; Read means at least one level may read; Write
            /// works the same way.
            /// </summary>
            public const ushort Read = (ushort)AccessFlags.allRead;
            public const ushort Write = (ushort)AccessFlags.allWrite;
        }
    }

    /// <summary>
    /// Schnittstellentyp eines Gerätes; Null heisst: keine Verbindung.
    /// </summary>
    public static class ParaIfcType
    {
        public const Device.CommInterfaceType Null = Device.CommInterfaceType.OFFLINE;
    }
}
