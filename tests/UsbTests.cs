using System;
using System.IO;
using System.Linq;
using System.Threading;
using KwlStandIn;
using TALTEDEX.Interface;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Das KWL-Stand-in-Geraet (stubs/KwlController) im Testprozess: eines fuer alle Tests, USB auf Port 47311,
    /// Betriebsart per Neustart umgeschaltet.
    /// </summary>
    public static class KwlGeraet
    {
        /// <summary>
        /// Must match the port the library uses; KWL_USB_PORT is set to it before the device is
        /// started.
        /// </summary>
        public const int UsbPort = 47311;
        static Controller geraet;

        /// <summary>
        /// Returns the one shared device in the requested mode and starts it on first use. The lock
        /// keeps tests that run at the same time from switching its mode under each other.
        /// </summary>
        public static Controller Starten(bool bootloader)
        {
            lock (typeof(KwlGeraet))
            {
                if (geraet == null)
                {
                    Environment.SetEnvironmentVariable("KWL_USB_PORT", UsbPort.ToString());
                    geraet = new Controller { UsbPort = UsbPort, RebootMs = 200, Bootloader = bootloader }.Start();
                }
                else if (geraet.Bootloader != bootloader || !geraet.Online)
                {
                    // Reboots only on a change of mode or when the device is offline, then waits
                    // without a time limit until it is back in that mode.
                    geraet.Reboot(bootloader);
                    while (!geraet.Online || geraet.Bootloader != bootloader)
                        Thread.Sleep(20);
                }
                return geraet;
            }
        }

        /// <summary>
        /// Schaltet das Geraet ab (alle Front-ends geschlossen); der naechste Start legt es neu an.
        /// </summary>
        public static void Stoppen()
        {
            lock (typeof(KwlGeraet))
            {
                if (geraet != null) geraet.Stop();
                // Cleared even when geraet was already null, so the next Starten always builds a
                // new controller.
                geraet = null;
            }
        }

        /// <summary>
        /// Sucht das Geraet ueber USB und gibt es zurueck (Applikation: 4690, Bootloader: 9384).
        /// </summary>
        public static Device Verbinden(bool bootloader)
        {
            // Brings the device into the matching mode before searching; each call uses a new
            // interface, so the device found is always a new Device object.
            Starten(bootloader);
            TALTEDEXParaInterface ifc = new TALTEDEXParaInterface();
            Assert.Equal(1, ifc.UsbLookForDevices(bootloader ? (short)9384 : (short)4690, -1));
            return ifc.Devices[0];
        }
    }

    /// <summary>
    /// USB: Suche (L1), Initialisierung (L10), Lesen und Schreiben (L11) gegen das Stand-in-Geraet.
    /// </summary>
    public class UsbTests
    {
        /// <summary>
        /// L1: UsbLookForDevices findet das Geraet nur unter der Hersteller-ID seiner Betriebsart, und jedes nur einmal.
        /// </summary>
        [Fact]
        public void UsbLookForDevicesFindetDasGeraetUnterDerIdSeinerBetriebsart()
        {
            foreach (bool bootloader in new[] { false, true })
            {
                KwlGeraet.Starten(bootloader);
                TALTEDEXParaInterface ifc = new TALTEDEXParaInterface();
                // The ID of the other mode finds nothing.
                Assert.Equal(0, ifc.UsbLookForDevices(bootloader ? (short)4690 : (short)9384, -1));
                Assert.Equal(1, ifc.UsbLookForDevices(bootloader ? (short)9384 : (short)4690, -1));
                // A second search on the same interface adds no device, so Devices still holds
                // exactly one.
                Assert.Equal(0, ifc.UsbLookForDevices(bootloader ? (short)9384 : (short)4690, -1));
                Assert.Single(ifc.Devices);
                Assert.Equal(Device.CommInterfaceType.USB, ifc.Devices[0].ConnectionType);
            }
        }

        static string Cachedatei(string name, string crc)
        {
            // Same location and naming as the file the library writes: device name, "_", and the
            // CRC as hex text.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HERMESelectronic", "DeviceData", name + "_" + crc + ".xml");
        }

        /// <summary>
        /// L10: Applikation laedt Parameter- und Gruppenliste und schreibt die Datei; ohne force kommt die Liste aus ihr.
        /// Ohne Gruppenliste ist die Initialisierung nicht gelungen.
        /// </summary>
        [Fact]
        public void DeviceInitializeLaedtDieListeUndNutztDanachDieDatei()
        {
            Controller geraet = KwlGeraet.Starten(false);
            StandInParameter seite = geraet.Table.Find(67);
            Action<StandInParameter, ushort> blaettern = seite.OnWrite;
            // Each write to 67 now also sets 62 to 0; per the summary, DeviceInitialize without a
            // group list must return false.
            seite.OnWrite = (q, s) => { blaettern(q, s); geraet.Table.Setzen(62, 0); };
            try
            {
                Assert.False(KwlGeraet.Verbinden(false).DeviceInitialize(false, true));
            }
            finally
            {
                // Restores the original handler, so the forced initialisation below loads
                // normally.
                seite.OnWrite = blaettern;
            }

            Device dev = KwlGeraet.Verbinden(false);
            Assert.True(dev.DeviceInitialize(false, true));
            Assert.Equal("DRATELIO KWL 350", dev.Name);
            Parameter p = dev.Parameters[106];
            Assert.Equal(Parameter.DataTypes.TYPE_float32, p.DataType);
            Assert.Equal("Feuchtesollwert", p.Bezeichnung);
            Assert.Equal("{0} %", p.Einheit);
            Assert.Equal(2, p.GruppenID);
            Assert.Equal(70f, p._MaxValue);
            Assert.Equal(7, dev.Parameters[107].AnzahlWerte);
            Assert.Equal(0x55, dev.Parameters[102].Access);
            Assert.False(dev.Parameters.ContainsKey(50));
            Assert.Contains(dev.Groups, g => g.GroupID == 2 && g.Name == "Lueftung" && g.Parameters.ContainsKey(100));
            Assert.True(File.Exists(Cachedatei("DRATELIO KWL 350", "0x5A3C9E21")));

            // Changed on the device under its lock, so only a list read from the file keeps the
            // old name.
            lock (geraet.Table.Sync) geraet.Table.Find(100).Name = "Geaendert";
            try
            {
                Device wieder = KwlGeraet.Verbinden(false);
                Assert.True(wieder.DeviceInitialize(false, false));
                Assert.Equal("Luefterstufe", wieder.Parameters[100].Bezeichnung);
                // Groups from the file must point to the new device, not to the one that wrote the
                // file.
                Assert.All(wieder.Groups, g => Assert.Same(wieder, g.Device));
            }
            finally
            {
                // Restored so that later initialisations with force see the original name.
                lock (geraet.Table.Sync) geraet.Table.Find(100).Name = "Luefterstufe";
            }
        }

        /// <summary>
        /// L10: im Bootloader schlaegt das Lesen von 50 fehl, Device nimmt seine feste Bootloader-Liste.
        /// </summary>
        [Fact]
        public void DeviceInitializeNimmtImBootloaderDieFesteListe()
        {
            Device dev = KwlGeraet.Verbinden(true);
            Assert.True(dev.DeviceInitialize(false, true));
            Assert.Equal("KWL Bootloader", dev.Name);
            // Part of the fixed bootloader list; parameter 50 cannot be read in this mode.
            Assert.Equal(128, dev.Parameters[34].AnzahlWerte);
            Assert.Equal(8, dev.Parameters[33].Access);
            Assert.Equal(new ushort[] { 1, 101, 102 }, dev.Groups.Select(g => g.GroupID));
            Assert.True(File.Exists(Cachedatei("KWL Bootloader", "0x5A3C9E21")));
        }

        /// <summary>
        /// L11: jeder Datentyp, ein Array und ein String (auch laenger als ein Report) ueber Parameter, Device, Group und ReadParameterList;
        /// fremde Antworten, zu lange Arrays, mehrere Strings und ein Geraet, das nicht mehr da ist.
        /// </summary>
        [Fact]
        public void LesenUndSchreibenJedesDatentypsUeberUsb()
        {
            Controller geraet = KwlGeraet.Starten(false);
            Device dev = KwlGeraet.Verbinden(false);
            Assert.True(dev.DeviceInitialize(false, false));

            // Each write uses another overload (typed value, index, array, string array, Device by
            // string), so all of them are covered.
            Assert.True(dev.Parameters[100].WriteToDevice((byte)3));
            Assert.True(dev.Parameters[101].WriteToDevice((sbyte)-7));
            Assert.True(dev.Parameters[103].WriteToDevice((short)-55, 0));
            Assert.True(dev.Parameters[104].WriteToDevice(new uint[] { 4000000000 }));
            Assert.True(dev.Parameters[105].WriteToDevice(new[] { "-70000" }));
            Assert.True(dev.WriteToDevice(106, 0, "61.5"));
            Assert.True(dev.WriteToDevice(107, new[] { "1", "2", "3", "4", "5", "6", "7" }));
            Assert.True(dev.Parameters[108].WriteToDevice("Haus Nord"));
            // Index 6 of 107 is its seventh and last value.
            Assert.Equal(new object[] { (byte)3, (sbyte)-7, (short)-55, 4000000000u, -70000, 61.5f, (ushort)7, "Haus Nord" },
                new object[] { geraet.Table.Read(100, 0), geraet.Table.Read(101, 0), geraet.Table.Read(103, 0), geraet.Table.Read(104, 0),
                    geraet.Table.Read(105, 0), geraet.Table.Read(106, 0), geraet.Table.Read(107, 6), geraet.Table.Read(108, 0) });

            Assert.Equal((byte)3, dev.Parameters[100].ReadFromDevice<byte>(0));
            Assert.Equal((sbyte)-7, dev.Parameters[101].ReadFromDevice<sbyte>(0));
            Assert.Equal(new ushort[] { 1, 2, 3, 4, 5, 6, 7 }, dev.Parameters[107].ReadFromDevice<ushort>());
            Assert.Equal(new[] { "61.5" }, dev.ReadFromDevice(106));
            Assert.Equal("Haus Nord", dev.ReadFromDevice(108, 0));
            // 200 characters, longer than one USB report, so the string has to be sent in several
            // parts.
            string lang = string.Concat(Enumerable.Range(0, 200).Select(i => (char)('a' + i % 26)));
            geraet.Table.Write(108, 0, lang);
            Assert.Equal(lang, dev.ReadFromDevice(108, 0));

            geraet.Table.Write(96, 0, 222);
            geraet.Table.Write(104, 0, 17);
            geraet.Table.Write(105, 0, 18);
            geraet.Table.Write(1605, 0, 19);
            Assert.True(dev.ReadAllParameterValues(false));
            Assert.Equal("222", dev.Parameters[96].RawValue(0));
            Assert.Equal("-55", dev.Parameters[103].RawValue(0));
            geraet.Table.Write(104, 0, 27);
            // Reads only group 2: 104 changes to 27, while 1605 still shows the 19 from the full
            // read above.
            dev.Groups.First(g => g.GroupID == 2).ReadAllParameterValues(false, false);
            Assert.Equal("27", dev.Parameters[104].RawValue(0));
            Assert.Equal("19", dev.Parameters[1605].RawValue(0));
            geraet.Table.Write(105, 0, 28);
            geraet.Table.Write(1605, 0, 29);
            // A new interface reads the list anyway, because each parameter carries its own
            // device.
            new TALTEDEXParaInterface().ReadParameterList(new[] { dev.Parameters[105], dev.Parameters[1605] }, false, false);
            Assert.Equal("28", dev.Parameters[105].RawValue(0));
            Assert.Equal("29", dev.Parameters[1605].RawValue(0));

            // zehn fremde Antworten vor der eigenen: keine davon gilt als Wert des Parameters
            UsbFrontEnd.FremdeAntworten = 1;
            Assert.Equal(new[] { "3" }, dev.ReadFromDevice(100));
            // ein laengeres Array als der Parameter: seine sieben Werte kommen an
            Assert.True(dev.Parameters[107].WriteToDevice(Enumerable.Range(11, 30).Select(i => (ushort)i).ToArray()));
            Assert.Equal((ushort)17, geraet.Table.Read(107, 6));
            // The same with strings 21 to 50, so index 6 holds 27.
            Assert.True(dev.WriteToDevice(107, Enumerable.Range(21, 30).Select(i => i.ToString()).ToArray()));
            Assert.Equal((ushort)27, geraet.Table.Read(107, 6));
            // zwei Strings in einem Parameter mit zwei Werten: beide kommen an
            Parameter namen = new Parameter(2);
            namen.ParaID = 108;
            namen.DatenTyp = (ushort)Parameter.DataTypes.TYPE_string;
            namen.Device = dev;
            StandInParameter anlage = geraet.Table.Find(108);
            object[] vorher = anlage.Values;
            lock (geraet.Table.Sync) { anlage.Count = 2; anlage.Values = new object[] { "", "" }; }
            try
            {
                Assert.True(namen.WriteToDevice<string>(new[] { "Haus Ost", "Haus West" }));
                Assert.Equal(new object[] { "Haus Ost", "Haus West" }, anlage.Values);
            }
            finally
            {
                // Restores the old array instead of writing a new one.
                lock (geraet.Table.Sync) { anlage.Count = 1; anlage.Values = vorher; }
            }

            // Geraet weg, bevor die Schnittstelle offen ist: kein Schreiben meldet Erfolg
            Device weg = KwlGeraet.Verbinden(false);
            // Stops the shared device; the next Starten in any test builds a new one.
            KwlGeraet.Stoppen();
            Parameter stufe = new Parameter(1);
            stufe.ParaID = 100;
            stufe.DatenTyp = (ushort)Parameter.DataTypes.TYPE_uint8;
            stufe.Device = weg;
            namen.Device = weg;
            Assert.False(stufe.WriteToDevice(new[] { "2" }));
            Assert.False(stufe.WriteToDevice((byte)2));
            Assert.False(namen.WriteToDevice(new[] { "Haus Sued" }));
        }

        /// <summary>
        /// L11: ein Parameter, den das Geraet nicht hat: Einzelwert wirft (wie Device beim Lesen von 50 im Bootloader
        /// erwartet), der ganze Parameter liest 0; Device kennt ihn nicht.
        /// </summary>
        [Fact]
        public void ParameterDenDasGeraetNichtHat()
        {
            Device dev = KwlGeraet.Verbinden(false);
            Assert.True(dev.DeviceInitialize(false, false));
            Parameter p = new Parameter(2);
            p.ParaID = 999;
            p.DatenTyp = (ushort)Parameter.DataTypes.TYPE_uint32;
            p.Device = dev;
            // Reading a single value throws because the device has no parameter 999.
            Assert.Throws<NullReferenceException>(() => p.ReadFromDevice<uint>(0));
            Assert.True(p.ReadFromDevice());
            // Reading the whole parameter still returns true and fills both values with "0".
            Assert.Equal(new[] { "0", "0" }, p.Values);
            // The exception is checked by its type name only.
            Assert.Equal("ParameterNotExistException", Record.Exception(() => dev.WriteToDevice(999, 0, "1")).GetType().Name);
        }
    }
}
