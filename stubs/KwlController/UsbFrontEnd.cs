// Stand-in fuer die USB-HID-Schnittstelle eines KWL-Steuergeraets (DRATELIO KWL), das es hier nicht gibt.
// Gegenstueck des USB_hid-Stand-ins (stubs/Hardware/USB_hid.cs), verbunden ueber TCP 127.0.0.1:KWL_USB_PORT:
//   'Q'             -> 1 Byte: 0 nicht erreichbar (Neustart), 1 Applikation (vid_1252), 2 Bootloader (vid_24a8); Ende.
//   'O', Modus      -> 1 Byte: 1 = geoeffnet (Geraet erreichbar und in diesem Modus), sonst 0 und Ende.
//   danach je Report 65 Bytes hin, 65 Bytes zurueck; die Verbindung endet, sobald das Geraet neu startet.
// Report: [0] 0, [1] runID, [2] 0x06 lesen / 0x07 schreiben, [3-4] ParaID, [5-6] SubID, [7-8] Count, [9-64] Daten.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace KwlStandIn
{
    /// <summary>
    /// USB-Front-end des Stand-in-Geraets.
    /// </summary>
    public class UsbFrontEnd : TcpFrontEnd
    {
        const int REPORT_GROESSE = 65;
        const int DATEN_GROESSE = 56;
        const byte READ_PARAMETER_DATA = 0x06;
        const byte WRITE_PARAMETER_DATA = 0x07;
        const ushort UNBEKANNT = 0xFFFF;
        /// <summary>
        /// Schalter fuer Tests: so viele der naechsten Reports bekommen vor ihrer Antwort zehn fremde Antworten
        /// (andere runID, ohne Daten), wie sie ein Geraet mit liegengebliebenen Reports liefert.
        /// </summary>
        public static int FremdeAntworten;

        public override void Start(Controller c)
        {
            Horchen(c, c.UsbPort);
        }

        byte Modus(out int generation)
        {
            lock (controller.Table.Sync)
            {
                generation = controller.Generation;
                if (!controller.Online) return 0;
                return controller.Bootloader ? (byte)2 : (byte)1;
            }
        }

        protected override void Bedienen(NetworkStream stream)
        {
            int generation;
            byte modus = Modus(out generation);
            int op = stream.ReadByte();
            if (op == 'Q')
            {
                stream.WriteByte(modus);
            }
            else if (op == 'O')
            {
                bool offen = stream.ReadByte() == modus && modus != 0;
                stream.WriteByte(offen ? (byte)1 : (byte)0);
                byte[] report = new byte[REPORT_GROESSE];
                while (offen && Lesen(stream, report, REPORT_GROESSE))
                {
                    int jetzt;
                    if (Modus(out jetzt) != modus || jetzt != generation) break;
                    byte[] antwort = Beantworten(report);
                    if (FremdeAntworten > 0)
                    {
                        FremdeAntworten--;
                        byte[] fremd = new byte[REPORT_GROESSE];
                        fremd[1] = (byte)(report[1] + 128);
                        for (int i = 0; i < 10; i++)
                            stream.Write(fremd, 0, REPORT_GROESSE);
                    }
                    stream.Write(antwort, 0, antwort.Length);
                }
            }
        }

        /// <summary>
        /// Fuehrt einen Report aus und baut die Antwort (runID, Befehl, ParaID, SubID gespiegelt).
        /// </summary>
        byte[] Beantworten(byte[] report)
        {
            byte befehl = report[2];
            ushort paraId = BitConverter.ToUInt16(report, 3);
            ushort subId = BitConverter.ToUInt16(report, 5);
            ushort count = BitConverter.ToUInt16(report, 7);
            byte[] daten = new byte[DATEN_GROESSE];
            ushort antwortCount = UNBEKANNT;
            ParameterTable table = controller.Table;
            lock (table.Sync)
            {
                StandInParameter p = table.Find(paraId);
                if (p != null && p.Type == 11)
                {
                    ushort index = (ushort)(subId / 256);
                    int offset = subId % 256;
                    if (index < p.Count)
                    {
                        if (befehl == READ_PARAMETER_DATA)
                        {
                            string s = (string)p.Values[index];
                            if (s.Length > 255) s = s.Substring(0, 255);
                            byte[] roh = new byte[s.Length + 1];
                            roh[0] = (byte)s.Length;
                            for (int i = 0; i < s.Length; i++)
                                roh[i + 1] = (byte)s[i];
                            int n = Math.Max(0, Math.Min(DATEN_GROESSE, roh.Length - offset));
                            Array.Copy(roh, Math.Min(offset, roh.Length), daten, 0, n);
                            antwortCount = (ushort)n;
                        }
                        else if (befehl == WRITE_PARAMETER_DATA)
                        {
                            int laenge = Math.Min((int)report[9], DATEN_GROESSE - 1);
                            StringBuilder s = new StringBuilder();
                            for (int i = 0; i < laenge; i++)
                                s.Append((char)report[10 + i]);
                            antwortCount = table.Write(paraId, index, s.ToString()) ? (ushort)1 : UNBEKANNT;
                        }
                    }
                }
                else if (p != null)
                {
                    using (MemoryStream m = new MemoryStream(befehl == READ_PARAMETER_DATA ? daten : report, befehl == READ_PARAMETER_DATA ? 0 : 9, DATEN_GROESSE))
                        antwortCount = table.ReadWrite(p, subId, count, befehl == READ_PARAMETER_DATA, befehl == WRITE_PARAMETER_DATA, m);
                }
            }
            byte[] antwort = new byte[REPORT_GROESSE];
            Array.Copy(report, 0, antwort, 0, 7);
            BitConverter.GetBytes(antwortCount).CopyTo(antwort, 7);
            daten.CopyTo(antwort, 9);
            return antwort;
        }
    }
}
