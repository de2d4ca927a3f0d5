// Stand-in fuer das KWL-Steuergeraet (DRATELIO KWL) mit Bootloader, das es hier nicht gibt: die Parameter des
// Geraets in Applikations- und Bootloader-Modus, das Update-Verhalten (Neustarts, Flash, Firmware-Info,
// Werkseinstellungen, Dateisystem) und der Start der Protokoll-Front-ends (IFrontEnd).
//
// Einstellungen (Umgebungsvariablen, gelesen im Konstruktor; Felder vor Start() aenderbar):
//   KWL_USB_PORT   TCP-Port auf 127.0.0.1, ueber den der USB_hid-Stand-in die USB-Reports traegt (Vorgabe 47211)
//   KWL_MODE       "bootloader": startet im Bootloader-Modus (Vorgabe: Applikation)
//   KWL_SERIAL     KWL-Seriennummer, Parameter 94 (Vorgabe S2301123450000011F64, Artikelnummer 12345)
//   KWL_REBOOT_MS  Dauer eines Neustarts, in der das Geraet nicht erreichbar ist (Vorgabe 1000)
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace KwlStandIn
{
    /// <summary>
    /// Ein Protokoll-Front-end; Controller.Start erzeugt und startet jede Klasse dieser Assembly, die es implementiert.
    /// </summary>
    public interface IFrontEnd
    {
        void Start(Controller c);
        void Stop();
    }

    /// <summary>
    /// Das Stand-in-Geraet: Parametertabelle, Betriebsart und Update-Verhalten.
    /// </summary>
    public class Controller
    {
        #region Konstanten
        const uint NEUSTART_SCHLUESSEL = 0x14124994;
        const byte FT_LAST_OK = 1;
        const byte FT_LAST_ERROR = 2;
        const byte FT_FILE_OPEN_WRITE = 4;
        const byte FT_FILE_WRITE = 6;
        const byte FT_FILE_CLOSE_WRITE = 9;
        const byte FT_FILE_FORMAT = 12;
        const byte FT_FILE_CRC = 14;
        const byte WERKSEINSTELLUNGEN_ANZAHL = 16;
        #endregion

        #region Einstellungen und Zustand
        public readonly ParameterTable Table = new ParameterTable();
        public int UsbPort;
        public string Serial;
        public int RebootMs;
        public uint ProductId = 350;
        public uint HardwareVersion = 2;
        /// <summary>
        /// Zaehlt die Neustarts; eine USB-Verbindung gilt nur fuer den Start, in dem sie geoeffnet wurde.
        /// </summary>
        public int Generation;
        /// <summary>
        /// Flash-Abbild: 512-Byte-Bloecke nach Adresse.
        /// </summary>
        public readonly SortedDictionary<uint, byte[]> Flash = new SortedDictionary<uint, byte[]>();
        /// <summary>
        /// Dateisystem hinter 1600-1605: Inhalt nach Dateiname.
        /// </summary>
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();

        List<IFrontEnd> frontEnds = new List<IFrontEnd>();
        object[] firmwareInfo;
        MemoryStream offeneDatei;
        string offenerDateiname;
        #endregion

        public Controller()
        {
            UsbPort = Einstellung("KWL_USB_PORT", 47211);
            RebootMs = Einstellung("KWL_REBOOT_MS", 1000);
            Serial = Environment.GetEnvironmentVariable("KWL_SERIAL");
            if (string.IsNullOrEmpty(Serial)) Serial = "S2301123450000011F64";
            Table.Bootloader = Environment.GetEnvironmentVariable("KWL_MODE") == "bootloader";
            // 39-44 der zuletzt festgeschriebenen Firmware: Name, Version, CRC, Groesse, Update-Zeit (2023-05-15 10:30)
            firmwareInfo = new object[] { "DRATELIO KWL 350 Firmware", 1u, 30u, 0x5A3C9E21u, 0x3E000u,
                (2023u << 20) | (5u << 16) | (15u << 11) | (10u << 6) | 30u };
            ParameterAnlegen();
        }

        /// <summary>
        /// Betriebsart: true = Bootloader. Vor Start() gesetzt: Betriebsart beim Einschalten.
        /// </summary>
        public bool Bootloader
        {
            get { return Table.Bootloader; }
            set { Table.Bootloader = value; }
        }

        public bool Online
        {
            get { return Table.Online; }
        }

        internal static int Einstellung(string name, int vorgabe)
        {
            string wert = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(wert) ? vorgabe : int.Parse(wert);
        }

        #region Start und Stop
        public Controller Start()
        {
            frontEnds.Add(new UsbFrontEnd());
            foreach (Type t in typeof(Controller).Assembly.GetTypes())
            {
                if (typeof(IFrontEnd).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface && t != typeof(UsbFrontEnd))
                    frontEnds.Add((IFrontEnd)Activator.CreateInstance(t));
            }
            foreach (IFrontEnd f in frontEnds)
                f.Start(this);
            Einschalten(Bootloader);
            return this;
        }

        public void Stop()
        {
            foreach (IFrontEnd f in frontEnds)
                f.Stop();
            frontEnds.Clear();
        }

        /// <summary>
        /// Neustart: das Geraet ist sofort nicht mehr erreichbar und meldet sich nach RebootMs in der Betriebsart wieder.
        /// </summary>
        public void Reboot(bool bootloader)
        {
            lock (Table.Sync)
            {
                Table.Online = false;
                Generation++;
            }
            Thread t = new Thread(() =>
            {
                Thread.Sleep(RebootMs);
                Einschalten(bootloader);
            });
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Startet die Firmware der Betriebsart: setzt die Werte, die sie selbst meldet, und geht online.
        /// </summary>
        void Einschalten(bool bootloader)
        {
            lock (Table.Sync)
            {
                Table.Bootloader = bootloader;
                Table.Setzen(1, bootloader ? "KWL Bootloader" : "DRATELIO KWL 350");
                Table.Setzen(2, bootloader ? 1u : firmwareInfo[1]);
                Table.Setzen(3, bootloader ? 0u : firmwareInfo[2]);
                for (ushort id = 39; id <= 44; id++)
                {
                    Table.Setzen(id, firmwareInfo[id - 39]);
                    Table.Parameter(id).Writable = bootloader;
                }
                Table.Setzen(4, 0);
                Table.Setzen(33, 0);
                Table.Setzen(35, ProductId);
                Table.Setzen(36, HardwareVersion);
                Table.Setzen(38, Serial);
                Table.Setzen(94, Serial);
                Table.Setzen(1601, FT_LAST_OK);
                offeneDatei = null;
                Table.ListenAktualisieren();
                Table.Online = true;
            }
        }
        #endregion

        #region Parameter
        void ParameterAnlegen()
        {
            ParameterTable t = Table;
            t.Gruppe(1, 0, "System");
            t.Gruppe(101, 1, "Hardware information");
            t.Gruppe(102, 1, "Firmware information");
            t.Gruppe(2, 0, "Lueftung");
            t.Gruppe(3, 0, "Dateisystem");
            t.Gruppe(4, 0, "Werkseinstellungen");
            t.Gruppe(5, 1, "Parameterliste");

            // System, beide Betriebsarten
            t.NurLesen(t.Neu(1, 11, 1, "Identification", 1, "{0}", true, true));
            t.NurLesen(t.Neu(2, 1, 1, "V0", 1, "{0}", true, true));
            t.NurLesen(t.Neu(3, 1, 1, "V1", 1, "{0}", true, true));
            t.Neu(4, 5, 1, "Command", 1, "{0}", true, false).OnWrite = Befehl;
            t.Neu(28, 5, 1, "RestartApplication", 1, "0x{0:X8}", true, false).OnWrite = Neustart;
            t.Neu(29, 5, 1, "StartBootloader", 1, "0x{0:X8}", true, false).OnWrite = Neustart;
            t.NurLesen(t.Neu(35, 5, 1, "ProductId", 101, "{0}", true, true));
            t.NurLesen(t.Neu(36, 5, 1, "HardwareId", 101, "{0}", true, true));
            t.Bereich(t.NurLesen(t.Neu(37, 5, 2, "DeviceGUID", 101, "0x{0:X8}", true, true)), 0, 16777216, 0, 0x4B574C00u, 1u);
            t.NurLesen(t.Neu(38, 11, 1, "DeviceSerial", 101, "{0}", true, true));
            t.NurLesen(t.Neu(39, 11, 1, "FirmwareIdentification", 102, "{0}", true, true));
            t.NurLesen(t.Neu(40, 5, 1, "FirmwareV0", 102, "{0}", true, true));
            t.NurLesen(t.Neu(41, 5, 1, "FirmwareV1", 102, "{0}", true, true));
            t.NurLesen(t.Neu(42, 5, 1, "FirmwareCRC", 102, "0x{0:X8}", true, true));
            t.NurLesen(t.Neu(43, 5, 1, "FirmwareSize", 102, "{0}", true, true));
            t.NurLesen(t.Neu(44, 5, 1, "FirmwareUpdateTime", 102, "0x{0:X8}", true, true));

            // Bootloader
            t.Neu(27, 5, 2, "DeviceCRC", 1, "{0}", false, true);
            t.Neu(30, 5, 2, "StartAdr", 1, "0x{0:X8}", false, true);
            t.Bereich(t.NurLesen(t.Neu(31, 1, 6, "MacAdr", 101, "{0:X2}", false, true)), 0, 255, 0, 0x02, 0x4B, 0x57, 0x4C, 0x00, 0x01);
            t.Bereich(t.NurLesen(t.Neu(32, 1, 4, "IpAdr", 101, "{0}", false, true)), 0, 255, 0, 127, 0, 0, 1);
            StandInParameter p = t.Neu(33, 5, 1, "FlashCmd", 1, "0x{0:X8}", false, true);
            p.Access = 8;
            p.OnWrite = FlashBefehl;
            t.Neu(34, 5, 128, "Mem", 1, "0x{0:X8}", false, true);
            t.Neu(45, 5, 1, "ProductIdBegin", 1, "{0}", false, true);
            t.Neu(46, 5, 1, "ProductIdEnd", 1, "{0}", false, true);
            t.Neu(47, 5, 1, "DeviceHardwareVersionBegin", 1, "{0}", false, true);
            t.Neu(48, 5, 1, "DeviceHardwareVersionEnd", 1, "{0}", false, true);
            t.Neu(49, 11, 1, "DeviceSerialNumbers", 1, "{0}", false, true);

            // Parameterliste (nur Applikation)
            t.ListenAnlegen(5);

            // Applikation
            t.Neu(94, 11, 1, "KWL Serial", 101, "{0}", true, false).OnWrite = (q, s) => { Serial = (string)q.Values[0]; t.Setzen(38, Serial); };
            t.Neu(96, 3, 1, "UploadActive", 1, "{0}", true, false);
            t.Bereich(t.Neu(100, 1, 1, "Luefterstufe", 2, "{0}", true, false), 0, 4, 2, 2);
            t.Bereich(t.Neu(101, 2, 1, "Temperaturkorrektur", 2, "{0} K", true, false), -10, 10, 0, -2);
            t.Bereich(t.NurLesen(t.Neu(102, 3, 1, "Nennvolumenstrom", 2, "{0} m3/h", true, false)), 50, 350, 150, 120);
            t.Bereich(t.Neu(103, 4, 1, "Frostschutzgrenze", 2, "{0}", true, false), -100, 100, -30, -35);
            t.Bereich(t.Neu(104, 5, 1, "Betriebsstunden", 2, "{0} h", true, false), 0, 1000000, 0, 12873);
            t.Bereich(t.Neu(105, 6, 1, "Filterrestlaufzeit", 2, "{0} h", true, false), -10000, 10000, 4000, -120);
            t.Bereich(t.Neu(106, 8, 1, "Feuchtesollwert", 2, "{0} %", true, false), 30, 70, 50, 45.5f);
            t.Bereich(t.Neu(107, 3, 7, "Wochenprogramm", 2, "0x{0:X4}", true, false), 0, 65535, 0x0622,
                0x0622, 0x0622, 0x0622, 0x0622, 0x0622, 0x0823, 0x0823);
            t.Bereich(t.Neu(108, 11, 1, "Anlagenname", 2, "{0}", true, false), 0, 0, 0, "Wohnung EG");
            t.Bereich(t.NurLesen(t.Neu(109, 1, 2, "Heizregister", 2, "{0}", true, false)), 0, 3, 0, 0, 0);

            // Dateisystem
            t.Neu(1600, 11, 1, "FT_FileName", 3, "{0}", true, false);
            t.Neu(1601, 1, 1, "FT_Cmd", 3, "{0}", true, false).OnWrite = DateiBefehl;
            t.Neu(1603, 1, 256, "FT_Data", 3, "{0:X2}", true, false);
            t.NurLesen(t.Neu(1604, 5, 1, "FT_Crc", 3, "0x{0:X8}", true, false));
            t.Neu(1605, 5, 1, "FT_Length", 3, "{0}", true, false);

            // Werkseinstellungen
            t.Neu(2000, 3, WERKSEINSTELLUNGEN_ANZAHL, "WE_ParaId", 4, "{0}", true, false);
            t.Neu(2001, 3, WERKSEINSTELLUNGEN_ANZAHL, "WE_SubId", 4, "{0}", true, false);
            t.Neu(2002, 5, WERKSEINSTELLUNGEN_ANZAHL, "WE_Wert", 4, "{0}", true, false);
            t.Neu(2003, 1, 1, "WE_Schreiben", 4, "{0}", true, false);
            t.Bereich(t.NurLesen(t.Neu(2004, 1, 1, "WE_Anzahl", 4, "{0}", true, false)), 0, 255, 0, WERKSEINSTELLUNGEN_ANZAHL);
        }

        #endregion

        #region Befehle
        /// <summary>
        /// 4: 12345 wendet die Werkseinstellungstabelle 2000-2002 an; alle Befehle lesen danach 0.
        /// </summary>
        void Befehl(StandInParameter p, ushort subId)
        {
            if ((uint)p.Values[0] == 12345)
            {
                for (int i = 0; i < WERKSEINSTELLUNGEN_ANZAHL; i++)
                {
                    ushort id = (ushort)Table.Read(2000, (ushort)i);
                    ushort sub = (ushort)Table.Read(2001, (ushort)i);
                    StandInParameter ziel = Table.Find(id);
                    if (id == 0 || ziel == null || ziel.Type == 11 || sub >= ziel.Count) continue;
                    ziel.Values[sub] = ParameterTable.Convert(ziel.Type, Table.Read(2002, (ushort)i));
                }
            }
            p.Values[0] = 0u;
        }

        /// <summary>
        /// 28 / 29 = 0x14124994: Neustart in die Applikation / in den Bootloader.
        /// </summary>
        void Neustart(StandInParameter p, ushort subId)
        {
            if ((uint)p.Values[0] == NEUSTART_SCHLUESSEL) Reboot(p.Id == 29);
            p.Values[0] = 0u;
        }

        /// <summary>
        /// 33 im Bootloader: Kompatibilitaetspruefung, Loeschen, Block schreiben, Firmware-Info festschreiben, Firmware starten.
        /// </summary>
        void FlashBefehl(StandInParameter p, ushort subId)
        {
            uint adresse = (uint)Table.Read(30, 0);
            switch ((uint)p.Values[0])
            {
                case 0x7753:
                    uint wert = 0;
                    string serien = (string)Table.Read(49, 0);
                    if (ProductId < (uint)Table.Read(45, 0) || ProductId > (uint)Table.Read(46, 0) ||
                        HardwareVersion < (uint)Table.Read(47, 0) || HardwareVersion > (uint)Table.Read(48, 0))
                        wert = 1;
                    else if (serien != "" && !serien.Contains(Serial))
                        wert = 2;
                    p.Values[0] = wert;
                    break;
                case 0x55aa:
                    uint ende = (uint)Table.Read(30, 1);
                    foreach (uint a in new List<uint>(Flash.Keys))
                        if (a >= adresse && a < ende) Flash.Remove(a);
                    // die Einstellungen (Gruppe Lueftung) liegen im Flash der Applikation: danach gelten die Vorgaben
                    foreach (StandInParameter q in Table.All())
                        for (int i = 0; q.Group == 2 && i < q.Count; i++)
                            q.Values[i] = ParameterTable.Convert(q.Type, q.Type == 11 ? (object)"" : q.Default);
                    p.Values[0] = 0u;
                    break;
                case 0xaffe:
                    byte[] block = new byte[512];
                    for (int i = 0; i < 128; i++)
                        BitConverter.GetBytes((uint)Table.Read(34, (ushort)i)).CopyTo(block, i * 4);
                    Flash[adresse] = block;
                    p.Values[0] = 0u;
                    break;
                case 0x2912:
                    for (ushort id = 39; id <= 44; id++)
                        firmwareInfo[id - 39] = Table.Read(id, 0);
                    p.Values[0] = 0u;
                    break;
                case 0x1911:
                    p.Values[0] = 0u;
                    Reboot(false);
                    break;
            }
        }

        /// <summary>
        /// 1601: Dateibefehl mit Name 1600, Daten 1603 und Laenge 1605; danach 1 (ok) oder 2 (Fehler).
        /// </summary>
        void DateiBefehl(StandInParameter p, ushort subId)
        {
            byte befehl = (byte)p.Values[0];
            string name = (string)Table.Read(1600, 0);
            bool ok = true;
            switch (befehl)
            {
                case FT_LAST_OK:
                case FT_LAST_ERROR:
                    return;
                case FT_FILE_OPEN_WRITE:
                    ok = name != "";
                    offeneDatei = ok ? new MemoryStream() : null;
                    offenerDateiname = name;
                    break;
                case FT_FILE_WRITE:
                    uint laenge = (uint)Table.Read(1605, 0);
                    ok = offeneDatei != null && laenge <= 256;
                    for (int i = 0; ok && i < laenge; i++)
                        offeneDatei.WriteByte((byte)Table.Read(1603, (ushort)i));
                    break;
                case FT_FILE_CLOSE_WRITE:
                    ok = offeneDatei != null;
                    if (ok) Files[offenerDateiname] = offeneDatei.ToArray();
                    offeneDatei = null;
                    break;
                case FT_FILE_FORMAT:
                    Files.Clear();
                    offeneDatei = null;
                    break;
                case FT_FILE_CRC:
                    byte[] inhalt;
                    ok = Files.TryGetValue(name, out inhalt);
                    if (ok) Table.Parameter(1604).Values[0] = Crc32(inhalt);
                    break;
                default:
                    ok = false;
                    break;
            }
            p.Values[0] = ok ? FT_LAST_OK : FT_LAST_ERROR;
        }

        /// <summary>
        /// CRC wie Form1.CRC32AddInt: Start 0xFFFFFFFF, jedes Byte als 32-Bit-Wort (LSB zuerst), Polynom 0xEDB88320.
        /// </summary>
        static uint Crc32(byte[] daten)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in daten)
            {
                uint d = b;
                for (int j = 0; j < 32; j++)
                {
                    if ((crc & 1) != (d & 1))
                        crc = (crc >> 1) ^ 0xEDB88320;
                    else
                        crc >>= 1;
                    d >>= 1;
                }
            }
            return crc;
        }
        #endregion
    }
}
