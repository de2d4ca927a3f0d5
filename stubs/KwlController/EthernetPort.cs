// Stand-in fuer die Ethernet-Schnittstelle eines KWL-Steuergeraets (DRATELIO KWL), das es hier nicht gibt.
// Gegenstueck von EthernetParaInterface und EthernetDeviceFinder (002_DratelioProjekt/src/Dratelio.Interface/Ethernet.cs):
//   TCP 127.0.0.1:2905, Parameterprotokoll, little-endian. Anfrage: i32 Magic 0x55AAAFFE, i32 Befehl (6 lesen,
//     7 schreiben), i32 Folgenummer, u16 ParaID, u16 SubID, u16 Count, dann 248 Datenbytes nur beim Schreiben.
//     Antwort: derselbe 18-Byte-Kopf (Count = Anzahl Werte bzw. Bytes, 0xFFFF = unbekannt) + 248 Datenbytes;
//     mit GeteiltSenden in zwei TCP-Segmenten (erst der Kopf, kurz danach die Daten).
//     Strings: SubID = String-Index * 256 + Byte-Offset in der BinaryWriter-Form (7-Bit-Laenge + Bytes), ein Byte je
//     Zeichen (ISO-8859-1) wie ueber USB, HESP und CAN.
//   UDP 127.0.0.1:2904, Suche: auf 53 68 88 22 antwortet das Geraet dem Absender mit 72 Bytes: u32 Segment,
//     u32 Produkt-ID (35), u32 Firmware-Version hoch (40) und niedrig (41), u32 Firmware-CRC (42),
//     32 Bytes Identifikation (1, mit 0 abgeschlossen), 20 Bytes Seriennummer (38).
// Waehrend eines Neustarts antwortet das Geraet nicht, auf Verbindungen aus der Zeit vor dem Neustart auch danach nicht.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace KwlStandIn
{
    /// <summary>
    /// Ethernet-Front-end des Stand-in-Geraets: Parameterprotokoll (TCP 2905) und Geraetesuche (UDP 2904).
    /// </summary>
    public class EthernetPort : TcpFrontEnd
    {
        #region Konstanten
        public const int ParameterPort = 2905;
        public const int SuchPort = 2904;
        const int KOPF_GROESSE = 18;
        const int DATEN_GROESSE = 248;
        const int MAGIC = 0x55AAAFFE;
        const int READ_PARAMETER_DATA = 6;
        const int WRITE_PARAMETER_DATA = 7;
        const ushort UNBEKANNT = 0xFFFF;
        const uint SUCHTELEGRAMM = 0x22886853;
        #endregion

        /// <summary>
        /// true: jede Antwort geht in zwei TCP-Segmenten, erst der Kopf, 50 ms spaeter die Daten.
        /// </summary>
        public static bool GeteiltSenden;
        static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        UdpClient suche;

        #region Start und Stop

        public override void Start(Controller c)
        {
            Horchen(c, ParameterPort);
            suche = new UdpClient(new IPEndPoint(IPAddress.Loopback, SuchPort));
            Thread u = new Thread(Suchen);
            u.IsBackground = true;
            u.Start();
        }

        public override void Stop()
        {
            base.Stop();
            suche.Close();
        }

        #endregion

        #region Parameterprotokoll (TCP)

        protected override void Bedienen(NetworkStream stream)
        {
            int generation = controller.Generation;
            byte[] kopf = new byte[KOPF_GROESSE];
            byte[] daten = new byte[DATEN_GROESSE];
            while (Lesen(stream, kopf, KOPF_GROESSE))
            {
                int befehl = BitConverter.ToInt32(kopf, 4);
                if (BitConverter.ToInt32(kopf, 0) != MAGIC)
                    break;
                if (befehl == WRITE_PARAMETER_DATA && !Lesen(stream, daten, DATEN_GROESSE))
                    break;
                lock (controller.Table.Sync)
                {
                    if (!controller.Online || controller.Generation != generation)
                        continue;
                }
                byte[] antwort = Beantworten(kopf, befehl, daten);
                int teil = GeteiltSenden ? KOPF_GROESSE : 0;
                if (teil > 0)
                {
                    stream.Write(antwort, 0, teil);
                    Thread.Sleep(50);
                }
                stream.Write(antwort, teil, antwort.Length - teil);
            }
        }

        /// <summary>
        /// Fuehrt eine Anfrage aus und baut die Antwort (Kopf gespiegelt, Count = gelesene / geschriebene Werte).
        /// </summary>
        byte[] Beantworten(byte[] kopf, int befehl, byte[] daten)
        {
            ushort paraId = BitConverter.ToUInt16(kopf, 12);
            ushort subId = BitConverter.ToUInt16(kopf, 14);
            ushort count = BitConverter.ToUInt16(kopf, 16);
            byte[] antwortDaten = new byte[DATEN_GROESSE];
            ushort antwortCount = UNBEKANNT;
            ParameterTable table = controller.Table;
            lock (table.Sync)
            {
                StandInParameter p = table.Find(paraId);
                if (p != null && p.Type == 11)
                {
                    ushort index = (ushort)(subId / 256);
                    int offset = subId % 256;
                    if (index < p.Count && befehl == READ_PARAMETER_DATA)
                    {
                        MemoryStream m = new MemoryStream();
                        new BinaryWriter(m, Latin1).Write((string)p.Values[index]);
                        byte[] roh = m.ToArray();
                        int n = Math.Max(0, Math.Min(DATEN_GROESSE, roh.Length - offset));
                        Array.Copy(roh, Math.Min(offset, roh.Length), antwortDaten, 0, n);
                        antwortCount = (ushort)n;
                    }
                    else if (index < p.Count && befehl == WRITE_PARAMETER_DATA)
                    {
                        try
                        {
                            string s = new BinaryReader(new MemoryStream(daten), Latin1).ReadString();
                            antwortCount = table.Write(paraId, index, s) ? (ushort)1 : UNBEKANNT;
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                else if (p != null)
                {
                    MemoryStream m = new MemoryStream(befehl == READ_PARAMETER_DATA ? antwortDaten : daten);
                    antwortCount = table.ReadWrite(p, subId, count, befehl == READ_PARAMETER_DATA, befehl == WRITE_PARAMETER_DATA, m);
                }
            }
            byte[] antwort = new byte[KOPF_GROESSE + DATEN_GROESSE];
            Array.Copy(kopf, 0, antwort, 0, 16);
            BitConverter.GetBytes(antwortCount).CopyTo(antwort, 16);
            antwortDaten.CopyTo(antwort, KOPF_GROESSE);
            return antwort;
        }

        #endregion

        #region Geraetesuche (UDP)

        void Suchen()
        {
            try
            {
                while (true)
                {
                    IPEndPoint absender = new IPEndPoint(IPAddress.Any, 0);
                    byte[] telegramm = suche.Receive(ref absender);
                    if (telegramm.Length != 4 || BitConverter.ToUInt32(telegramm, 0) != SUCHTELEGRAMM)
                        continue;
                    byte[] antwort = Suchantwort();
                    if (antwort != null)
                        suche.Send(antwort, antwort.Length, absender);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Die 72-Byte-Antwort auf die Suche; null waehrend eines Neustarts.
        /// </summary>
        byte[] Suchantwort()
        {
            ParameterTable table = controller.Table;
            lock (table.Sync)
            {
                if (!controller.Online)
                    return null;
                byte[] antwort = new byte[72];
                BinaryWriter writer = new BinaryWriter(new MemoryStream(antwort));
                writer.Write(0u);
                writer.Write((uint)table.Read(35, 0));
                writer.Write((uint)table.Read(40, 0));
                writer.Write((uint)table.Read(41, 0));
                writer.Write((uint)table.Read(42, 0));
                writer.Write(Feld((string)table.Read(1, 0), 32));
                writer.Write(Feld((string)table.Read(38, 0), 20));
                return antwort;
            }
        }

        /// <summary>
        /// Text als Feld fester Laenge, mit 0 aufgefuellt.
        /// </summary>
        static byte[] Feld(string text, int laenge)
        {
            byte[] feld = new byte[laenge];
            byte[] roh = Encoding.ASCII.GetBytes(text);
            Array.Copy(roh, feld, Math.Min(roh.Length, laenge));
            return feld;
        }

        #endregion
    }
}
