using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using KwlStandIn;
using TALTEDEX.Interface;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Serielle Leitungen (stubs/SerialLine): je ein socat-pty-Paar fuer HESP und den seriellen Bus. Das Stand-in-Geraet
    /// (KwlGeraet) bedient das Ende "*.kwl", die Bibliothek oeffnet das andere; dafuer laeuft der Testprozess mit
    /// ptyioctl.so in LD_PRELOAD (tests/run.sh).
    /// </summary>
    static class SerielleLeitung
    {
        /// <summary>
        /// Must match the Adresse passed to HespPort below; the HESP test searches from this
        /// address minus one up to it.
        /// </summary>
        public const byte HespAdresse = 5;
        public const byte BusAdresse = 7;
        static string hesp, bus;

        /// <summary>Bibliotheksseite der HESP-Leitung; startet beim ersten Mal Leitungen und Front-ends.</summary>
        public static string Hesp { get { Starten(); return hesp; } }

        /// <summary>Bibliotheksseite der Leitung des seriellen Busses.</summary>
        public static string Bus { get { Starten(); return bus; } }

        /// <summary>
        /// Runs on every access to Hesp or Bus, so the shared device is first brought back into
        /// application mode even after a bootloader test left it there.
        /// </summary>
        static void Starten()
        {
            Controller c = KwlGeraet.Starten(false);
            lock (typeof(SerielleLeitung))
            {
                // hesp is set only after both front-ends have started, so a second caller never
                // gets a path whose device side is not yet served.
                if (hesp != null) return;
                // Without the preload the library cannot use the pty ends as serial ports, so the
                // test fails here with a clear cause.
                Assert.Contains("ptyioctl.so", Environment.GetEnvironmentVariable("LD_PRELOAD") ?? "");
                // The process id keeps the links of test runs in parallel processes apart.
                string ordner = Path.Combine(Path.GetTempPath(), "kwl-serial-" + Process.GetCurrentProcess().Id);
                Directory.CreateDirectory(ordner);
                string h = Paar(Path.Combine(ordner, "hesp")), b = Paar(Path.Combine(ordner, "bus"));
                new HespPort { Pty = h + ".kwl", Adresse = HespAdresse }.Start(c);
                new SerialBusPort { Pty = b + ".kwl", Adresse = BusAdresse }.Start(c);
                hesp = h;
                bus = b;
            }
        }

        /// <summary>
        /// Starts socat with two linked raw ptys, pfad for the library and pfad + ".kwl" for the
        /// device side.
        /// </summary>
        public static string Paar(string pfad)
        {
            Process socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + pfad + " pty,raw,echo=0,link=" + pfad + ".kwl")
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // socat would otherwise outlive the test process and keep the links; errors from an
            // already ended process are ignored.
            EventHandler beenden = (s, e) => { try { socat.Kill(); } catch (Exception) { } };
            AppDomain.CurrentDomain.DomainUnload += beenden;
            AppDomain.CurrentDomain.ProcessExit += beenden;
            // Waits at most 250 x 20 ms = 5 s until both links exist.
            for (int i = 0; i < 250 && !(File.Exists(pfad) && File.Exists(pfad + ".kwl")); i++)
                Thread.Sleep(20);
            return pfad;
        }

        /// <summary>
        /// Builds a one-value parameter and registers it in dev.Parameters, for a device whose list
        /// was never loaded.
        /// </summary>
        public static Parameter NeuerParameter(Device dev, ushort id, Parameter.DataTypes typ)
        {
            Parameter p = new Parameter(1);
            p.ParaID = id;
            p.DatenTyp = (ushort)typ;
            p.Dev = dev;
            dev.Parameters[id] = p;
            return p;
        }
    }

    /// <summary>
    /// HESP (L4), serieller Bus (L3), HESP-Tunnel (L6) und die Paketkodierung von HESP V2 (L5).
    /// </summary>
    public class SerialTests
    {
        /// <summary>
        /// L4: HespLookForDevices findet das Geraet an seiner Adresse und an der davor nichts; HespTimeout; DeviceInitialize
        /// (Liste aus der Datei, die USB angelegt hat: ein HESP-Zugriff dauert unter Mono einen 500-ms-Takt des Empfaengers);
        /// eine Zahl und ein String schreiben und lesen, ein String auch in den zweiten Eintrag. Danach findet die Suche an
        /// einem Port, der sich nicht oeffnen laesst, nichts, und ShutDown gelingt danach.
        /// </summary>
        [Fact]
        public void HespFindetDasGeraetUndLiestUndSchreibt()
        {
            string port = SerielleLeitung.Hesp;
            Controller geraet = KwlGeraet.Starten(false);
            // DeviceInitialize over USB writes the list file that the HESP device loads from
            // below.
            Assert.True(KwlGeraet.Verbinden(false).DeviceInitialize(false, false));
            TALTEDEXParaInterface ifc = new TALTEDEXParaInterface();
            try
            {
                // The range covers one address below the device, so the count of 1 also shows that
                // nothing answers there.
                Assert.Equal(1, ifc.HespLookForDevices(port, SerielleLeitung.HespAdresse - 1, SerielleLeitung.HespAdresse, false, false));
                Device dev = Assert.Single(ifc.Devices);
                Assert.Equal(Device.CommInterfaceType.HESP, dev.ConnectionType);
                Assert.Equal("Adr: 5", dev.PInterface.Address);
                HespInterface.HespSerialPort leitung = ((HespInterface)dev.PInterface).SerialPort;
                ifc.HespTimeout = 800;
                Assert.Equal(800u, leitung.Timeout);
                // 0 does not set a timeout of zero; it restores TimeoutDefault.
                ifc.HespTimeout = 0;
                Assert.Equal(HespInterface.HespSerialPort.TimeoutDefault, leitung.Timeout);

                // The file name carries parameter 42 as eight hex digits, so it must match what
                // the USB initialisation wrote.
                string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HERMESelectronic", "DeviceData",
                    "DRATELIO KWL 350_0x" + ((uint)geraet.Table.Read(42, 0)).ToString("X8") + ".xml");
                Assert.True(File.Exists(cache), "ohne Datei laedt DeviceInitialize die Liste ueber HESP: " + cache);
                Assert.True(dev.DeviceInitialize(false, false));
                Assert.Equal("DRATELIO KWL 350", dev.Name);
                Assert.True(dev.Parameters[105].WriteToDevice(-70000));
                Assert.Equal(-70000, geraet.Table.Read(105, 0));
                geraet.Table.Write(104, 0, 4000000000u);
                Assert.Equal(4000000000u, dev.Parameters[104].ReadFromDevice<uint>(0));
                Assert.True(dev.Parameters[108].WriteToDevice("EG"));
                Assert.Equal("EG", geraet.Table.Read(108, 0));
                // 108 im Stand-in voruebergehend mit zwei Eintraegen: der zweite wird geschrieben, der erste bleibt
                StandInParameter anlage = geraet.Table.Find(108);
                anlage.Values = new object[] { "EG", "" };
                anlage.Count = 2;
                try
                {
                    Parameter namen = new Parameter(2) { ParaID = 108, DatenTyp = (ushort)Parameter.DataTypes.TYPE_string, Dev = dev };
                    Assert.True(namen.WriteToDevice("DG", 1));
                    Assert.Equal(new object[] { "EG", "DG" }, anlage.Values);
                }
                finally
                {
                    // Restored so that later tests see 108 with one entry again.
                    anlage.Count = 1;
                    anlage.Values = new object[] { "EG" };
                }
                geraet.Table.Write(108, 0, "OG");
                Assert.Equal("OG", dev.ReadFromDevice(108, 0));
            }
            finally
            {
                ifc.ShutDown();
            }
            int gefunden;
            // The interface is reused after ShutDown; a port that cannot be opened yields the
            // message and zero devices instead of an exception.
            Assert.Contains("Serial Port not available", EntangledTests.MitMeldung(() => ifc.HespLookForDevices(port + ".fehlt", 1, 1, false, false), out gefunden));
            Assert.Equal(0, gefunden);
            // Called a second time so that ShutDown after a failed search is covered too.
            ifc.ShutDown();
        }

        /// <summary>
        /// L3: SerialLookForDevices findet das Geraet an seiner Adresse (Kennung und Versionen per WertLesen), dann
        /// Schreiben und Lesen ueber SerialParaInterface; ein unbekannter Parameter wird mit "!" abgelehnt. Eine Suche bis
        /// zur Adresse 255 endet.
        /// </summary>
        [Fact]
        public void SerialLookForDevicesFindetDasGeraetUndLiestUndSchreibt()
        {
            string port = SerielleLeitung.Bus;
            Controller geraet = KwlGeraet.Starten(false);
            TALTEDEXParaInterface ifc = new TALTEDEXParaInterface();
            // Searches from address 6 to 7, so the single hit is at the bus address.
            Assert.Equal(1, ifc.SerialLookForDevices(port, SerielleLeitung.BusAdresse - 1, SerielleLeitung.BusAdresse, false, false));
            Device dev = Assert.Single(ifc.Devices);
            Assert.Equal(Device.CommInterfaceType.SERIAL, dev.ConnectionType);
            SerialParaInterface bus = (SerialParaInterface)dev.PInterface;
            // The serial bus address is the port path followed by ":" and the bus address.
            Assert.Equal(port + ":7", bus.Address);
            string wert = null;
            Assert.True(bus.WertLesen("II", ref wert));
            Assert.Equal(geraet.Serial, wert);
            // An unknown parameter gives false, not an exception.
            Assert.False(bus.WertLesen("P999.0", ref wert));

            // No DeviceInitialize runs on this device, so 106 is registered by hand with its type.
            Parameter p = SerielleLeitung.NeuerParameter(dev, 106, Parameter.DataTypes.TYPE_float32);
            Assert.True(p.WriteToDevice(47.5f));
            Assert.Equal(47.5f, geraet.Table.Read(106, 0));
            geraet.Table.Write(106, 0, 52.25f);
            Assert.Equal(52.25f, p.ReadFromDevice<float>(0));
            int bis255 = -1;
            // Runs in its own background thread so that a search that does not stop at 255 blocks
            // only that thread and not the test run.
            Thread suche = new Thread(() => bis255 = ifc.SerialLookForDevices(port, 254, 255, false, false)) { IsBackground = true };
            suche.Start();
            Assert.True(suche.Join(5000), "die Suche bis Adresse 255 endet nicht");
            Assert.Equal(0, bis255);
            bus.SPort.Close();
        }

        /// <summary>
        /// L6: TunnelToHesp_LookForDevices auf dem ueber USB verbundenen Geraet (3500/3501) legt das HESP-Geraet dahinter an;
        /// DeviceInitialize laedt dessen Liste durch den Tunnel; Zahl und String schreiben und frisch lesen, Schreibschutz
        /// meldet false. Ohne 3500/3501 kein Tunnel. Antwortet das Geraet hinter dem Tunnel nicht, melden String und Zahl
        /// den Fehler beim Lesen.
        /// </summary>
        [Fact]
        public void TunnelToHespFindetDasGeraetHinterDemTunnel()
        {
            Device usb = KwlGeraet.Verbinden(false);
            Assert.True(usb.DeviceInitialize(false, true));
            TALTEDEXParaInterface ifc = new TALTEDEXParaInterface();
            // A device without 3500/3501 offers no tunnel, so nothing is found.
            Assert.Equal(0, ifc.TunnelToHesp_LookForDevices(new Device()));
            Assert.Equal(1, ifc.TunnelToHesp_LookForDevices(usb));
            Device dev = Assert.Single(ifc.Devices);
            Assert.Equal(Device.CommInterfaceType.TUNNEL_HESP, dev.ConnectionType);

            Assert.True(ifc.DeviceInitialize(0, false, true));
            Assert.Equal("KWL Bedieneinheit V1.4", dev.Name + " " + dev.Version);
            Assert.Equal(new ushort[] { 1, 2, 3, 10, 11, 12, 42 }, dev.Parameters.Keys.OrderBy(k => k));
            Assert.Equal("Raumname", dev.Parameters[12].Bezeichnung);
            Assert.Equal(300, Convert.ToInt32(dev.Parameters[11]._MaxValue));

            // The value goes as a string and is read back as ushort, so the conversion is covered
            // both ways.
            Assert.True(dev.WriteToDevice(11, 0, "235"));
            Assert.Equal((ushort)235, dev.Parameters[11].ReadFromDevice<ushort>(0));
            string raum = "Kinderzimmer Ost";
            Assert.True(dev.WriteToDevice(12, 0, raum));
            // Clearing the cached value makes the next read go through the tunnel.
            dev.Parameters[12]._Data[0] = null;
            Assert.Equal(raum, dev.ReadFromDevice(12, 0));
            // Writing 10 returns false because of its write protection.
            Assert.False(dev.WriteToDevice(10, 0, "1"));

            // A static switch, reset in finally so that later tests still get answers through the
            // tunnel.
            HespTunnel.GeraetStumm = true;
            try
            {
                // A string read reports the silent device by throwing, a number read by returning
                // false.
                Assert.Throws<IOException>(() => dev.ReadFromDevice(12));
                Assert.False(dev.Parameters[11].ReadFromDevice());
            }
            finally
            {
                HespTunnel.GeraetStumm = false;
            }
        }

        /// <summary>
        /// L5: ein HESP-V2-Paket wird mit CRC zu Bytes und zurueck; ein verfaelschtes Byte faellt an der CRC auf. Ein String mit
        /// 63 Zeichen fuer den zweiten Eintrag geht als ein Paket an SubId 256 auf die Leitung (ohne Antwort unter Mono).
        /// </summary>
        [Fact]
        public void HespV2PaketWirdMitCrcKodiertUndGelesen()
        {
            // The check string "123456789" ties MathCrc16 to a fixed value before it is used to
            // verify packets.
            Assert.Equal(0xFF49, MathCrc16.Calc(0xFFFF, Encoding.ASCII.GetBytes("123456789"), 9));
            HespV2Interface.HespPacket paket = new HespV2Interface.HespPacket();
            paket.Type = HespV2Interface.HespPacket.PacketType.WRITE;
            paket.ReceiverAdr = 5;
            paket.ParaId = 0x0104;
            paket.SubId = 2;
            paket.Length = 2;
            paket.Data[0] = 0x34;
            paket.Data[1] = 0x12;
            byte[] bytes = paket.ToStream().ToArray();
            // Header and data take the first 10 bytes; the CRC follows in bytes 10 and 11.
            Assert.Equal(new byte[] { 0x01, 0x40, 0x01, 0x04, 0x01, 0x02, 0x00, 0x04, 0x34, 0x12 }, bytes.Take(10));
            // The CRC covers all 10 bytes before it and is read with BitConverter in machine byte
            // order.
            Assert.Equal(MathCrc16.Calc(0xFFFF, bytes, 10), BitConverter.ToUInt16(bytes, 10));

            HespV2Interface.HespPacket gelesen = HespV2Interface.HespPacket.FromStream(new BinaryReader(new MemoryStream(bytes)));
            Assert.True(gelesen.IsCrcCorrect);
            Assert.Equal(new object[] { HespV2Interface.HespPacket.PacketType.WRITE, (ushort)0, (ushort)5, (ushort)0x0104, (ushort)2, 2u },
                new object[] { gelesen.Type, gelesen.SenderAdr, gelesen.ReceiverAdr, gelesen.ParaId, gelesen.SubId, gelesen.Length });
            Assert.Equal(new byte[] { 0x34, 0x12 }, gelesen.Data);
            // Flips one bit of the first data byte; the CRC must then no longer match.
            bytes[8] ^= 1;
            Assert.False(HespV2Interface.HespPacket.FromStream(new BinaryReader(new MemoryStream(bytes))).IsCrcCorrect);

            string leitung = SerielleLeitung.Paar(Path.Combine(Path.GetDirectoryName(SerielleLeitung.Hesp), "hespv2"));
            // A buffer of one byte keeps the stream from reading ahead on the device side of the
            // pty.
            using (FileStream geraeteSeite = new FileStream(leitung + ".kwl", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1))
            {
                HespV2Interface.HespSerialPort v2 = new HespV2Interface.HespSerialPort(leitung);
                try
                {
                    Parameter namen = new Parameter(2) { ParaID = 12, DatenTyp = (ushort)Parameter.DataTypes.TYPE_string };
                    // Nothing answers on this line, so the write returns false, but the packet has
                    // already been sent.
                    Assert.False(new HespV2Interface(v2, 5).WriteToDevice(namen, 1, "Bedieneinheit Obergeschoss, Kinderzimmer Ost, neben der Tuer 12"));
                }
                finally
                {
                    v2.ShutDown();
                }
                // 8 header bytes, 64 data bytes and 2 CRC bytes.
                byte[] gesendet = new byte[8 + 64 + 2];
                // A pty read may return fewer bytes than asked for, so reading goes on until the
                // whole packet is in.
                for (int n = 0; n < gesendet.Length; )
                    n += geraeteSeite.Read(gesendet, n, gesendet.Length - n);
                gelesen = HespV2Interface.HespPacket.FromStream(new BinaryReader(new MemoryStream(gesendet)));
                Assert.True(gelesen.IsCrcCorrect);
                // The 63 characters go out as one packet with Length 64.
                Assert.Equal(new object[] { (ushort)12, (ushort)256, 64u }, new object[] { gelesen.ParaId, gelesen.SubId, gelesen.Length });
            }
        }
    }
}
