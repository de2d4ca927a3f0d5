// Stand-in fuer die USB-HID-Schnittstelle eines KWL-Steuergeraets (DRATELIO KWL), das es hier nicht gibt.
// Gegenstueck des USB_hid-Stand-ins (stubs/Hardware/USB_hid.cs), verbunden ueber TCP 127.0.0.1:KWL_USB_PORT:
//   'Q'             -> 1 Byte: 0 nicht erreichbar (Neustart), 1 Applikation (vid_1252), 2 Bootloader (vid_24a8); Ende.
//   'O', Modus      -> 1 Byte: 1 = geoeffnet (Geraet erreichbar und in diesem Modus), sonst 0 und Ende.
//   danach je Report 65 Bytes hin, 65 Bytes zurueck; die Verbindung endet, sobald das Geraet neu startet.
// Report: [0] 0, [1] runID, [2] 0x06 lesen / 0x07 schreiben, [3-4] ParaID, [5-6] SubID, [7-8] Count, [9-64] Daten.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace KwlStandIn
{
    /// <summary>
    /// USB-Front-end des Stand-in-Geraets.
    /// </summary>
    public class UsbFrontEnd : IFrontEnd
    {
        const int REPORT_GROESSE = 65;
        const int DATEN_GROESSE = 56;
        const byte READ_PARAMETER_DATA = 0x06;
        const byte WRITE_PARAMETER_DATA = 0x07;
        const ushort UNBEKANNT = 0xFFFF;

        Controller controller;
        TcpListener listener;
        List<TcpClient> clients = new List<TcpClient>();

        public void Start(Controller c)
        {
            controller = c;
            listener = new TcpListener(IPAddress.Loopback, c.UsbPort);
            listener.Start();
            Thread t = new Thread(Annehmen);
            t.IsBackground = true;
            t.Start();
        }

        public void Stop()
        {
            listener.Stop();
            lock (clients)
            {
                foreach (TcpClient c in clients)
                    c.Close();
                clients.Clear();
            }
        }

        void Annehmen()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    lock (clients) clients.Add(client);
                    Thread t = new Thread(() => Bedienen(client));
                    t.IsBackground = true;
                    t.Start();
                }
            }
            catch (Exception)
            {
            }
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

        void Bedienen(TcpClient client)
        {
            try
            {
                client.NoDelay = true;
                NetworkStream stream = client.GetStream();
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
                    while (offen && Lesen(stream, report))
                    {
                        int jetzt;
                        if (Modus(out jetzt) != modus || jetzt != generation) break;
                        byte[] antwort = Beantworten(report);
                        stream.Write(antwort, 0, antwort.Length);
                    }
                }
            }
            catch (Exception)
            {
            }
            client.Close();
            lock (clients) clients.Remove(client);
        }

        static bool Lesen(NetworkStream stream, byte[] puffer)
        {
            int gelesen = 0;
            while (gelesen < puffer.Length)
            {
                int n = stream.Read(puffer, gelesen, puffer.Length - gelesen);
                if (n <= 0) return false;
                gelesen += n;
            }
            return true;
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
                    int groesse = StandInParameter.TypeSize(p.Type);
                    int n = Math.Min(DATEN_GROESSE / groesse, p.Count - subId);
                    if (count > 0) n = Math.Min(n, count);
                    if (n < 0) n = 0;
                    using (MemoryStream m = new MemoryStream(befehl == READ_PARAMETER_DATA ? daten : report, befehl == READ_PARAMETER_DATA ? 0 : 9, DATEN_GROESSE))
                    {
                        BinaryWriter writer = new BinaryWriter(m);
                        BinaryReader reader = new BinaryReader(m);
                        for (int i = 0; i < n; i++)
                        {
                            if (befehl == READ_PARAMETER_DATA)
                                Schreiben(writer, p.Values[subId + i]);
                            else if (befehl == WRITE_PARAMETER_DATA)
                                table.Write(paraId, (ushort)(subId + i), Lesen(reader, p.Type));
                        }
                    }
                    antwortCount = (ushort)n;
                }
            }
            byte[] antwort = new byte[REPORT_GROESSE];
            Array.Copy(report, 0, antwort, 0, 7);
            BitConverter.GetBytes(antwortCount).CopyTo(antwort, 7);
            daten.CopyTo(antwort, 9);
            return antwort;
        }

        static void Schreiben(BinaryWriter writer, object wert)
        {
            if (wert is byte) writer.Write((byte)wert);
            else if (wert is sbyte) writer.Write((sbyte)wert);
            else if (wert is ushort) writer.Write((ushort)wert);
            else if (wert is short) writer.Write((short)wert);
            else if (wert is uint) writer.Write((uint)wert);
            else if (wert is int) writer.Write((int)wert);
            else if (wert is bool) writer.Write((bool)wert);
            else if (wert is float) writer.Write((float)wert);
        }

        static object Lesen(BinaryReader reader, byte typ)
        {
            switch (typ)
            {
                case 1: return reader.ReadByte();
                case 2: return reader.ReadSByte();
                case 3: return reader.ReadUInt16();
                case 4: return reader.ReadInt16();
                case 5: return reader.ReadUInt32();
                case 6: return reader.ReadInt32();
                case 7: return reader.ReadBoolean();
                default: return reader.ReadSingle();
            }
        }
    }
}
