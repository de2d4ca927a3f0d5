/*
 * Checks the library core against fixed values without any connection. It encodes each data type
 * to bytes and decodes it back, converts values of another type to the parameter's type, and tells
 * formatted values from raw ones. It also saves a device with grouped parameters to a file,
 * reloads it and exports it as CSV. The tests build Parameter objects directly by setting the data
 * type and filling _Data. NeuerParameter also registers each parameter in its device's table,
 * where the group and file code look it up.
 */
using System;
using System.IO;
using System.Linq;
using TALTEDEX.Interface;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Kern der Bibliothek: Kodierung der Datentypen, Werteformen, Gerätedateien (L12).
    /// </summary>
    public class CoreTests
    {
        /// <summary>
        /// The number of values fixes the parameter's element count, and a null value leaves that
        /// element empty. Parameter 51 relies on this: its third element must still be null after
        /// saving and reloading. An existing entry with the same id in the device's table is
        /// replaced.
        /// </summary>
        static Parameter NeuerParameter(Device dev, ushort id, ushort gruppe, Parameter.DataTypes typ, params object[] werte)
        {
            Parameter p = new Parameter(werte.Length);
            p.ParaID = id;
            p.GruppenID = gruppe;
            p.DatenTyp = (ushort)typ;
            // The name "P" plus the id is what the CSV export is later expected to contain, for
            // example "P51".
            p.Bezeichnung = "P" + id;
            p.Dev = dev;
            for (int i = 0; i < werte.Length; i++) p._Data[i] = werte[i];
            dev.Parameters[id] = p;
            return p;
        }

        /// <summary>
        /// Expected lengths are 1 byte for the 8-bit types and boolean, 2 for 16-bit, and 4 for
        /// 32-bit and float32. The string "KWL" also takes 4: three characters plus the terminating
        /// zero byte checked in the next test.
        /// </summary>
        [Theory]
        [InlineData(Parameter.DataTypes.TYPE_uint8, "200", (byte)200, 1)]
        [InlineData(Parameter.DataTypes.TYPE_int8, "-5", (sbyte)-5, 1)]
        [InlineData(Parameter.DataTypes.TYPE_uint16, "65000", (ushort)65000, 2)]
        [InlineData(Parameter.DataTypes.TYPE_int16, "-300", (short)-300, 2)]
        [InlineData(Parameter.DataTypes.TYPE_uint32, "4000000000", 4000000000u, 4)]
        [InlineData(Parameter.DataTypes.TYPE_int32, "-70000", -70000, 4)]
        [InlineData(Parameter.DataTypes.TYPE_boolean, "True", true, 1)]
        [InlineData(Parameter.DataTypes.TYPE_float32, "1.5", 1.5f, 4)]
        [InlineData(Parameter.DataTypes.TYPE_string, "KWL", "KWL", 4)]
        public void EachDataTypeEncodesAndDecodesTheSameValue(Parameter.DataTypes typ, string text, object wert, int laenge)
        {
            Parameter p = new Parameter(1);
            p.DatenTyp = (ushort)typ;

            byte[] data = Generic.GetValueData(p, text);
            Assert.Equal(laenge, data.Length);
            object gelesen = Generic.ReadDataFromStream(p, new BinaryReader(new MemoryStream(data)));
            Assert.Equal(wert, gelesen);
            // Equal alone would not catch a wrong width, so IsType also demands the exact CLR
            // type, for example sbyte and not int for -5.
            Assert.IsType(wert.GetType(), gelesen);

            // Both the instance-based Generic writer and the static Parameter writer, which takes
            // only the type, must produce exactly the bytes that GetValueData made from the text.
            MemoryStream s1 = new MemoryStream(), s2 = new MemoryStream();
            Generic.WriteDataToStream(p, new BinaryWriter(s1), wert);
            Parameter.WriteDataToStream(new BinaryWriter(s2), typ, wert);
            Assert.Equal(data, s1.ToArray());
            Assert.Equal(data, s2.ToArray());
            // Storing the decoded value and asking for RawValue must give back the original text,
            // so "True" and "1.5" round-trip in the same spelling.
            p._Data[0] = gelesen;
            Assert.Equal(text, p.RawValue(0));
        }

        [Fact]
        public void ValuesOfAnotherTypeAreConvertedToTheParameterTypeAndStringsEndWithZero()
        {
            Parameter p = new Parameter(2);
            p.DatenTyp = (ushort)Parameter.DataTypes.TYPE_uint32;
            MemoryStream s = new MemoryStream();
            // A ushort written to a uint32 parameter is widened: 0x1911 becomes the little-endian
            // bytes 11 19 00 00.
            Generic.WriteDataToStream(p, new BinaryWriter(s), (ushort)0x1911);
            Assert.Equal(new byte[] { 0x11, 0x19, 0, 0 }, s.ToArray());
            // A negative text for an unsigned type is expected to throw OverflowException rather
            // than wrap around.
            Assert.Throws<OverflowException>(() => Generic.GetValueData(p, "-1"));

            Parameter str = new Parameter(2);
            str.DatenTyp = (ushort)Parameter.DataTypes.TYPE_string;
            // Each string ends in one zero byte, so "AB" and "" encode as 41 42 00 and 00. Each
            // call on the shared reader then consumes exactly one string.
            byte[] data = Generic.GetValueData(str, new[] { "AB", "" });
            Assert.Equal(new byte[] { 0x41, 0x42, 0, 0 }, data);
            BinaryReader r = new BinaryReader(new MemoryStream(data));
            Assert.Equal("AB", str.ReadDataFromStream(r));
            Assert.Equal("", str.ReadDataFromStream(r));
        }

        [Fact]
        public void ValueIsFormattedWithEinheitAndRawValueIsNot()
        {
            Parameter p = new Parameter(2);
            p.DatenTyp = (ushort)Parameter.DataTypes.TYPE_uint32;
            // Einheit works as a format string. For 0x1234AB, "X8" gives 0x001234AB, while
            // RawValue gives the plain decimal 1193131.
            p.Einheit = "0x{0:X8}";
            p._Data[0] = 0x1234ABu;
            Assert.Equal("0x001234AB", p.Value(0));
            Assert.Equal("1193131", p.RawValue(0));
            // The second element was never set, so both the indexer and Values report null for it.
            Assert.Null(p[1]);
            Assert.Equal(new[] { "1193131", null }, p.Values);
            // A float of 1000 for a uint8 parameter is expected to clamp to 255, the type's
            // maximum, rather than overflow.
            Assert.Equal((byte)255, Generic.ObjectFromFloat32(NeuerParameter(new Device(), 9, 1, Parameter.DataTypes.TYPE_uint8, (byte)0), 1000f));
        }

        [Fact]
        public void DeviceFileKeepsValuesTypesAndGroupsAndExportListsThem()
        {
            Device dev = new Device();
            NeuerParameter(dev, 1, 1, Parameter.DataTypes.TYPE_string, "DRATELIO KWL");
            NeuerParameter(dev, 2, 1, Parameter.DataTypes.TYPE_uint8, (byte)3);
            NeuerParameter(dev, 51, 2, Parameter.DataTypes.TYPE_uint16, (ushort)7, (ushort)65535, null);
            NeuerParameter(dev, 42, 2, Parameter.DataTypes.TYPE_uint32, 0xDEADBEEFu);
            NeuerParameter(dev, 66, 2, Parameter.DataTypes.TYPE_float32, 2.25f);
            // Group 1 receives parameters 1 and 2, and group 2 receives 42, 51 and 66. Each group
            // holds the same Parameter objects as the device.
            foreach (ushort g in new ushort[] { 1, 2 })
            {
                Group group = new Group(dev, g, "Gruppe" + g);
                foreach (Parameter p in dev.Parameters.Values.Where(p => p.GroupID == g)) group.Parameters[p.ParameterID] = p;
                dev.Groups.Add(group);
            }
            string datei = Path.GetTempFileName();
            dev.WriteToFile(datei);

            Device geladen = Device.ReadFromFile(datei);
            // The keys are sorted before comparing, so the order in which the file stores
            // parameters does not matter.
            Assert.Equal(new ushort[] { 1, 2, 42, 51, 66 }, geladen.Parameters.Keys.OrderBy(k => k));
            Assert.Equal("DRATELIO KWL", geladen.Parameters[1]._Data[0]);
            Assert.Equal((byte)3, geladen.Parameters[2]._Data[0]);
            Assert.Equal(new object[] { (ushort)7, (ushort)65535, null }, geladen.Parameters[51]._Data);
            Assert.Equal(0xDEADBEEFu, geladen.Parameters[42]._Data[0]);
            Assert.Equal(2.25f, geladen.Parameters[66]._Data[0]);
            // The reloaded parameter must point back to the reloaded device itself.
            Assert.Same(geladen, geladen.Parameters[51].Device);
            Assert.Equal(new[] { "Gruppe1", "Gruppe2" }, geladen.Groups.Select(g => g.Name));
            Assert.Equal(new ushort[] { 42, 51, 66 }, geladen.Groups[1].Parameters.Keys.OrderBy(k => k));

            string csv = Path.GetTempFileName();
            geladen.ExportToFile(csv);
            string text = File.ReadAllText(csv);
            Assert.Contains("Gruppe2 [2]", text);
            // Elements of a multi-value parameter are expected with their index in brackets, for
            // example element 1 of parameter 51 holding 65535. Single-value parameter 66 appears
            // without an index.
            Assert.Contains("51 [1];P51;65535;TYPE_uint16", text);
            Assert.Contains("66;P66;2.25;TYPE_float32", text);
        }
    }
}
