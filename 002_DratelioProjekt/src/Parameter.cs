using System;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;

namespace TALTEDEX.Interface
{
    /// <summary>
    /// Ein Geräteparameter mit Beschreibung und seinen Werten (ein Wert je SubID).
    /// </summary>
    public class Parameter
    {
        /// <summary>
        /// Datentypen eines Parameters; die Werte sind die Typcodes des Gerätes (Parameter 57).
        /// </summary>
        public enum DataTypes : ushort
        {
            /// <summary>
            /// DatenTyp is serialized as this number, so changing a value changes how saved
            /// parameters are interpreted.
            /// </summary>
            TYPE_uint8 = 1,
            TYPE_int8 = 2,
            TYPE_uint16 = 3,
            TYPE_int16 = 4,
            TYPE_uint32 = 5,
            TYPE_int32 = 6,
            TYPE_boolean = 7,
            TYPE_float32 = 8,
            TYPE_string = 11
        }

        #region ATTRIBUTES
        /// <summary>Parameter-ID, eindeutig im Gerät.</summary>
        public UInt16 ParaID;
        /// <summary>ID der Gruppe, in der der Parameter liegt.</summary>
        public UInt16 GruppenID;
        /// <summary>Name des Parameters.</summary>
        public String Bezeichnung;
        /// <summary>Beschreibung des Parameters.</summary>
        public String Beschreibung;
        /// <summary>Formatstring für die Anzeige eines Wertes, z.B. "{0}" oder "0x{0:X8}".</summary>
        public String Einheit;
        /// <summary>Typcode des Gerätes (siehe DataTypes).</summary>
        public UInt16 DatenTyp;
        /// <summary>Anzahl der Werte (SubIDs).</summary>
        public UInt16 AnzahlWerte;
        /// <summary>Zugriffsrechte (Bitfeld AccessFlags).</summary>
        public UInt16 Access;
        /// <summary>Die Werte des Parameters (null = noch nicht gelesen), im CLR-Typ des Datentyps.</summary>
        public object[] _Data;
        public object _MinValue;
        public object _MaxValue;
        public object _DefaultValue;

        internal Device Dev;
        #endregion ATTRIBUTES

        #region CONSTRUCTORS
        /// <summary>
        /// Für die XML-Serialisierung.
        /// </summary>
        public Parameter()
            : this(0)
        {
        }

        /// <summary>
        /// Parameter mit count Werten, die noch nicht gelesen sind.
        /// </summary>
        public Parameter(int count)
        {
            // count is truncated to UInt16, so above 65535 AnzahlWerte no longer equals
            // _Data.Length. A negative count throws when the array is created.
            AnzahlWerte = (UInt16)count;
            _Data = new object[count];
            // The default "{0}" makes Value show just the value when no unit is given.
            Einheit = "{0}";
        }

        public Parameter(Device dev, UInt16 GruppenID, UInt16 ParaID, String Bezeichnung, String Beschreibung, String Einheit, UInt16 count, DataTypes typ, UInt16 Access, String Standardwert)
            : this(count)
        {
            this.Dev = dev;
            this.GruppenID = GruppenID;
            this.ParaID = ParaID;
            this.Bezeichnung = Bezeichnung;
            this.Beschreibung = Beschreibung;
            this.Einheit = Einheit;
            this.DatenTyp = (UInt16)typ;
            this.Access = Access;
            // DatenTyp must be set above, because DataType reads it. A null or empty default
            // leaves _DefaultValue null.
            if (!String.IsNullOrEmpty(Standardwert))
                this._DefaultValue = Generic.ConvertToType(this.DataType, Standardwert);
        }
        #endregion CONSTRUCTORS

        #region PROPERTIES
        /// <summary>
        /// The English aliases are ignored, so each value is serialized only once, under its German
        /// field.
        /// </summary>
        [XmlIgnore]
        public UInt16 ParameterID { get { return ParaID; } set { ParaID = value; } }
        [XmlIgnore]
        public UInt16 GroupID { get { return GruppenID; } set { GruppenID = value; } }
        [XmlIgnore]
        public String Name { get { return Bezeichnung; } set { Bezeichnung = value; } }
        [XmlIgnore]
        public UInt16 SubIDCount { get { return AnzahlWerte; } set { AnzahlWerte = value; } }
        [XmlIgnore]
        public UInt16 AccessModes { get { return Access; } set { Access = value; } }
        [XmlIgnore]
        public Device Device { get { return Dev; } set { Dev = value; } }
        /// <summary>
        /// Casting never fails, so an unknown code yields an undefined enum value.
        /// </summary>
        [XmlIgnore]
        public DataTypes DataType { get { return (DataTypes)DatenTyp; } }

        /// <summary>
        /// Ungeformter Wert einer SubID als Text (null, solange er nicht gelesen wurde).
        /// </summary>
        public String this[int SubID]
        {
            get
            {
                // A SubID outside _Data throws IndexOutOfRangeException. The invariant culture
                // keeps '.' as the decimal point on every machine.
                object o = _Data[SubID];
                return o == null ? null : Convert.ToString(o, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Alle Werte ungeformt als Text (neues Array).
        /// </summary>
        [XmlIgnore]
        public String[] Values
        {
            get
            {
                // The length comes from _Data, not AnzahlWerte, because the public fields can
                // disagree.
                String[] values = new String[_Data.Length];
                for (int i = 0; i < values.Length; i++)
                    values[i] = this[i];
                return values;
            }
        }
        #endregion PROPERTIES

        #region METHODS
        /// <summary>
        /// Wert einer SubID, geformt mit Einheit.
        /// </summary>
        public String Value(int SubID)
        {
            // Unread values stay null, instead of String.Format turning them into an empty string.
            if (_Data[SubID] == null || String.IsNullOrEmpty(Einheit))
                return this[SubID];
            try
            {
                return String.Format(CultureInfo.InvariantCulture, Einheit, _Data[SubID]);
            }
            catch (FormatException)
            {
                // A format that does not fit the value throws FormatException, e.g. "0x{0:X8}" on
                // a float32. The unformatted text is shown instead.
                return this[SubID];
            }
        }

        /// <summary>
        /// Wert einer SubID ohne Formatierung.
        /// </summary>
        public String RawValue(int SubID)
        {
            return this[SubID];
        }

        /// <summary>
        /// Liest alle Werte vom Gerät.
        /// </summary>
        /// <returns>false, wenn das Lesen fehlschlug.</returns>
        public bool ReadFromDevice()
        {
            try
            {
                // Only the null check matters and the strings are discarded. Any exception,
                // including a null Dev, gives false.
                return Dev.PInterface.ReadFromDevice(this) != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike ReadFromDevice(), these overloads let exceptions, including a null Dev, reach the
        /// caller.
        /// </summary>
        public T ReadFromDevice<T>(UInt16 SubID)
        {
            return Dev.PInterface.ReadFromDevice<T>(this, SubID);
        }

        public T[] ReadFromDevice<T>()
        {
            return Dev.PInterface.ReadFromDevice<T>(this);
        }

        public bool WriteToDevice<T>(T value)
        {
            return WriteToDevice<T>(value, 0);
        }

        public bool WriteToDevice<T>(T value, UInt16 SubID)
        {
            return Dev.PInterface.WriteToDevice<T>(this, SubID, value);
        }

        public bool WriteToDevice<T>(T[] values)
        {
            return Dev.PInterface.WriteToDevice<T>(this, values);
        }

        public bool WriteToDevice(String[] values)
        {
            return Dev.PInterface.WriteToDevice(this, values);
        }

        /// <summary>
        /// Liest einen Wert dieses Parameters aus einem Stream (Format von WriteDataToStream).
        /// </summary>
        public object ReadDataFromStream(BinaryReader reader)
        {
            return Generic.ReadDataFromStream(this, reader);
        }

        /// <summary>
        /// Größe eines Wertes in Bytes (Strings: je Zeichen).
        /// </summary>
        public static int DataTypeSize(DataTypes typ)
        {
            switch (typ)
            {
                case DataTypes.TYPE_uint8:
                case DataTypes.TYPE_int8:
                case DataTypes.TYPE_boolean:
                // For strings this is bytes per character, without the terminating 0 written by
                // WriteDataToStream.
                case DataTypes.TYPE_string:
                    return 1;
                case DataTypes.TYPE_uint16:
                case DataTypes.TYPE_int16:
                    return 2;
                case DataTypes.TYPE_uint32:
                case DataTypes.TYPE_int32:
                case DataTypes.TYPE_float32:
                    return 4;
                default:
                    // Unknown codes give 0 here, while WriteDataToStream throws for them.
                    return 0;
            }
        }

        /// <summary>
        /// Schreibt einen Wert im Typ typ (little-endian; Strings als Zeichen mit abschliessender 0).
        /// </summary>
        public static void WriteDataToStream(BinaryWriter writer, DataTypes typ, object value)
        {
            // The unboxing casts below succeed only if v is exactly the matching CLR type,
            // otherwise they throw InvalidCastException.
            object v = Generic.ConvertToType(typ, value);
            switch (typ)
            {
                case DataTypes.TYPE_uint8: writer.Write((Byte)v); break;
                case DataTypes.TYPE_int8: writer.Write((SByte)v); break;
                case DataTypes.TYPE_uint16: writer.Write((UInt16)v); break;
                case DataTypes.TYPE_int16: writer.Write((Int16)v); break;
                case DataTypes.TYPE_uint32: writer.Write((UInt32)v); break;
                case DataTypes.TYPE_int32: writer.Write((Int32)v); break;
                // One byte, 1 or 0, matching DataTypeSize.
                case DataTypes.TYPE_boolean: writer.Write((Byte)((Boolean)v ? 1 : 0)); break;
                case DataTypes.TYPE_float32: writer.Write((Single)v); break;
                case DataTypes.TYPE_string:
                    // Each char keeps only its low byte, so characters above 255 change. An
                    // embedded '\0' looks like the terminator.
                    foreach (char c in (String)v)
                        writer.Write((Byte)c);
                    writer.Write((Byte)0);
                    break;
                default:
                    throw new ArgumentException("Unknown data type " + typ.ToString());
            }
        }
        #endregion METHODS
    }

    /// <summary>
    /// Hülle eines Parameters für die XML-Serialisierung der Geräteliste.
    /// </summary>
    public class SerializableParameter
    {
        public Parameter Parameter { get; set; }

        public SerializableParameter()
        {
        }
    }
}
