// Stand-in fuer Peak.Can.Basic: den PCAN-Basic-Wrapper von PEAK mit einem PCAN-USB-Adapter.
// Beides gibt es hier nicht (keine Registry, keine Hardware). Enthalten sind nur die Member, die
// CanNetworkPort, CanTunnelPort, TunnelToCanParaInterface und CANParaInterface aufrufen; aus
// diesen Aufrufern geschrieben (Zahlenwerte der Enums sind frei gewaehlt).
//
// Ein virtueller Adapter. Einstellungen (Umgebungsvariablen, gelesen bei Initialize):
//   PCAN_STANDIN_CHANNELS  vorhandene Kanaele PCAN_USBBUSn mit Geraetenummer, "n=Nummer,..."
//                          (Vorgabe "1=1": nur PCAN_USBBUS1 mit Geraetenummer 1)
//   PCAN_STANDIN_PORT      TCP-Port des Stand-in-Controllers auf 127.0.0.1 (Vorgabe 7356)
//   PCAN_STANDIN_NODRIVER  "1": kein PCAN-Treiber installiert; Initialize wirft DllNotFoundException
// Bricht die Busverbindung ab (Stand-in-Controller beendet), meldet Read wie bei abgezogenem Adapter
// PCAN_ERROR_NOCHANNEL, sobald die Warteschlange leer ist.
// Der Bus eines initialisierten Kanals ist eine TCP-Verbindung zu 127.0.0.1:PCAN_STANDIN_PORT,
// an deren anderem Ende der Stand-in-Controller haengt. Jeder Frame geht in 16 Byte darueber:
// u32 ID, 8 Datenbytes, u8 LEN, 3 Fuellbytes. Eigene Frames des Hosts kommen nie zurueck.
// Den Empfangs-Event (PCAN_RECEIVE_EVENT) kann der Stand-in nicht setzen (unter Mono passt der
// Handle nicht in 32 Bit); statt dessen wartet Read bei leerer Warteschlange bis zu 50 ms.

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using TPCANHandle = System.Byte;

namespace Peak.Can.Basic
{
    /// <summary>
    /// Rueckgabewerte der PCANBasic-Funktionen
    /// </summary>
    public enum TPCANStatus
    {
        /// <summary>Erfolgreich</summary>
        PCAN_ERROR_OK = 0,
        /// <summary>Empfangswarteschlange leer</summary>
        PCAN_ERROR_QRCVEMPTY = 1,
        /// <summary>Kanal gibt es nicht oder der Bus (Stand-in-Controller) ist nicht erreichbar</summary>
        PCAN_ERROR_NOCHANNEL = 2,
        /// <summary>Kanal schon initialisiert bzw. nicht initialisiert</summary>
        PCAN_ERROR_STATE = 3,
        /// <summary>Parameter wird nicht unterstuetzt</summary>
        PCAN_ERROR_PARAMETER = 4,
    }

    /// <summary>
    /// Baudraten
    /// </summary>
    public enum TPCANBaudrate
    {
        PCAN_BAUD_125K = 1,
    }

    /// <summary>
    /// Adaptertypen
    /// </summary>
    public enum TPCANType
    {
        PCAN_TYPE_ISA = 1,
    }

    /// <summary>
    /// Parameter fuer GetValue/SetValue
    /// </summary>
    public enum TPCANParameter
    {
        PCAN_DEVICE_NUMBER = 1,
        PCAN_BUSOFF_AUTORESET = 2,
        PCAN_RECEIVE_EVENT = 3,
    }

    /// <summary>
    /// Filtermodus
    /// </summary>
    public enum TPCANMode
    {
        PCAN_MODE_EXTENDED = 1,
    }

    /// <summary>
    /// Nachrichtenart
    /// </summary>
    public enum TPCANMessageType
    {
        PCAN_MESSAGE_EXTENDED = 1,
    }

    /// <summary>
    /// Ein CAN-Frame
    /// </summary>
    public struct TPCANMsg
    {
        /// <summary>29-Bit-ID</summary>
        public uint ID;
        /// <summary>Nachrichtenart</summary>
        public TPCANMessageType MSGTYPE;
        /// <summary>Anzahl der Datenbytes</summary>
        public byte LEN;
        /// <summary>Datenbytes (immer 8)</summary>
        public byte[] DATA;
    }

    /// <summary>
    /// Virtueller PCAN-Adapter; sein Bus fuehrt zum Stand-in-Controller auf 127.0.0.1.
    /// </summary>
    public static class PCANBasic
    {
        #region Kanaele

        public const TPCANHandle PCAN_USBBUS1 = 1;
        public const TPCANHandle PCAN_USBBUS2 = 2;
        public const TPCANHandle PCAN_USBBUS3 = 3;
        public const TPCANHandle PCAN_USBBUS4 = 4;
        public const TPCANHandle PCAN_USBBUS5 = 5;
        public const TPCANHandle PCAN_USBBUS6 = 6;
        public const TPCANHandle PCAN_USBBUS7 = 7;
        public const TPCANHandle PCAN_USBBUS8 = 8;

        #endregion

        #region Zustand eines Kanals

        /// <summary>
        /// Ein initialisierter Kanal: Busverbindung, Empfangswarteschlange und Filter
        /// </summary>
        private class Kanal
        {
            public uint Geraetenummer;
            public TcpClient Client;
            public NetworkStream Stream;
            public Queue<TPCANMsg> Empfangen = new Queue<TPCANMsg>();
            public uint FilterVon = 0;
            public uint FilterBis = 0x1FFFFFFF;
            public bool Getrennt;
        }

        private static readonly Dictionary<TPCANHandle, Kanal> Kanaele = new Dictionary<TPCANHandle, Kanal>();

        /// <summary>
        /// Liest die vorhandenen Kanaele und ihre Geraetenummern aus PCAN_STANDIN_CHANNELS
        /// </summary>
        private static Dictionary<TPCANHandle, uint> VorhandeneKanaele()
        {
            Dictionary<TPCANHandle, uint> liste = new Dictionary<TPCANHandle, uint>();
            string wert = Environment.GetEnvironmentVariable("PCAN_STANDIN_CHANNELS");
            if (string.IsNullOrEmpty(wert))
                wert = "1=1";
            foreach (string eintrag in wert.Split(','))
            {
                string[] teile = eintrag.Split('=');
                liste[byte.Parse(teile[0].Trim())] = uint.Parse(teile[1].Trim());
            }
            return liste;
        }

        private static int Port()
        {
            string wert = Environment.GetEnvironmentVariable("PCAN_STANDIN_PORT");
            return string.IsNullOrEmpty(wert) ? 7356 : int.Parse(wert);
        }

        private static Kanal Suche(TPCANHandle Channel)
        {
            lock (Kanaele)
            {
                Kanal k;
                return Kanaele.TryGetValue(Channel, out k) ? k : null;
            }
        }

        /// <summary>
        /// Empfangsthread eines Kanals: legt die Frames vom Bus in die Warteschlange
        /// </summary>
        private static void Empfang(Kanal k)
        {
            byte[] frame = new byte[16];
            try
            {
                while (true)
                {
                    int n = 0;
                    while (n < 16)
                    {
                        int r = k.Stream.Read(frame, n, 16 - n);
                        if (r <= 0)
                            return;
                        n += r;
                    }

                    TPCANMsg msg = new TPCANMsg();
                    msg.ID = BitConverter.ToUInt32(frame, 0);
                    msg.DATA = new byte[8];
                    Array.Copy(frame, 4, msg.DATA, 0, 8);
                    msg.LEN = frame[12];
                    msg.MSGTYPE = TPCANMessageType.PCAN_MESSAGE_EXTENDED;

                    lock (k.Empfangen)
                    {
                        if (msg.ID >= k.FilterVon && msg.ID <= k.FilterBis)
                        {
                            k.Empfangen.Enqueue(msg);
                            Monitor.PulseAll(k.Empfangen);
                        }
                    }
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
                lock (k.Empfangen)
                {
                    k.Getrennt = true;
                    Monitor.PulseAll(k.Empfangen);
                }
            }
        }

        #endregion

        #region Funktionen

        /// <summary>
        /// Initialisiert einen Kanal: verbindet seinen Bus mit dem Stand-in-Controller
        /// </summary>
        public static TPCANStatus Initialize(TPCANHandle Channel, TPCANBaudrate Btr0Btr1, TPCANType HwType, uint IOPort, ushort Interrupt)
        {
            // Baud rate, hardware type, I/O port and interrupt are ignored here, while the real
            // Initialize uses the baud rate to set up the bus.
            if (Environment.GetEnvironmentVariable("PCAN_STANDIN_NODRIVER") == "1")
                throw new DllNotFoundException("Unable to load DLL 'PCANBasic.dll'");
            Dictionary<TPCANHandle, uint> vorhanden = VorhandeneKanaele();
            if (!vorhanden.ContainsKey(Channel))
                return TPCANStatus.PCAN_ERROR_NOCHANNEL;
            if (Suche(Channel) != null)
                return TPCANStatus.PCAN_ERROR_STATE;

            Kanal k = new Kanal();
            k.Geraetenummer = vorhanden[Channel];
            try
            {
                k.Client = new TcpClient();
                k.Client.NoDelay = true;
                k.Client.Connect(IPAddress.Loopback, Port());
                k.Stream = k.Client.GetStream();
            }
            catch (SocketException)
            {
                k.Client.Close();
                return TPCANStatus.PCAN_ERROR_NOCHANNEL;
            }

            lock (Kanaele)
            {
                Kanaele[Channel] = k;
            }
            Thread t = new Thread(() => Empfang(k));
            t.IsBackground = true;
            t.Start();
            return TPCANStatus.PCAN_ERROR_OK;
        }

        /// <summary>
        /// Gibt einen Kanal frei und trennt seinen Bus
        /// </summary>
        public static TPCANStatus Uninitialize(TPCANHandle Channel)
        {
            Kanal k;
            lock (Kanaele)
            {
                if (!Kanaele.TryGetValue(Channel, out k))
                    return TPCANStatus.PCAN_ERROR_STATE;
                Kanaele.Remove(Channel);
            }
            k.Client.Close();
            return TPCANStatus.PCAN_ERROR_OK;
        }

        /// <summary>
        /// Leert die Empfangswarteschlange
        /// </summary>
        public static TPCANStatus Reset(TPCANHandle Channel)
        {
            Kanal k = Suche(Channel);
            if (k == null)
                return TPCANStatus.PCAN_ERROR_STATE;
            lock (k.Empfangen)
            {
                k.Empfangen.Clear();
            }
            return TPCANStatus.PCAN_ERROR_OK;
        }

        /// <summary>
        /// Laesst nur Frames mit FromID &lt;= ID &lt;= ToID in die Empfangswarteschlange
        /// </summary>
        public static TPCANStatus FilterMessages(TPCANHandle Channel, uint FromID, uint ToID, TPCANMode Mode)
        {
            Kanal k = Suche(Channel);
            if (k == null)
                return TPCANStatus.PCAN_ERROR_STATE;
            lock (k.Empfangen)
            {
                // Each call replaces the range here and Mode is ignored; in the real library a
                // further call widens the existing filter.
                k.FilterVon = FromID;
                k.FilterBis = ToID;
            }
            return TPCANStatus.PCAN_ERROR_OK;
        }

        /// <summary>
        /// Liest einen Kanalparameter (nur die Geraetenummer)
        /// </summary>
        public static TPCANStatus GetValue(TPCANHandle Channel, TPCANParameter Parameter, out uint NumericBuffer, uint BufferLength)
        {
            NumericBuffer = 0;
            Kanal k = Suche(Channel);
            if (k == null)
                return TPCANStatus.PCAN_ERROR_STATE;
            // Only the device number is readable here; the real GetValue supports many more
            // parameters.
            if (Parameter != TPCANParameter.PCAN_DEVICE_NUMBER)
                return TPCANStatus.PCAN_ERROR_PARAMETER;
            NumericBuffer = k.Geraetenummer;
            return TPCANStatus.PCAN_ERROR_OK;
        }

        /// <summary>
        /// Setzt einen Kanalparameter (Bus-Off-Autoreset, Empfangs-Event); beide werden angenommen
        /// </summary>
        public static TPCANStatus SetValue(TPCANHandle Channel, TPCANParameter Parameter, ref uint NumericBuffer, uint BufferLength)
        {
            // Parameter and value are ignored and OK is returned for any parameter, whereas the
            // real SetValue applies them, e.g. signals the PCAN_RECEIVE_EVENT handle on reception.
            if (Suche(Channel) == null)
                return TPCANStatus.PCAN_ERROR_STATE;
            return TPCANStatus.PCAN_ERROR_OK;
        }

        /// <summary>
        /// Holt den aeltesten empfangenen Frame; wartet bis zu 50 ms, wenn keiner da ist
        /// </summary>
        public static TPCANStatus Read(TPCANHandle Channel, out TPCANMsg MessageBuffer)
        {
            MessageBuffer = new TPCANMsg();
            MessageBuffer.DATA = new byte[8];
            Kanal k = Suche(Channel);
            if (k == null)
                return TPCANStatus.PCAN_ERROR_STATE;
            lock (k.Empfangen)
            {
                if (k.Empfangen.Count == 0 && !k.Getrennt)
                    Monitor.Wait(k.Empfangen, 50);
                if (k.Empfangen.Count == 0)
                    return k.Getrennt ? TPCANStatus.PCAN_ERROR_NOCHANNEL : TPCANStatus.PCAN_ERROR_QRCVEMPTY;
                MessageBuffer = k.Empfangen.Dequeue();
            }
            return TPCANStatus.PCAN_ERROR_OK;
        }

        /// <summary>
        /// Sendet einen Frame auf den Bus
        /// </summary>
        public static TPCANStatus Write(TPCANHandle Channel, ref TPCANMsg MessageBuffer)
        {
            Kanal k = Suche(Channel);
            if (k == null)
                return TPCANStatus.PCAN_ERROR_STATE;

            byte[] frame = new byte[16];
            BitConverter.GetBytes(MessageBuffer.ID).CopyTo(frame, 0);
            for (int i = 0; i < MessageBuffer.LEN && i < 8; i++)
                frame[4 + i] = MessageBuffer.DATA[i];
            frame[12] = MessageBuffer.LEN;
            try
            {
                lock (k)
                {
                    k.Stream.Write(frame, 0, 16);
                }
            }
            catch (IOException)
            {
                return TPCANStatus.PCAN_ERROR_NOCHANNEL;
            }
            catch (ObjectDisposedException)
            {
                return TPCANStatus.PCAN_ERROR_STATE;
            }
            return TPCANStatus.PCAN_ERROR_OK;
        }

        #endregion
    }
}
