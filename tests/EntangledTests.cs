using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Entangled;
using KwlStandIn;
using TALTEDEX.Interface;
using TALTEDEX.Interface.Forms;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Entangled (L9): Verbindung ueber den Relay-Stand-in (stubs/KwlController/EntangledRelay.cs, 127.0.0.1:2906)
    /// zum Stand-in-Geraet, und das Adressbuch.
    /// </summary>
    public class EntangledTests
    {
        /// <summary>
        /// GUID des Stand-in-Geraets (Parameter 37).
        /// </summary>
        const ulong GeraeteGuid = 0x4B574C0000000001;

        static Device Verbinden(TALTEDEXParaInterface ifc)
        {
            KwlGeraet.Starten(false);
            Environment.SetEnvironmentVariable("ENTANGLED_SERVER_IP", "127.0.0.1");
            // Single fails the test if the connect left more or fewer than one device in the list.
            Assert.Equal(1, ifc.Entangled_ConnectToDevice(GeraeteGuid));
            return ifc.Devices.Single();
        }

        /// <summary>
        /// Fuehrt aufruf aus; ein Timer in der Nachrichtenschleife der modalen InfoBox liest deren Zeilen und schliesst sie.
        /// </summary>
        internal static string MitMeldung(Func<int> aufruf, out int ergebnis)
        {
            string text = null;
            // A Windows Forms timer raises Tick through the message loop of the calling thread.
            // The modal InfoBox runs such a loop while aufruf is blocked, so Tick fires during the
            // call.
            Timer schliessen = new Timer();
            schliessen.Interval = 100;
            schliessen.Tick += (s, e) =>
            {
                Form box = Application.OpenForms.OfType<InfoBox>().FirstOrDefault(f => f.Visible);
                // While no visible InfoBox exists yet, the tick does nothing and the next one, 100
                // ms later, looks again.
                if (box == null)
                    return;
                // The timer stops before the box is read and closed, so a later tick cannot act on
                // the box a second time. If no box ever appears, text stays null.
                schliessen.Stop();
                text = string.Join(" ", Texte(box));
                box.Close();
            };
            schliessen.Start();
            ergebnis = aufruf();
            // Stopping after the call keeps the timer from closing a box opened by some later
            // code.
            schliessen.Stop();
            return text;
        }

        static string[] Texte(Control c)
        {
            // Walks all nested controls depth-first and collects the Text of each Label. Other
            // controls contribute only their children's labels.
            return c.Controls.Cast<Control>().SelectMany(k => (k is Label ? new[] { k.Text } : new string[0]).Concat(Texte(k))).ToArray();
        }

        /// <summary>
        /// L9: Verbinden, Initialisieren, Zahl und String lesen und schreiben; Fehlercodes des Relays fuer unbekannte und
        /// nur lesbare Parameter; gesammelte Lesezugriffe; Trennen und wieder Verbinden; unbekannte GUID und zweite
        /// Verbindung geben 0 nach der Meldung.
        /// </summary>
        [Fact]
        public void ConnectToDeviceLiestUndSchreibtUeberDasRelay()
        {
            // geraet gives direct access to the device's parameter table, so values can be checked
            // on both sides of the relay.
            Controller geraet = KwlGeraet.Starten(false);
            TALTEDEXParaInterface ifc = new TALTEDEXParaInterface();
            Device dev = Verbinden(ifc);
            try
            {
                Assert.Equal(Device.CommInterfaceType.ENTANGLED, dev.ConnectionType);
                Assert.True(dev.DeviceInitialize(false, true));
                Assert.Equal("DRATELIO KWL 350", dev.Name);

                Assert.True(dev.WriteToDevice(104, 0, "4711"));
                Assert.True(dev.Parameters[108].WriteToDevice("Haus Sued"));
                Assert.Equal(4711u, geraet.Table.Read(104, 0));
                Assert.Equal("Haus Sued", geraet.Table.Read(108, 0));
                // The value is changed directly in the table, so the following read must reach the
                // device to return 815.
                geraet.Table.Write(104, 0, 815);
                Assert.Equal("815", dev.ReadFromDevice(104, 0));
                Assert.Equal("Haus Sued", dev.ReadFromDevice(108, 0));
                Parameter fremd = new Parameter(1) { ParaID = 999, DatenTyp = (ushort)Parameter.DataTypes.TYPE_uint32, Device = dev };
                // Parameter 999 does not exist on the device, so the relay's error is expected as
                // ParameterDoesNotExistException. Parameter 102 is read-only, so writing it is
                // expected to give ParameterAccessDeniedException.
                Assert.Throws<ParameterDoesNotExistException>(() => dev.PInterface.ReadFromDevice(fremd, (ushort)0));
                Assert.Throws<ParameterAccessDeniedException>(() => dev.PInterface.WriteToDevice(dev.Parameters[102], (ushort)0, "5"));
                // mehr als 1000 Bytes, die nicht gesendet werden koennen, sind kein Erfolg
                Parameter gross = new Parameter(300) { ParaID = 999, DatenTyp = (ushort)Parameter.DataTypes.TYPE_uint32, Device = dev };
                // 300 uint32 values make 1200 bytes.
                Assert.Throws<InvalidCodingException>(() => dev.PInterface.WriteToDevice(gross, new uint[300]));

                // gesammelte Lesezugriffe liefern ihre Ergebnisse
                EntangledTunneInterface tunnel = (EntangledTunneInterface)dev.PInterface;
                // Reads are collected between Begin and Flush. The returned blocks come in the
                // order they were enqueued, and block 104 holds the 815 set above as a
                // little-endian uint32.
                tunnel.ReadParameterQueueBegin();
                tunnel.ReadParameterEnqueue(dev.Parameters[104], 0, 1);
                tunnel.ReadParameterEnqueue(dev.Parameters[108], 0, 1);
                List<ParameterTunnelMessage.ParaDataBlock> bloecke = tunnel.ReadParameterQueueFlush();
                Assert.Equal(new ushort[] { 104, 108 }, bloecke.Select(b => b.ParaId));
                Assert.Equal(815u, BitConverter.ToUInt32(bloecke[0].Data, 0));

                // getrennt endet ein Zugriff mit einer Ausnahme, statt zu haengen; Connect verbindet wieder
                tunnel.Disconnect();
                // The read runs as a task, so a hang shows up as a Wait timeout instead of
                // blocking the test. If Wait times out it returns false without throwing, and
                // Assert.Throws then fails. Otherwise Wait wraps the read's exception in an
                // AggregateException, whose inner exception must be DeviceNotConnectedException.
                Task<string> lesen = Task.Run(() => dev.ReadFromDevice(104, 0));
                Assert.IsType<DeviceNotConnectedException>(Assert.Throws<AggregateException>(() => lesen.Wait(30000)).InnerException);
                Assert.True(tunnel.Connect());
                Assert.Equal("815", dev.ReadFromDevice(104, 0));

                int ergebnis;
                // A second connect to the already connected GUID and a connect to the unknown GUID
                // 0x1234 must each show their message and return 0. Afterwards the list still
                // holds only the first device.
                Assert.Contains("bereits eine Verbindung", MitMeldung(() => ifc.Entangled_ConnectToDevice(GeraeteGuid), out ergebnis));
                Assert.Equal(0, ergebnis);
                Assert.Contains("Server hergestellt werden", MitMeldung(() => ifc.Entangled_ConnectToDevice(0x1234), out ergebnis));
                Assert.Equal(0, ergebnis);
                Assert.Single(ifc.Devices);
            }
            finally
            {
                // A second connection to the same GUID is refused, as checked above, so a
                // connection left open would make later Verbinden calls fail.
                dev.Disconnect();
            }
        }

        /// <summary>
        /// L9: Tunnelnachrichten werden an ganzen Subindizes geteilt und nur anschliessende Bloecke zusammengelegt;
        /// die Liste nimmt jede Folge.
        /// </summary>
        [Fact]
        public void TunnelNachrichtenWerdenGeteiltUndZusammengelegt()
        {
            // drei Strings, zusammen laenger als eine Nachricht: geteilt nach dem zweiten
            ParameterTunnelMessage namen = new ParameterTunnelMessage(MessageType.ParameterTunnelWriteAccess, 1, new List<ParameterTunnelMessage.ParaDataBlock> {
                new ParameterTunnelMessage.ParaDataBlock(108, 0, 3, Parameter.DataTypes.TYPE_string, new object[] { new string('a', 300), new string('b', 600), new string('c', 200) }) });
            // The three strings encode to 301, 601 and 201 bytes, each with its zero byte. The
            // first two, 902 bytes, fit within 1024. Adding the third, 1103 bytes, does not, so
            // the message is split after subindex 1.
            Assert.Equal(new[] { "0+2:902", "2+1:201" }, namen.GetMessages(1024).Select(m => m.ParaData[0].SubId + "+" + m.ParaData[0].SubIdCount + ":" + m.ParaData[0].DataLength));

            // ein String laenger als eine Nachricht laesst sich nicht teilen
            ParameterTunnelMessage lang = new ParameterTunnelMessage(MessageType.ParameterTunnelWriteAccess, 1, new List<ParameterTunnelMessage.ParaDataBlock> {
                new ParameterTunnelMessage.ParaDataBlock(108, 0, 1, Parameter.DataTypes.TYPE_string, new object[] { new string('x', 1100) }) });
            // 1100 characters plus the zero byte make 1101 bytes. No split can occur inside a
            // subindex, so the message cannot be built.
            Assert.Throws<InvalidCodingException>(() => lang.GetMessages(1024));

            // Segmente einer Antwort: nur der anschliessende Block wird angehaengt
            ParameterTunnelMessage antwort = new ParameterTunnelMessage(1, 107, 0, 2, new byte[4]);
            // Subindex 5 does not adjoin the first block, which covers 0 and 1, so it is kept as a
            // block of its own.
            antwort.AddMessage(new ParameterTunnelMessage(1, 107, 5, 2, new byte[4]));
            // Subindex 2 adjoins the first block and is merged into it, giving 0+3.
            antwort.AddMessage(new ParameterTunnelMessage(1, 107, 2, 1, new byte[2]));
            Assert.Equal(new[] { "0+3", "5+2" }, antwort.ParaData.Select(b => b.SubId + "+" + b.SubIdCount));

            // The list takes a lazily filtered sequence and keeps 2 and 4.
            Assert.Equal(new[] { 2, 4 }, new ThreadSafeList<int>(new[] { 1, 2, 3, 4 }.Where(x => x % 2 == 0)));
        }

        /// <summary>
        /// L9: das Adressbuch uebernimmt Kennung und Seriennummer des verbundenen Geraets und uebersteht Save und Load.
        /// </summary>
        [Fact]
        public void AdressBookUebernimmtKennungUndSeriennummerUndWirdGespeichert()
        {
            // The current directory is process-wide, and the address book file is located through
            // it. It is therefore saved here and restored in finally.
            string ordner = Directory.GetCurrentDirectory();
            string temp = Path.Combine(Path.GetTempPath(), "EntangledTests");
            Directory.CreateDirectory(temp);
            // Deleting any file left by an earlier run makes the following Load return null.
            File.Delete(Path.Combine(temp, "EntangledAdressBook.xml"));
            Device dev = Verbinden(new TALTEDEXParaInterface());
            try
            {
                Directory.SetCurrentDirectory(temp);
                Assert.Null(EntangledAdressBook.Load());
                // Initialising first means the device's name and serial are available when the
                // address book copies them.
                Assert.True(dev.DeviceInitialize(false, false));

                EntangledAdressBook buch = new EntangledAdressBook();
                buch.AdressBook.Add(new EntangledAdressBookEntry { DevGuid = "0000-0000-0000-1234" });
                // This DevGuid is GeraeteGuid written as four groups of four hex digits, so only
                // this entry is expected to take over the device's data. Its DevName "KWL" must
                // stay unchanged.
                buch.AdressBook.Add(new EntangledAdressBookEntry { DevGuid = "4B57-4C00-0000-0001", DevName = "KWL" });
                buch.UpdateAdressBookInformation(dev, GeraeteGuid);
                buch.Save();

                EntangledAdressBook geladen = EntangledAdressBook.Load();
                Assert.Null(geladen.AdressBook[0].Identification);
                // Starten is used here to obtain the controller whose Serial the entry must have
                // stored.
                Assert.Equal(new[] { "DRATELIO KWL 350", KwlGeraet.Starten(false).Serial, "KWL" },
                    new[] { geladen.AdressBook[1].Identification, geladen.AdressBook[1].SerialNumber, geladen.AdressBook[1].DevName });
                // The LastConnect written by the update must come back unchanged after Save and
                // Load.
                Assert.Equal(buch.AdressBook[1].LastConnect, geladen.AdressBook[1].LastConnect);
            }
            finally
            {
                Directory.SetCurrentDirectory(ordner);
                dev.Disconnect();
            }
        }
    }
}
