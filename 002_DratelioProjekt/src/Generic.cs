/*
 * Converts parameter values between text or loose objects, the CLR type matching a device data
 * type, and the little-endian bytes sent to the device. ClrType is the mapping the others build
 * on; values are normalised by ConvertToType before Parameter.WriteDataToStream writes them, and
 * ReadDataFromStream reverses that encoding for one value.
 */
using System;
using System.Globalization;
using System.IO;

namespace TALTEDEX.Interface
{
    /// <summary>
    /// Kodierung der Parameterwerte für die Übertragung (little-endian, Strings nullterminiert).
    /// </summary>
    public static class Generic
    {
        /// <summary>
        /// CLR-Typ, in dem die Werte eines Datentyps in Parameter._Data liegen.
        /// </summary>
        internal static Type ClrType(Parameter.DataTypes typ)
        {
            switch (typ)
            {
                case Parameter.DataTypes.TYPE_uint8: return typeof(Byte);
                case Parameter.DataTypes.TYPE_int8: return typeof(SByte);
                case Parameter.DataTypes.TYPE_uint16: return typeof(UInt16);
                case Parameter.DataTypes.TYPE_int16: return typeof(Int16);
                case Parameter.DataTypes.TYPE_uint32: return typeof(UInt32);
                case Parameter.DataTypes.TYPE_int32: return typeof(Int32);
                case Parameter.DataTypes.TYPE_boolean: return typeof(Boolean);
                case Parameter.DataTypes.TYPE_float32: return typeof(Single);
                case Parameter.DataTypes.TYPE_string: return typeof(String);
                // DataType is a plain cast of the stored code, so codes with no enum member, such
                // as 9 or 10, reach this line and throw.
                default: throw new ArgumentException("Unknown data type " + typ.ToString());
            }
        }

        /// <summary>
        /// Wandelt einen Wert (auch Text) in den CLR-Typ des Datentyps.
        /// </summary>
        internal static object ConvertToType(Parameter.DataTypes typ, object value)
        {
            Type t = ClrType(typ);
            // A value already of exactly the target type comes back as the same object. Anything
            // else is converted with the invariant culture, so "1.5" becomes 1.5f in any locale,
            // while "300" for uint8 throws OverflowException and null for a numeric type throws.
            if (value != null && value.GetType() == t) return value;
            if (t == typeof(String)) return Convert.ToString(value, CultureInfo.InvariantCulture);
            return Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
        }

        public static byte[] GetValueData(Parameter p, String value)
        {
            return GetValueData(p, new String[] { value });
        }

        public static byte[] GetValueData(Parameter p, String[] values)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                BinaryWriter writer = new BinaryWriter(stream);
                // Values go back to back with no count or separator; for uint16, "1" and "2" give
                // the four bytes 01 00 02 00.
                foreach (String s in values)
                    Parameter.WriteDataToStream(writer, p.DataType, s);
                // Flush pushes anything the writer still holds into the stream before ToArray
                // copies it.
                writer.Flush();
                return stream.ToArray();
            }
        }

        public static object ReadDataFromStream(Parameter p, BinaryReader reader)
        {
            switch (p.DataType)
            {
                case Parameter.DataTypes.TYPE_uint8: return reader.ReadByte();
                case Parameter.DataTypes.TYPE_int8: return reader.ReadSByte();
                case Parameter.DataTypes.TYPE_uint16: return reader.ReadUInt16();
                case Parameter.DataTypes.TYPE_int16: return reader.ReadInt16();
                case Parameter.DataTypes.TYPE_uint32: return reader.ReadUInt32();
                case Parameter.DataTypes.TYPE_int32: return reader.ReadInt32();
                // Any non-zero byte reads as true.
                case Parameter.DataTypes.TYPE_boolean: return reader.ReadByte() != 0;
                case Parameter.DataTypes.TYPE_float32: return reader.ReadSingle();
                case Parameter.DataTypes.TYPE_string:
                    String s = String.Empty;
                    // Reads until a zero byte or the end of the stream, each byte becoming the
                    // char with the same code. Bytes 41 42 00 43 give "AB" and leave the position
                    // on 43. The Length check needs a stream that supports it.
                    while (reader.BaseStream.Position < reader.BaseStream.Length)
                    {
                        Byte b = reader.ReadByte();
                        if (b == 0) break;
                        s += (char)b;
                    }
                    return s;
                default:
                    throw new ArgumentException("Unknown data type " + p.DataType.ToString());
            }
        }

        public static void WriteDataToStream<T>(Parameter p, BinaryWriter writer, T value)
        {
            // Only forwards; converting the value to the parameter's type happens in
            // Parameter.WriteDataToStream.
            Parameter.WriteDataToStream(writer, p.DataType, value);
        }

        /// <summary>
        /// Wandelt einen Float-Wert des Gerätes (Min/Max/Standard, Parameter 66) in den Typ des Parameters,
        /// begrenzt auf dessen Wertebereich.
        /// </summary>
        public static object ObjectFromFloat32(Parameter p, float value)
        {
            switch (p.DataType)
            {
                case Parameter.DataTypes.TYPE_float32: return value;
                case Parameter.DataTypes.TYPE_string: return Convert.ToString(value, CultureInfo.InvariantCulture);
                case Parameter.DataTypes.TYPE_boolean: return value != 0;
            }
            Type t = ClrType(p.DataType);
            // The bounds come by reflection from the numeric CLR type, for example 0 and 255 for
            // Byte.
            double min = Convert.ToDouble(t.GetField("MinValue").GetValue(null));
            double max = Convert.ToDouble(t.GetField("MaxValue").GetValue(null));
            // Clamping before rounding keeps the result inside the type, so ChangeType cannot
            // overflow; for uint8, 300.7 gives 255 and -3 gives 0. Math.Round takes halves to the
            // even neighbour, so 2.5 gives 2 and 3.5 gives 4.
            double v = Math.Round(Math.Max(min, Math.Min(max, value)));
            return Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
        }
    }
}
