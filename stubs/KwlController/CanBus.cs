// Stand-in fuer die CAN-Schnittstelle eines KWL-Steuergeraets (DRATELIO KWL), das es hier nicht gibt:
// das Geraet als Knoten am CAN-Bus des PCAN-Stand-ins (stubs/Hardware/PCANBasic.cs) und als CAN-Tunnel.
//
// Beide Wege tragen dieselben 16-Byte-Frames (u32 ID, 8 Datenbytes, u8 LEN, 3 Bytes ohne Bedeutung):
//   - Bus des PCAN-Stand-ins: TCP 127.0.0.1:PCAN_STANDIN_PORT (Vorgabe 7356); jede Verbindung ist ein Bus.
//   - CAN-Tunnel: TCP 127.0.0.1:7355 (CanTunnelPort), jede Verbindung ein Bus.
// ID: Bits 10+ Art, Bits 5-9 Absender, Bits 0-4 Empfaenger. Das Geraet beantwortet Parameterzugriffe an
// seine Adresse (lesen, schreiben mit ACK/NAK, Strings Byte fuer Byte) auf der einen Parametertabelle.
// Einstellungen (Umgebungsvariablen, gelesen beim Verbindungsaufbau eines Busses):
//   KWL_STANDIN_CAN_UNMANAGED  "1": unverwalteter Bus (Bus-Reset -> ID 0x04 mit GUID, Adresse aus
//                              SET_NODE_ADDR, Heartbeats); sonst verwalteter Bus (Bus-Reset -> 0x100 + Adresse)
//   KWL_STANDIN_CAN_ADDRESS    Knotenadresse am verwalteten Bus (Vorgabe 1)
//   KWL_STANDIN_CAN_SECOND_ADDRESS  Adresse eines zweiten Geraets am verwalteten Bus, das sich beim Bus-Reset
//                              gleich nach dem ersten meldet (Vorgabe: keins)
// GUID des Geraets: Parameter 37 ([0] oberes, [1] unteres Wort), sonst 0x4B574C0000000001.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace KwlStandIn
{
    /// <summary>
    /// CAN-Front-end des Stand-in-Geraets: PCAN-Bus und CAN-Tunnel.
    /// </summary>
    public class CanBus : IFrontEnd
    {
        #region Konstanten

        const uint BUS_RESET = 0x03;
        const uint NETWORK_DISCOVER = 0x04;
        const uint HEARTBEAT = 0x13;
        const uint SET_NODE_ADDR = 0x100;

        const uint PARA_WRITE_U8 = 0x1000;
        const uint PARA_WRITE_FLOAT32 = 0x2C00;
        const uint PARA_READ = 0x3000;
        const uint PARA_WRITE_ACK = 0x3400;
        const uint PARA_WRITE_NAK = 0x3800;
        const uint PARA_READ_NAK = 0x3C00;

        /// <summary>Adresse eines Knotens, dem (noch) keine zugewiesen ist</summary>
        const uint KEINE_ADRESSE = 0xFF;

        const int TunnelPort = 7355;

        #endregion

        Controller controller;
        List<TcpListener> listeners = new List<TcpListener>();
        List<TcpClient> clients = new List<TcpClient>();

        static int BusPort
        {
            get { return Controller.Einstellung("PCAN_STANDIN_PORT", 7356); }
        }

        #region Start und Stop

        public void Start(Controller c)
        {
            controller = c;
            Listen(BusPort);
            Listen(TunnelPort);
        }

        public void Stop()
        {
            lock (listeners)
            {
                foreach (TcpListener l in listeners)
                    l.Stop();
                foreach (TcpClient c in clients)
                    c.Close();
                listeners.Clear();
                clients.Clear();
            }
        }

        void Listen(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            lock (listeners)
                listeners.Add(listener);
            Thread t = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        client.NoDelay = true;
                        lock (listeners)
                            clients.Add(client);
                        Thread b = new Thread(() => new Bus(this, client).Run());
                        b.IsBackground = true;
                        b.Start();
                    }
                }
                catch (SocketException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        #endregion

        #region Ein Bus (eine Verbindung)

        /// <summary>
        /// Das Geraet als Knoten an einem Bus: Netzwerkverwaltung und Parameterzugriffe.
        /// </summary>
        class Bus
        {
            CanBus owner;
            TcpClient client;
            NetworkStream stream;
            bool unmanaged;
            uint adresse;
            uint zweiteAdresse;
            /// <summary>Strings im Aufbau: (ParaId, String-Index) -> Zeichen</summary>
            Dictionary<uint, byte[]> strings = new Dictionary<uint, byte[]>();

            public Bus(CanBus owner, TcpClient client)
            {
                this.owner = owner;
                this.client = client;
                stream = client.GetStream();
                unmanaged = Environment.GetEnvironmentVariable("KWL_STANDIN_CAN_UNMANAGED") == "1";
                string a = Environment.GetEnvironmentVariable("KWL_STANDIN_CAN_ADDRESS");
                adresse = unmanaged ? KEINE_ADRESSE : (string.IsNullOrEmpty(a) ? 1u : uint.Parse(a) & 0x1F);
                string z = Environment.GetEnvironmentVariable("KWL_STANDIN_CAN_SECOND_ADDRESS");
                zweiteAdresse = unmanaged || string.IsNullOrEmpty(z) ? KEINE_ADRESSE : uint.Parse(z) & 0x1F;
            }

            ParameterTable Table
            {
                get { return owner.controller.Table; }
            }

            #region Empfang und Netzwerkverwaltung

            public void Run()
            {
                byte[] frame = new byte[16];
                try
                {
                    while (true)
                    {
                        int n = 0;
                        while (n < 16)
                        {
                            int r = stream.Read(frame, n, 16 - n);
                            if (r <= 0)
                                return;
                            n += r;
                        }
                        uint id = BitConverter.ToUInt32(frame, 0);
                        byte[] data = new byte[8];
                        Array.Copy(frame, 4, data, 0, 8);
                        if (Table.Online)
                            Empfangen(id, data);
                    }
                }
                catch (IOException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
                finally
                {
                    client.Close();
                }
            }

            void Senden(uint id, byte[] data)
            {
                byte[] frame = new byte[16];
                BitConverter.GetBytes(id).CopyTo(frame, 0);
                data.CopyTo(frame, 4);
                frame[12] = 8;
                stream.Write(frame, 0, 16);
            }

            ulong Guid()
            {
                object hi = Table.Read(37, 0);
                object lo = Table.Read(37, 1);
                if (hi == null || lo == null)
                    return 0x4B574C0000000001UL;
                return ((ulong)Convert.ToUInt32(hi) << 32) | Convert.ToUInt32(lo);
            }

            void Empfangen(uint id, byte[] data)
            {
                if (id == BUS_RESET)
                {
                    if (unmanaged)
                    {
                        adresse = KEINE_ADRESSE;
                        Senden(NETWORK_DISCOVER, BitConverter.GetBytes(Guid()));
                    }
                    else
                    {
                        Senden(SET_NODE_ADDR + adresse, BitConverter.GetBytes(Guid()));
                        if (zweiteAdresse != KEINE_ADRESSE)
                            Senden(SET_NODE_ADDR + zweiteAdresse, BitConverter.GetBytes(Guid() + 1));
                    }
                }
                else if ((id & 0xFFFFFFE0) == SET_NODE_ADDR)
                {
                    if (BitConverter.ToUInt64(data, 0) == Guid())
                        adresse = id & 0x1F;
                }
                else if (id == HEARTBEAT)
                {
                    // Lebenszeichen des verwaltenden Knotens: angenommen, keine Antwort
                }
                else if (id >= PARA_WRITE_U8 && id < PARA_WRITE_ACK && (id & 0x1F) == adresse)
                {
                    uint art = id & 0xFFFFFC00;
                    uint antwort = (adresse << 5) | ((id >> 5) & 0x1F);
                    ushort subId = BitConverter.ToUInt16(data, 4);
                    ushort paraId = BitConverter.ToUInt16(data, 6);
                    byte[] reply = new byte[8];
                    Array.Copy(data, 4, reply, 4, 4);

                    if (art == PARA_READ)
                        antwort |= Lesen(paraId, subId, reply);
                    else
                        antwort |= Schreiben(art, paraId, subId, data) ? PARA_WRITE_ACK : PARA_WRITE_NAK;
                    Senden(antwort, reply);
                }
            }

            #endregion

            #region Parameterzugriffe

            /// <summary>
            /// Liest einen Wert (bei Strings: Laenge oder ein Zeichen) nach reply[0..3]; gibt die Antwortart zurueck
            /// </summary>
            uint Lesen(ushort paraId, ushort subId, byte[] reply)
            {
                lock (Table.Sync)
                {
                    StandInParameter p = Table.Find(paraId);
                    if (p == null)
                        return PARA_READ_NAK;

                    if (p.Type == 11)
                    {
                        string s = (string)Table.Read(paraId, (ushort)(subId >> 8));
                        int index = subId & 0xFF;
                        if (s == null || index > s.Length)
                            return PARA_READ_NAK;
                        reply[0] = index == 0 ? (byte)s.Length : (byte)s[index - 1];
                        return PARA_READ_NAK + 0x400;
                    }
                    if (p.Type < 1 || p.Type > 8)
                        return PARA_READ_NAK;

                    object v = Table.Read(paraId, subId);
                    if (v == null)
                        return PARA_READ_NAK;
                    using (BinaryWriter w = new BinaryWriter(new MemoryStream(reply)))
                        StandInParameter.WriteValue(w, v);
                    return PARA_READ_NAK + p.Type * 0x400u;
                }
            }

            /// <summary>
            /// Schreibt einen Wert (Art = Datentyp der Schreibnachricht) oder ein Byte eines Strings
            /// </summary>
            bool Schreiben(uint art, ushort paraId, ushort subId, byte[] data)
            {
                if (art > PARA_WRITE_FLOAT32)
                    return false;
                StandInParameter p = Table.Find(paraId);
                if (p == null)
                    return false;

                if (p.Type == 11)
                {
                    // Index 0 = Laenge, 1..Laenge = Zeichen, Laenge + 1 = Abschluss (0): dann speichern
                    uint key = ((uint)paraId << 8) | (uint)(subId >> 8);
                    int index = subId & 0xFF;
                    byte[] s;
                    if (index == 0)
                    {
                        if ((subId >> 8) >= p.Count)
                            return false;
                        strings[key] = new byte[data[0]];
                        return true;
                    }
                    if (!strings.TryGetValue(key, out s) || index > s.Length + 1)
                        return false;
                    if (index <= s.Length)
                    {
                        s[index - 1] = data[0];
                        return true;
                    }
                    strings.Remove(key);
                    char[] zeichen = new char[s.Length];
                    for (int i = 0; i < s.Length; i++)
                        zeichen[i] = (char)s[i];
                    return Table.Write(paraId, (ushort)(subId >> 8), new string(zeichen));
                }

                byte typ = (byte)((art - PARA_WRITE_U8) / 0x400 + 1);
                return Table.Write(paraId, subId, StandInParameter.ReadValue(new BinaryReader(new MemoryStream(data)), typ));
            }

            #endregion
        }

        #endregion
    }
}
