using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using KWL_Update;
using KwlStandIn;
using Xunit;
using FirmwareFile = TALTEDEX.Bootloader.Bootloader.FirmwareFile;
using FirmwareHeader = TALTEDEX.Bootloader.Bootloader.FirmwareHeader;
using DataBlock = TALTEDEX.Bootloader.Bootloader.DataBlock;

namespace Tests
{
    /// <summary>
    /// KWL Update (001_Bootloader): Form1 durch seine Panels gegen das Stand-in-Geraet (P2-P7) und Zeitstempel der Firmware-Informationen
    /// </summary>
    public class KwlUpdateTests
    {
        #region Konstanten
        const uint START_ADRESSE = 0x08010000;
        /// <summary>
        /// Serial number written to register 94 so that the connect step rejects the device with
        /// the UnbekanntesGeraet message.
        /// </summary>
        const string UNBEKANNTE_SERIE = "S23019999900000111B3";
        /// <summary>
        /// Expected texts and button captions are all looked up through this manager, so the tests
        /// follow whatever language it returns.
        /// </summary>
        static readonly TranslationManager Texte = new TranslationManager();
        #endregion

        #region Tests
        /// <summary>
        /// P1: das Fenster "KWL Update" startet auf dem Intro-Panel und legt %APPDATA%/HERMESelectronic an.
        /// P2: Weiter auf dem Intro-Panel ohne Geraet zeigt die Fehlermeldung (modal), danach das Fehler-Panel; dessen Weiter schliesst das Programm.
        /// </summary>
        [Fact]
        public void IntroWeiterOhneGeraetZeigtFehlerPanel()
        {
            bool FehlerPanelSichtbar = false;
            bool FensterGeschlossen = false;
            string Titel = null;
            bool IntroSichtbar = false;
            // An existing folder is moved aside so the test can see whether Form1 creates it; the
            // finally block moves the old copy back.
            string Ordner = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HERMESelectronic");
            if (Directory.Exists(Ordner)) Directory.Move(Ordner, Ordner + ".vorher");

            // der USB-Stand-in sucht das Geraet an KWL_USB_PORT: dort einen Port nennen, an dem keins lauscht
            TcpListener Frei = new TcpListener(IPAddress.Loopback, 0);
            Frei.Start();
            int KeinGeraet = ((IPEndPoint)Frei.LocalEndpoint).Port;
            Frei.Stop();
            // The earlier value is kept so the finally block restores it even when the run throws.
            string PortVorher = Environment.GetEnvironmentVariable("KWL_USB_PORT");
            Environment.SetEnvironmentVariable("KWL_USB_PORT", KeinGeraet.ToString());
            List<string> Meldung;
            try
            {
                // The lambda runs on MitForm1's UI thread; it only records results into captured
                // locals, and the assertions run afterwards on the test thread.
                Meldung = MitForm1(Fenster =>
                {
                    Titel = Fenster.Text;
                    IntroSichtbar = Find<IntroPanel>(Fenster) != null;
                    Klick(Find<IntroPanel>(Fenster), "Weiter");
                    FehlerPanelSichtbar = Find<ErrorPanel>(Fenster) != null;
                    FensterGeschlossen = FehlerPanelSchliesst(Fenster);
                });
            }
            finally
            {
                Environment.SetEnvironmentVariable("KWL_USB_PORT", PortVorher);
                // Captured before the earlier folder is restored, because restoring deletes the
                // folder Form1 created and replaces it with the moved copy.
                bool Angelegt = Directory.Exists(Ordner);
                if (Directory.Exists(Ordner + ".vorher"))
                {
                    if (Angelegt) Directory.Delete(Ordner, true);
                    Directory.Move(Ordner + ".vorher", Ordner);
                }
                Assert.True(Angelegt);
            }
            Assert.Equal("KWL Update", Titel);
            Assert.True(IntroSichtbar);
            // MitForm1 returns messages ordered by text length, so this array lists heading and
            // detail in that order.
            Assert.Equal(new[] { Texte.GetString("Verbindungsfehler"), Texte.GetString("NichtAlleVerbindungen") }, Meldung);
            Assert.True(FehlerPanelSichtbar);
            Assert.True(FensterGeschlossen);
        }

        /// <summary>
        /// P2, P3: Weiter verbindet ueber USB und zeigt die Firmware des Geraets; die gewaehlte .firmware-Datei
        /// erscheint in der Uebersicht neben dem Geraet; Zurueck fuehrt zum Info-Panel.
        /// </summary>
        [Fact]
        public void InfoPanelUndUebersichtMitZurueck()
        {
            // The controller returned here is read after the run to build the expected lines from
            // the device's own registers.
            Controller Geraet = KwlGeraet.Starten(false);
            // Version 2.4 for product ID range 350..350, the same range the other accepted files
            // use.
            FirmwareFile Firmware = NeueFirmware(4, 350, 350);
            string Datei = FirmwareDatei(Firmware);
            List<string> Info = null, Links = null, Rechts = null;
            bool Zurueck = false;

            List<string> Meldung = MitForm1(Fenster =>
            {
                Info = Eintraege(ZumInfoPanel(Fenster), "LBX_AnlagenInfo");
                FileOpenPanel Uebersicht = ZurUebersicht(Fenster, Datei);
                Links = Eintraege(Uebersicht, "LBX_AnlagenInfo");
                Rechts = Eintraege(Uebersicht, "LBX_UpdateInfo");
                Klick(Uebersicht, "Zurueck");
                Zurueck = Find<InfoPanel>(Fenster) != null && Find<FileOpenPanel>(Fenster) == null;
            });

            Device_Info Zeit = new Device_Info();
            // Register 44 holds the packed update time; Device_Info turns it into the text Form1
            // shows.
            Zeit.FirmwareUpdateDateTime = (uint)Geraet.Table.Read(44, 0);
            // Registers 39..43 are name, version high, version low, CRC and size; Zeilen expects
            // size before CRC, hence 43 is passed before 42.
            List<string> Erwartet = Zeilen((string)Geraet.Table.Read(39, 0), (uint)Geraet.Table.Read(40, 0), (uint)Geraet.Table.Read(41, 0),
                (uint)Geraet.Table.Read(43, 0), (uint)Geraet.Table.Read(42, 0), Texte.GetString("LetztesUpdate") + " " + Zeit.GetUpdateDateTime());
            Assert.Empty(Meldung);
            Assert.Equal(Erwartet, Info);
            Assert.Equal(Erwartet, Links);
            // The right-hand list describes the file: version 2.4, size 1536 (three 512-byte
            // blocks), the header CRC and the creation date.
            Assert.Equal(Zeilen(Firmware.Header.DeviceIdentifikation, 2, 4, 1536, Firmware.Header.FirmwareCrc,
                Texte.GetString("Erstellt") + " " + Firmware.Header.CreationDate.ToString()), Rechts);
            Assert.True(Zurueck);
        }

        /// <summary>
        /// P4: Update aus einer .firmware-Datei durch alle Schritte bis zur Zusammenfassung: Bloecke im Flash, neue
        /// Firmware-Informationen, gesicherte Parameter zurueckgeschrieben (die Sicherung danach geloescht), Werkseinstellungen angewendet.
        /// </summary>
        [Fact]
        public void UpdateAusFirmwareDatei()
        {
            Controller Geraet = KwlGeraet.Starten(false);
            FirmwareFile Firmware = NeueFirmware(5, 350, 350);
            string Datei = FirmwareDatei(Firmware);
            // The snapshot is taken before the edits below, so Dispose restores the values the
            // other tests expect.
            using (new GeraeteZustand(Geraet))
            {
                lock (Geraet.Table.Sync)
                {
                    Geraet.Table.Write(100, 0, 3);
                    Geraet.Table.Write(108, 0, "Haus Test");
                    // Values[0] is changed in place; GeraeteZustand cloned the arrays, so its
                    // snapshot keeps the old value.
                    Geraet.Table.Find(102).Values[0] = (ushort)120;
                    Geraet.Table.Find(109).Values = new object[] { (byte)0, (byte)0 };
                    // START_ADRESSE + 0x400 is the third firmware block's address (2 × 512).
                    // Prefilling zeros there makes FirmwareImGeraet prove that the block was
                    // overwritten rather than left in place.
                    Geraet.Flash[START_ADRESSE + 0x400] = new byte[512];
                }
                // Lower bound for the update time in register 44; Pack drops seconds, so a time
                // written in the same minute still passes.
                uint Vorher = Pack(DateTime.Now);
                List<string> Schritte = null, Nachher = null;

                List<string> Meldung = MitForm1(Fenster =>
                {
                    ZumInfoPanel(Fenster);
                    Klick(ZurUebersicht(Fenster, Datei), "Start");
                    UpdateProcessPanel Ablauf = Find<UpdateProcessPanel>(Fenster);
                    // Ablauf was taken before waiting, because the process panel is no longer
                    // searched once the summary replaces it. Up to 120 seconds are allowed for the
                    // whole update.
                    Nachher = Eintraege(Warten(() => Find<UpdateSummayPanel>(Fenster), 120), "LBX_FirmwareNachher");
                    Schritte = Eintraege(Ablauf, "LBX_Updateschritte");
                });

                Assert.Empty(Meldung);
                // The full step list for an update that starts from normal mode, in the order the
                // process panel lists it.
                Assert.Equal(new[] { "StarteUpdate", "LeseParameterDaten", "StarteBootloaderModus", "PruefeKompatibilitaet", "LoescheFlash",
                    "UebertrageFirmware", "SchreibeFirmwareInformationen", "StarteFirmware", "WerkseinstellungenWerdenWiederhergestellt",
                    "ParameterdatenWerdenUebertragen", "EinstellungenWerdenGespeichert", "NeustartSystem", "UpdateAbgeschlossen" }.Select(Texte.GetString), Schritte);
                FirmwareImGeraet(Geraet, Firmware, Vorher);
                Assert.Equal(Texte.GetString("Typ") + " " + Firmware.Header.DeviceIdentifikation, Nachher[0]);
                // Registers 100 and 108 come back with the values set above. 102 and 109 differ
                // from the values written before the update, matching the factory settings named
                // in the summary.
                Assert.Equal(new object[] { (byte)3, "Haus Test", (ushort)180, (byte)1, (byte)2 },
                    new[] { Geraet.Table.Read(100, 0), Geraet.Table.Read(108, 0), Geraet.Table.Read(102, 0), Geraet.Table.Read(109, 0), Geraet.Table.Read(109, 1) });
                // The parameter backup written during the update must be gone after a successful
                // run.
                Assert.False(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HERMESelectronic", "0x4B574C00_0x00000001.xml")));
            }
        }

        /// <summary>
        /// P5, P6: ein Geraet, das schon im Bootloader ist, wird ab der Kompatibilitaetspruefung aktualisiert; das
        /// Update-Paket bringt die Firmware und danach jede Anwendungsdatei (CRC geprueft) ins Dateisystem.
        /// </summary>
        [Fact]
        public void UpdatePaketImBootloaderModus()
        {
            Controller Geraet = KwlGeraet.Starten(false);
            using (new GeraeteZustand(Geraet))
            {
                KwlGeraet.Starten(true);
                FirmwareFile Firmware = NeueFirmware(6, 350, 350);
                Dictionary<string, byte[]> Anwendung = Anwendungsdateien();
                string Datei = PaketDatei(Firmware, Anwendung);
                lock (Geraet.Table.Sync)
                    Geraet.Files["F0:\\alt.txt"] = new byte[10];
                uint Vorher = Pack(DateTime.Now);
                List<string> Schritte = null;

                List<string> Meldung = MitForm1(Fenster =>
                {
                    ZumInfoPanel(Fenster);
                    Klick(ZurUebersicht(Fenster, Datei), "Start");
                    UpdateProcessPanel Ablauf = Find<UpdateProcessPanel>(Fenster);
                    Warten(() => Find<UpdateSummayPanel>(Fenster), 120);
                    Schritte = Eintraege(Ablauf, "LBX_Updateschritte");
                });

                Assert.Empty(Meldung);
                // Starting from the bootloader skips reading parameters; the first step is the
                // compatibility check.
                Assert.Equal(Texte.GetString("PruefeKompatibilitaet"), Schritte.First());
                Assert.DoesNotContain(Texte.GetString("LeseParameterDaten"), Schritte);
                // The last five steps are the file steps that follow the firmware part of the
                // package.
                Assert.Equal(new[] { "NeustartSystem", "AppDatenWerdenGeloescht", "NeueAppDatenWerdenUebertragen",
                    "SystemNeustartWirdDurchgefuehrt", "UpdateAbgeschlossen" }.Select(Texte.GetString), Schritte.Skip(Schritte.Count - 5));
                Assert.False(Geraet.Bootloader);
                FirmwareImGeraet(Geraet, Firmware, Vorher);
                DateienImGeraet(Geraet, Anwendung);
            }
        }

        /// <summary>
        /// P5: ein Update-Paket ohne .firmware fuehrt nur die Dateischritte aus; die Firmware bleibt, auch wenn zuvor
        /// eine .firmware-Datei gewaehlt und Zurueck gedrueckt wurde.
        /// </summary>
        [Fact]
        public void UpdatePaketOhneFirmware()
        {
            Controller Geraet = KwlGeraet.Starten(false);
            Dictionary<string, byte[]> Anwendung = Anwendungsdateien();
            // A null firmware gives a package of application files only, named KWL_Dateien.update.
            string Datei = PaketDatei(null, Anwendung);
            object[] Firmware;
            lock (Geraet.Table.Sync)
            {
                Geraet.Files["F0:\\alt.txt"] = new byte[10];
                // Registers 39..44 are kept so the end of the test can show the firmware
                // information stayed the same.
                Firmware = Enumerable.Range(39, 6).Select(i => Geraet.Table.Read((ushort)i, 0)).ToArray();
            }
            List<string> Schritte = null;

            List<string> Meldung = MitForm1(Fenster =>
            {
                ZumInfoPanel(Fenster);
                // Choosing a .firmware and pressing Zurueck first checks that the later package
                // does not reuse that earlier selection.
                Klick(ZurUebersicht(Fenster, FirmwareDatei(NeueFirmware(7, 350, 350))), "Zurueck");
                InfoPanel Info = Find<InfoPanel>(Fenster);
                // Setting FileName replaces the file dialog the panel would otherwise open.
                Info.FileName = Datei;
                Klick(Info, "Weiter");
                UpdateProcessPanel Ablauf = Find<UpdateProcessPanel>(Fenster);
                Warten(() => Find<UpdateSummayPanel>(Fenster), 60);
                Schritte = Eintraege(Ablauf, "LBX_Updateschritte");
            });

            Assert.Empty(Meldung);
            Assert.Equal(new[] { "AppDatenWerdenGeloescht", "NeueAppDatenWerdenUebertragen", "SystemNeustartWirdDurchgefuehrt",
                "UpdateAbgeschlossen" }.Select(Texte.GetString), Schritte);
            Assert.Equal(Firmware, Enumerable.Range(39, 6).Select(i => Geraet.Table.Read((ushort)i, 0)));
            DateienImGeraet(Geraet, Anwendung);
        }

        /// <summary>
        /// P7: unbekannte Seriennummer beim Verbinden, Format-2-Datei fuer eine andere Seriennummer, Firmware fuer eine
        /// andere Produkt-ID, unlesbare Update-Datei, Paket ohne Firmware im Bootloader, Dateidaten, die das Geraet nicht
        /// uebernimmt: jeweils Meldung, Fehler-Panel, Weiter schliesst.
        /// </summary>
        [Fact]
        public void FehlerfaelleEndenAufDemFehlerPanel()
        {
            Controller Geraet = KwlGeraet.Starten(false);
            // The original serial number is restored in the finally block because the controller
            // is shared.
            string Serie = (string)Geraet.Table.Read(94, 0);
            Geraet.Table.Write(94, 0, UNBEKANNTE_SERIE);
            try
            {
                Assert.Equal(new[] { "Verbindungsfehler", "UnbekanntesGeraet" }.Select(Texte.GetString),
                    MitForm1(Fenster => { Klick(Find<IntroPanel>(Fenster), "Weiter"); Assert.True(FehlerPanelSchliesst(Fenster)); }));
            }
            finally
            {
                Geraet.Table.Write(94, 0, Serie);
            }

            FirmwareFile Fremd = NeueFirmware(7, 350, 350);
            // A format-2 file carries its own serial number, and this one differs from the
            // device's, so the update stops with FehlerSeriennummer.
            Fremd.Header.FirmwareFileFormatVersion = 2;
            Fremd.Header.SerialNumber = "S2301123450000099";
            string Datei = FirmwareDatei(Fremd);
            Assert.Equal(new[] { "Verbindungsfehler", "FehlerSeriennummer" }.Select(Texte.GetString), MitForm1(Fenster =>
            {
                ZumInfoPanel(Fenster);
                Klick(ZurUebersicht(Fenster, Datei), "Start");
                Assert.True(FehlerPanelSchliesst(Fenster));
            }));
            // The serial-number check fails before the device is switched into the bootloader.
            Assert.False(Geraet.Bootloader);

            // Product IDs 400..500 exclude the ID range 350..350 that the accepted files use, so
            // the compatibility check fails after the update has started.
            Datei = FirmwareDatei(NeueFirmware(8, 400, 500));
            Assert.Equal(new[] { "FehlerKompatibilitaet", "FehlerKompatibilitaetInfo" }.Select(Texte.GetString), MitForm1(Fenster =>
            {
                ZumInfoPanel(Fenster);
                Klick(ZurUebersicht(Fenster, Datei), "Start");
                Warten(() => Find<ErrorPanel>(Fenster), 60);
                Assert.True(FehlerPanelSchliesst(Fenster));
            }));

            // Update-Datei nicht lesbar (kein Update-Paket): Meldung, die Anwendungsdaten im Geraet bleiben
            byte[] Kaputt = new byte[1024];
            // A fixed seed gives the same 1024 bytes on every run; they do not form a readable
            // update package.
            new Random(9).NextBytes(Kaputt);
            Datei = Eingabedatei("Kaputt.update");
            File.WriteAllBytes(Datei, Kaputt);
            lock (Geraet.Table.Sync)
                Geraet.Files["F0:\\alt.txt"] = new byte[10];
            Assert.Equal(new[] { "FehlerUpdateDatei", "FehlerUpdateDateiInfo" }.Select(Texte.GetString), MitForm1(Fenster =>
            {
                InfoPanel Info = ZumInfoPanel(Fenster);
                Info.FileName = Datei;
                Klick(Info, "Weiter");
                Assert.True(FehlerPanelSchliesst(Fenster));
            }));
            // The stray file is still there, so a failed read did not touch the application data.
            Assert.True(Geraet.Files.ContainsKey("F0:\\alt.txt"));

            // Paket ohne Firmware: im Bootloader wirft der Updateschritt, im Geraet, das 1603 nicht uebernimmt, scheitert
            // der Dateivergleich; jeweils Meldung und Fehler-Panel statt Absturz oder Haengen
            Datei = PaketDatei(null, Anwendungsdateien());
            // The same run is used twice, once in each device state set up below.
            Func<List<string>> PaketFehler = () => MitForm1(Fenster =>
            {
                InfoPanel Info = ZumInfoPanel(Fenster);
                Info.FileName = Datei;
                Klick(Info, "Weiter");
                Warten(() => Find<ErrorPanel>(Fenster), 60);
                Assert.True(FehlerPanelSchliesst(Fenster));
            });
            KwlGeraet.Starten(true);
            try
            {
                Assert.Equal(new[] { "Fehler", "UpdateNichtMoeglich" }.Select(Texte.GetString), PaketFehler());
            }
            finally
            {
                KwlGeraet.Starten(false);
            }
            // With register 1603 read-only the device does not take over the file data, and the
            // file comparison fails.
            Geraet.Table.Find(1603).Writable = false;
            try
            {
                Assert.Equal(new[] { "FehlerAppDatenSchreiben", "FehlerAppDatenSchreibenInfo" }.Select(Texte.GetString), PaketFehler());
            }
            finally
            {
                Geraet.Table.Find(1603).Writable = true;
            }
        }

        /// <summary>
        /// Zeitstempel gepackt wie Form1.WriteFirmwareInfo; ungueltige Werte (nie geschrieben, Monat 13) zeigen "-"
        /// </summary>
        [Fact]
        public void UpdateZeitWirdEntpackt()
        {
            // Pack(2024, 3, 15, 13, 45) places minute in the low 6 bits, then hour in 5, day in 5,
            // month in 4 and the year above them.
            Device_Info Info = new Device_Info();
            Info.FirmwareUpdateDateTime = Pack(2024, 3, 15, 13, 45);
            Assert.Equal("15.03.2024 13:45", Info.GetUpdateDateTime());

            // Zero decodes to month 0 and day 0, which has no valid date, so "-" is shown.
            Info.FirmwareUpdateDateTime = 0;
            Assert.Equal("-", Info.GetUpdateDateTime());
            // Month 13 still fits the 4 month bits but is not a valid month.
            Info.FirmwareUpdateDateTime = Pack(2024, 13, 1, 0, 0);
            Assert.Equal("-", Info.GetUpdateDateTime());
        }
        #endregion

        #region Pruefungen
        /// <summary>
        /// Merkt sich Firmware-Informationen (39-44) und Einstellungen (100-109) des gemeinsamen Geraets und stellt sie
        /// nach dem Update wieder her (ueber den Bootloader), damit die anderen Tests es unveraendert vorfinden.
        /// </summary>
        private class GeraeteZustand : IDisposable
        {
            /// <summary>
            /// The shared controller whose state is restored in Dispose.
            /// </summary>
            private Controller Geraet;
            /// <summary>
            /// Values of registers 39..44, index 0 corresponding to register 39.
            /// </summary>
            private object[] Firmware;
            /// <summary>
            /// Cloned Values arrays of registers 100..109, so later in-place edits do not reach the
            /// snapshot.
            /// </summary>
            private object[][] Einstellungen;

            public GeraeteZustand(Controller Geraet)
            {
                this.Geraet = Geraet;
                lock (Geraet.Table.Sync)
                {
                    Firmware = Enumerable.Range(39, 6).Select(i => Geraet.Table.Read((ushort)i, 0)).ToArray();
                    Einstellungen = Enumerable.Range(100, 10).Select(i => (object[])Geraet.Table.Find((ushort)i).Values.Clone()).ToArray();
                }
            }

            public void Dispose()
            {
                KwlGeraet.Starten(true);
                lock (Geraet.Table.Sync)
                {
                    for (int i = 0; i < 6; i++)
                        Geraet.Table.Write((ushort)(39 + i), 0, Firmware[i]);
                    Geraet.Table.Write(33, 0, 0x2912u);
                }
                KwlGeraet.Starten(false);
                lock (Geraet.Table.Sync)
                    for (int i = 0; i < 10; i++)
                        Geraet.Table.Find((ushort)(100 + i)).Values = Einstellungen[i];
            }
        }

        /// <summary>
        /// das Geraet haelt die Bloecke der Datei an ihren Adressen (sonst nichts im geloeschten Bereich) und meldet
        /// Name, Version, CRC, Groesse der Datei und eine Update-Zeit ab Vorher
        /// </summary>
        private static void FirmwareImGeraet(Controller Geraet, FirmwareFile Firmware, uint Vorher)
        {
            lock (Geraet.Table.Sync)
            {
                // Block addresses are compared in order with every flash address from
                // START_ADRESSE up to EndAdr, so any extra block inside the erased range fails the
                // test.
                Assert.Equal(Firmware.Data.Select(b => b.Address), Geraet.Flash.Keys.Where(a => a >= START_ADRESSE && a < Firmware.Header.EndAdr));
                foreach (DataBlock Block in Firmware.Data)
                    Assert.Equal(Block.Data, Geraet.Flash[Block.Address]);
                FirmwareHeader h = Firmware.Header;
                // Version bytes are cast to uint because the table returns these registers as
                // uint.
                Assert.Equal(new object[] { h.DeviceIdentifikation, (uint)h.VersionHigh, (uint)h.VersionLow, h.FirmwareCrc, h.FirmwareSize },
                    Enumerable.Range(39, 5).Select(i => Geraet.Table.Read((ushort)i, 0)));
                // The upper bound is taken now, so the stored time must lie between the start of
                // the update and this check.
                Assert.InRange((uint)Geraet.Table.Read(44, 0), Vorher, Pack(DateTime.Now));
            }
        }

        /// <summary>
        /// genau die Anwendungsdateien liegen unter F0:\ (Pfadtrenner "_") im Dateisystem; ihre CRC hat Form1 mit 1604 verglichen
        /// </summary>
        private static void DateienImGeraet(Controller Geraet, Dictionary<string, byte[]> Anwendung)
        {
            lock (Geraet.Table.Sync)
            {
                // For example, "web/index.html" must appear as "F0:\web_index.html". Both key
                // lists are sorted, so the file order in the device does not matter.
                Assert.Equal(Anwendung.Keys.Select(n => "F0:\\" + n.Replace("/", "_")).OrderBy(n => n), Geraet.Files.Keys.OrderBy(n => n));
                foreach (KeyValuePair<string, byte[]> Datei in Anwendung)
                    Assert.Equal(Datei.Value, Geraet.Files["F0:\\" + Datei.Key.Replace("/", "_")]);
            }
        }

        /// <summary>
        /// Builds the five lines both list boxes show; the CRC is printed as eight uppercase hex
        /// digits, e.g. 0xC0DE0004 for version 2.4.
        /// </summary>
        private static List<string> Zeilen(string Name, uint High, uint Low, uint Size, uint Crc, string Letzte)
        {
            return new List<string> { Texte.GetString("Typ") + " " + Name, "Version " + High + "." + Low,
                Texte.GetString("Groesse") + " " + Size, Texte.GetString("Checksum") + " 0x" + Crc.ToString("X8"), Letzte };
        }
        #endregion

        #region Eingabedateien
        /// <summary>
        /// Firmware Version 2.VersionLow aus drei 512-Byte-Bloecken ab START_ADRESSE fuer die Produkt-IDs Von..Bis
        /// </summary>
        private static FirmwareFile NeueFirmware(byte VersionLow, uint Von, uint Bis)
        {
            // Seeding with VersionLow gives identical block bytes whenever the same version is
            // generated again.
            Random Zufall = new Random(VersionLow);
            FirmwareFile Datei = new FirmwareFile();
            // FirmwareCrc is a fixed value derived from VersionLow, not computed from the data.
            // FirmwareSize 1536 matches three 512-byte blocks. EndAdr = START_ADRESSE + 0x800
            // leaves 512 bytes above the last block, which ends at + 0x600.
            Datei.Header = new FirmwareHeader
            {
                FirmwareFileFormatVersion = 1, CreationDate = new DateTime(2024, 3, 15, 8, 0, 0),
                DeviceIdentifikation = "DRATELIO KWL 350 Firmware 2." + VersionLow, VersionHigh = 2, VersionLow = VersionLow,
                PacketCount = 3, StartAdr = START_ADRESSE, EndAdr = START_ADRESSE + 0x800, FirmwareSize = 1536,
                FirmwareCrc = 0xC0DE0000u + VersionLow, DeviceProductIdBegin = Von, DeviceProductIdEnd = Bis,
                DeviceHardwareVersionBegin = 1, DeviceHardwareVersionEnd = 3, DeviceSerialNumber = "", DeviceCRC = 0x0123456789ABCDEF
            };
            Datei.Data = new DataBlock[3];
            for (int i = 0; i < 3; i++)
            {
                // Block i starts at START_ADRESSE + i × 512, i.e. offsets 0x000, 0x200 and 0x400.
                Datei.Data[i] = new DataBlock { Address = START_ADRESSE + (uint)i * 512, Data = new byte[512] };
                Zufall.NextBytes(Datei.Data[i].Data);
            }
            return Datei;
        }

        /// <summary>
        /// The XML form is what a .firmware file holds and what a package stores under
        /// KWL.firmware.
        /// </summary>
        private static byte[] FirmwareXml(FirmwareFile Firmware)
        {
            MemoryStream Xml = new MemoryStream();
            new XmlSerializer(typeof(FirmwareFile)).Serialize(Xml, Firmware);
            return Xml.ToArray();
        }

        private static string FirmwareDatei(FirmwareFile Firmware)
        {
            // The name depends only on VersionLow, so two firmwares of the same version overwrite
            // the same file.
            string Pfad = Eingabedatei("KWL_2_" + Firmware.Header.VersionLow + ".firmware");
            File.WriteAllBytes(Pfad, FirmwareXml(Firmware));
            return Pfad;
        }

        private static string Eingabedatei(string Name)
        {
            // Input files go into one subfolder of the temp directory, created on demand.
            string Ordner = Path.Combine(Path.GetTempPath(), "KwlUpdateTests");
            Directory.CreateDirectory(Ordner);
            return Path.Combine(Ordner, Name);
        }

        private static Dictionary<string, byte[]> Anwendungsdateien()
        {
            // Seed 1 makes the 700 bytes the same on every run; the nested name checks the "/" to
            // "_" mapping in the device.
            byte[] Seite = new byte[700];
            new Random(1).NextBytes(Seite);
            return new Dictionary<string, byte[]> { { "web/index.html", Seite }, { "config.txt", Encoding.ASCII.GetBytes("Luefterstufe=2\n") } };
        }

        /// <summary>
        /// Update-Paket: Zip (optional KWL.firmware und die Anwendungsdateien), verschluesselt wie Form1.UpdateProcessLoadFirmwareFile entschluesselt
        /// </summary>
        private static string PaketDatei(FirmwareFile Firmware, Dictionary<string, byte[]> Dateien)
        {
            MemoryStream Zip = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable after the archive is disposed, which is when
            // the archive writes its central directory.
            using (ZipArchive Archiv = new ZipArchive(Zip, ZipArchiveMode.Create, true))
            {
                if (Firmware != null)
                    Dateien = new Dictionary<string, byte[]>(Dateien) { { "KWL.firmware", FirmwareXml(Firmware) } };
                foreach (KeyValuePair<string, byte[]> Datei in Dateien)
                    using (Stream Eintrag = Archiv.CreateEntry(Datei.Key).Open())
                        Eintrag.Write(Datei.Value, 0, Datei.Value.Length);
            }
            string Pfad = Eingabedatei(Firmware == null ? "KWL_Dateien.update" : "KWL_2_" + Firmware.Header.VersionLow + ".update");
            // AesCryptoServiceProvider defaults to CBC with PKCS7 padding; the key and IV must
            // match what Form1 decrypts with.
            AesCryptoServiceProvider Aes = new AesCryptoServiceProvider();
            Aes.Key = Encoding.ASCII.GetBytes("YOUR-32-BYTE-AES-KEY-PLACEHOLDER");
            Aes.IV = Encoding.ASCII.GetBytes("HalloWillkommen0");
            using (FileStream Ausgabe = File.Create(Pfad))
            using (CryptoStream Verschluesselt = new CryptoStream(Ausgabe, Aes.CreateEncryptor(), CryptoStreamMode.Write))
                Zip.WriteTo(Verschluesselt);
            return Pfad;
        }
        #endregion

        #region Form1 fernsteuern
        /// <summary>
        /// Fuehrt Ablauf mit einem neuen Form1 auf einem eigenen STA-Thread aus (Arbeitsverzeichnis = Testausgabe, dort liegt
        /// KWL_Werkseinstellungen.Dataset); ein Timer liest jede Fehlermeldung (modal) und drueckt OK. Gibt deren Texte zurueck.
        /// </summary>
        private static List<string> MitForm1(Action<Form1> Ablauf)
        {
            List<string> Meldung = new List<string>();
            Exception Fehler = null;
            // Relative paths in Form1, such as the factory-settings dataset, resolve against the
            // test output folder.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            Thread Ui = new Thread(() =>
            {
                Form1 Fenster = null;
                System.Windows.Forms.Timer Schliessen = new System.Windows.Forms.Timer();
                try
                {
                    // BackgroundWorker melden sich auf diesem Thread zurueck: Monos WindowsFormsSynchronizationContext
                    // schickt an den Thread, der ihn zuerst benutzt hat (bei mehreren Tests ein beendeter)
                    WindowsFormsSynchronizationContext.AutoInstall = false;
                    // The control needs a created handle before BeginInvoke and Invoke can marshal
                    // calls onto this thread.
                    Control Ziel = new Control();
                    Ziel.CreateControl();
                    SynchronizationContext.SetSynchronizationContext(new UiKontext(Ziel));
                    Fenster = new Form1();
                    Fenster.Show();
                    Application.DoEvents();
                    Schliessen.Interval = 100;
                    // Every 100 ms the timer finds the first open form holding a MessageError,
                    // records its label texts and presses its button. It handles one message per
                    // tick.
                    Schliessen.Tick += (s, e) =>
                    {
                        foreach (Form f in Application.OpenForms)
                        {
                            KWL_Update.MessageBox.MessageError Box = Find<KWL_Update.MessageBox.MessageError>(f);
                            if (Box == null)
                                continue;
                            foreach (Control c in Box.Controls)
                                if (c is Label)
                                    Meldung.Add(c.Text);
                            Find<ButtonWithoutIcon>(Box).BTN.PerformClick();
                            return;
                        }
                    };
                    Schliessen.Start();
                    Ablauf(Fenster);
                }
                catch (Exception ex)
                {
                    // The exception is kept and rethrown on the test thread after Join, wrapped
                    // with the message of the original.
                    Fehler = ex;
                }
                finally
                {
                    // Restores the default that was switched off above for the duration of this
                    // run.
                    WindowsFormsSynchronizationContext.AutoInstall = true;
                    Schliessen.Stop();
                    if (Fenster != null && !Fenster.IsDisposed)
                        Fenster.Close();
                }
            });
            // A background thread does not keep the test process alive if Form1 hangs past the
            // 180-second Join.
            Ui.IsBackground = true;
            // Windows Forms needs a single-threaded apartment for its controls and modal windows.
            Ui.SetApartmentState(ApartmentState.STA);
            Ui.Start();
            Assert.True(Ui.Join(TimeSpan.FromSeconds(180)), "Form1 haengt");
            if (Fehler != null)
                throw new Exception("Ablauf in Form1: " + Fehler.Message, Fehler);
            // Ueberschrift und Text einer Meldung in fester Reihenfolge
            return Meldung.OrderBy(m => m.Length).ToList();
        }

        /// <summary>
        /// Sends every posted callback to the thread that created Ziel. BackgroundWorker progress
        /// and completion events therefore arrive on the current test's UI thread.
        /// </summary>
        private class UiKontext : SynchronizationContext
        {
            private Control Ziel;

            public UiKontext(Control Ziel)
            {
                this.Ziel = Ziel;
            }

            /// <summary>
            /// Asynchronous: queues the callback on the target control's message loop and returns
            /// immediately.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state)
            {
                Ziel.BeginInvoke(d, state);
            }

            /// <summary>
            /// Synchronous: blocks the caller until the UI thread has run the callback.
            /// </summary>
            public override void Send(SendOrPostCallback d, object state)
            {
                Ziel.Invoke(d, state);
            }

            /// <summary>
            /// All state is the target control, so the same instance serves as its own copy.
            /// </summary>
            public override SynchronizationContext CreateCopy()
            {
                return this;
            }
        }

        /// <summary>
        /// Intro: Weiter verbindet; wartet auf das Info-Panel (nach dem Lesen der Firmware-Informationen)
        /// </summary>
        private static InfoPanel ZumInfoPanel(Form1 Fenster)
        {
            Klick(Find<IntroPanel>(Fenster), "Weiter");
            // Up to 30 seconds are allowed for connecting and reading the firmware information.
            return Warten(() => Find<InfoPanel>(Fenster), 30);
        }

        /// <summary>
        /// Info-Panel: Datei waehlen (statt des Dateidialogs), Weiter zeigt die Uebersicht
        /// </summary>
        private static FileOpenPanel ZurUebersicht(Form1 Fenster, string Datei)
        {
            InfoPanel Info = Find<InfoPanel>(Fenster);
            // Assigning FileName takes the place of the file dialog; the overview must then appear
            // straight after the click, without waiting.
            Info.FileName = Datei;
            Klick(Info, "Weiter");
            FileOpenPanel Uebersicht = Find<FileOpenPanel>(Fenster);
            Assert.NotNull(Uebersicht);
            return Uebersicht;
        }

        /// <summary>
        /// Das Fehler-Panel ist sichtbar; sein Knopf schliesst das Programm.
        /// </summary>
        private static bool FehlerPanelSchliesst(Form1 Fenster)
        {
            // Returns false without clicking when no error panel is shown.
            ErrorPanel Panel = Find<ErrorPanel>(Fenster);
            if (Panel == null)
                return false;
            Klick(Panel, "Beenden");
            return Fenster.IsDisposed;
        }

        /// <summary>
        /// Polls every 20 ms and pumps messages with DoEvents, so timer ticks and posted worker
        /// callbacks run meanwhile. It throws TimeoutException once the deadline passes.
        /// </summary>
        private static T Warten<T>(Func<T> Suche, int Sekunden) where T : class
        {
            DateTime Ende = DateTime.Now.AddSeconds(Sekunden);
            T Gefunden;
            while ((Gefunden = Suche()) == null)
            {
                if (DateTime.Now > Ende)
                    throw new TimeoutException(typeof(T).Name + " erscheint nicht");
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return Gefunden;
        }

        private static void Klick(Control Panel, string Schluessel)
        {
            Assert.NotNull(Panel);
            // Picks the first ButtonWithoutIcon whose inner button caption equals the translated
            // key; if none matches, the dereference throws.
            Find<ButtonWithoutIcon>(Panel, b => b.BTN.Text == Texte.GetString(Schluessel)).BTN.PerformClick();
        }

        private static List<string> Eintraege(Control Panel, string Name)
        {
            // Items are turned into text with ToString, which is how they are compared with the
            // expected lines.
            return Find<ListBox>(Panel, l => l.Name == Name).Items.Cast<object>().Select(o => o.ToString()).ToList();
        }

        private static uint Pack(DateTime Zeit)
        {
            return Pack(Zeit.Year, Zeit.Month, Zeit.Day, Zeit.Hour, Zeit.Minute);
        }

        /// <summary>
        /// Layout from the low end: minute 6 bits, hour 5, day 5, month 4, year in the remaining
        /// bits; e.g. minute 45 fills bits 0..5.
        /// </summary>
        private static UInt32 Pack(int Year, int Month, int Day, int Hour, int Minute)
        {
            return (UInt32)((((((((Year << 4) | Month) << 5) | Day) << 5) | Hour) << 6) | Minute);
        }

        /// <summary>
        /// Depth-first search in control order: each child is tested before its own children, and
        /// the first match wins; null if nothing matches.
        /// </summary>
        private static T Find<T>(Control Parent, Func<T, bool> Passt = null) where T : Control
        {
            foreach (Control c in Parent.Controls)
            {
                if (c is T && (Passt == null || Passt((T)c)))
                    return (T)c;
                T Inner = Find<T>(c, Passt);
                if (Inner != null)
                    return Inner;
            }
            return null;
        }
        #endregion
    }
}
