using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using Peak.Can.Basic;
using Entangled;

namespace TALTEDEX.Interface
{
    public class CanTunnelPort
    {
        /// <summary>
        /// define Data available event handler
        /// </summary>
        /// <param name="stream"> the stream on which to read the received bytes</param>
        /// <param name="NumBytesAvailable"> number of available bytes on the stream</param>
        public delegate void OnDataAvailableEvent(System.Net.Sockets.NetworkStream stream, int NumBytesAvailable);

        /// <summary>
        /// deifne a delegate for a sender function
        /// /// </summary>
        public delegate void SenderFunction();


        public static int AnzahlAbfrageVersuche = 10;

        public static bool VerbindungTrennenBeiFehler = true;

        private const uint ETH_CAN_TUNNEL_MAGIC_COOKIE = 2024592723;

        //inspector for combining Can interface with synchronous waits for specific Messages
        private ThreadSafeList<ReceiveMessageMatch> AwaitedMessageList;
        public ThreadSafeList<TPCANMsg> RxBuffer;

        private bool _Connected;
        //TCP Client
        private IPAddress _DeviceIpAdr;
        private TcpClient client;
        private int Port;

        private object SyncObject = new object();

        /// <summary>
        /// Data available event
        /// </summary>
        public event OnDataAvailableEvent OnDataAvailable;


        /// <summary>
        /// Generische Klasse für empfangene Can-Nachricht
        /// ist abstrakt, daher können überschriebene Match() - Funktion, welche im Spezialfall überprüft, ob eine Nachricht angekommen ist
        /// </summary>
        private abstract class ReceiveMessageMatch
        {
            //match function to decide whether Message has arived or not
            public abstract bool Match(TPCANMsg msg);

            //Event wird an das Objekt, das diese Funktion aufruft zurückgegeben
            public AutoResetEvent OnMatchEvent { get; set; }

            public TPCANMsg Message { get; set; }
        }

        /// <summary>
        /// ParaAccess-Spezielle Klasse für empfangene Can_Nachricht
        /// </summary>
        private class ParaAccessMessageMatch : ReceiveMessageMatch
        {
            //only receive response from Device on Sender-Adress
            public uint SenderAdr { get; set; }
            //only receive response for Para id
            public ushort ParaId { get; set; }
            //only receive response for subId
            public ushort SubId { get; set; }

            public override bool Match(TPCANMsg msg)
            {
                // Both bounds are exclusive, so only IDs from 0x1000 to 0x5FFF are inspected.
                if (msg.ID > (uint)CanParaAccessMsgIds.BEGIN && msg.ID < (uint)CanParaAccessMsgIds.END)
                {
                    // Bits 5..9 of the ID carry the sender address. For example, 0x3420 gives
                    // (0x3420 >> 5) & 0x1F = 0x1A1 & 0x1F = 1.
                    uint SenderAdrReceived = (msg.ID >> 5) & 0x1F;
                    using (MemoryStream stream = new MemoryStream(msg.DATA))
                    {
                        using (BinaryReader reader = new BinaryReader(stream))
                        {
                            // Data layout, little-endian: bytes 0-3 hold the access number, bytes
                            // 4-5 the sub id and bytes 6-7 the para id. Sub id comes before para
                            // id.
                            uint AccessNr = reader.ReadUInt32();
                            ushort SubIdReceived = reader.ReadUInt16();
                            ushort ParaIdReceived = reader.ReadUInt16();
                            if (SenderAdrReceived == SenderAdr && ParaIdReceived == ParaId && SubIdReceived == SubId)
                            {
                                Message = msg;
                                OnMatchEvent.Set();
                                return true;
                            }
                        }
                    }
                }

                return false;
            }
        }

        private class NetworkMessageMatch : ReceiveMessageMatch
        {
            public uint Id { get; set; }

            public uint IdMask { get; set; }

            public NetworkMessageMatch()
            {
                // With all bits set, only an exact ID match counts, unless a caller overrides the
                // mask.
                IdMask = 0xFFFFFFFF;
            }

            public override bool Match(TPCANMsg msg)
            {
                if ((msg.ID & IdMask) == Id)
                {
                    Message = msg;
                    OnMatchEvent.Set();
                    return true;
                }
                return false;
            }
        }

        private class NetworkMultiMessageMatch : NetworkMessageMatch
        {
            public List<TPCANMsg> Messages { get; set; }

            public override bool Match(TPCANMsg msg)
            {
                // Collects every matching message and never sets OnMatchEvent. The caller waits
                // for a fixed time instead of being woken.
                if ((msg.ID & IdMask) == Id)
                {
                    Messages.Add(msg);
                    return true;
                }
                return false;
            }
        }

        //available Ids for ParaAccess Messages
        internal enum CanParaAccessMsgIds : uint
        {
            BEGIN = 0xFFF,
            PARA_WRITE_U8 = 0x13E0,   /* with acknowledge */
            PARA_WRITE_I8 = 0x17E0,   /* with acknowledge */
            PARA_WRITE_U16 = 0x1BE0,   /* with acknowledge */
            PARA_WRITE_I16 = 0x1FE0,   /* with acknowledge */
            PARA_WRITE_U32 = 0x23E0,   /* with acknowledge */
            PARA_WRITE_I32 = 0x27E0,   /* with acknowledge */
            PARA_WRITE_BOOL = 0x2BE0,   /* with acknowledge */
            PARA_WRITE_FLOAT32 = 0x2FE0,   /* with acknowledge */
            PARA_READ = 0x33E0,   /* possible acknowledge with message which depends on queried data type */
            PARA_WRITE_ACK = 0x3400,   /* response to an successfull PARA_WRITE */
            PARA_WRITE_NAK = 0x3800,   /* response to an failed PARA_WRITE - error frame - cmd with error code */
            PARA_READ_NAK = 0x3C00,   /* response to an failed PARA_READ - error frame - cmd with error code  */
            PARA_READ_ACK_U8 = 0x4000,
            PARA_READ_ACK_I8 = 0x4400,
            PARA_READ_ACK_U16 = 0x4800,
            PARA_READ_ACK_I16 = 0x4C00,
            PARA_READ_ACK_U32 = 0x5000,
            PARA_READ_ACK_I32 = 0x5400,
            PARA_READ_ACK_BOOL = 0x5800,
            PARA_READ_ACK_FLOAT32 = 0x5C00,
            END = 0x6000,
        }

        enum CanNetworkManagementIds : uint
        {
            HE_CAN_MSG_ID_NETWORK_BUS_RESET = 0x03,
            HE_CAN_MSG_ID_NETWORK_DISCOVER = 0x04,
            HE_CAN_MSG_ID_NETWORK_HEARTBEAT = 0x13,
            HE_CAN_MSG_ID_NETWORK_SLAVE_ALIVE = 0x14,
            HE_CAN_MSG_ID_NETWORK_SET_NODE_ADDR = 0x100,
        }

        #region external functions

        public IPAddress DeviceIpAdr { get { return _DeviceIpAdr;} }

        public bool isConnected { get { return _Connected; } }

        /// <summary>
        /// Only stores the target; no connection is made until Open or Connect. The TCP port is
        /// fixed at 7355.
        /// </summary>
        public CanTunnelPort(IPAddress adr)
        {
            _Connected = false;
            _DeviceIpAdr = adr;
            Port = 7355;

            AwaitedMessageList = new ThreadSafeList<ReceiveMessageMatch>();
            RxBuffer = new ThreadSafeList<TPCANMsg>();
        }

        /// <summary>
        /// The finalizer closes the connection if Dispose or Close was never called.
        /// </summary>
        ~CanTunnelPort()
        {
            //ensure device object gets destroyed
            Close();
        }

        public void Dispose()
        {
            //ensure device object gets destroyed
            Close();
        }

        /*
         * Open 
         * */
        public bool Open()
        {
            // Returns true at once when already connected, so calling Open repeatedly does not
            // reconnect.
            if (isConnected)
                return true;

            if (Connect())
            {
                //connection established -> set connected to true
                _Connected = true;

                return true;
            }
            return false;
        }

        public bool Close()
        {
            // Closing an unconnected port is a no-op that still reports success.
            if (!isConnected)
                return true;

            Disconnect();
            _Connected = false;
            return true;
        }
        /*
       * Connect
       * */
        public bool Connect()
        {
            client = new TcpClient();

            var result = client.BeginConnect(_DeviceIpAdr, Port, null, null);

            try
            {
                // Waits at most 5 seconds. On a timeout the client is closed and the thrown
                // TimeoutException lands in the catch below, so the caller only sees false.
                if (!result.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(5), false))
                {
                    client.Close();
                    throw new TimeoutException();
                }
                client.EndConnect(result);
            }
            catch
            {
                client.Close();
                return false;
            }

            if (!client.Connected)
                return false;

            try
            {
                //activate data available event
                this.OnDataAvailable += CanTunneInterface_OnDataAvailable;

                NetworkStream stream = client.GetStream();
                byte[] buffer = new byte[2];
                // A zero-length read only signals that data has arrived. The callback then drains
                // the socket through OnDataAvailable and arms the next zero-length read.
                stream.BeginRead(buffer, 0, 0, new AsyncCallback(DeviceDataReceivedCallback), client);
            }
            catch
            {
                Disconnect();
                return false;
            }
            return true;
        }

        private bool OnTunnelMessageReceived(byte[] receiveBytes, out TPCANMsg msg)
        {
            msg = new TPCANMsg();
            try
            {
                if (receiveBytes == null)
                    return false;

                using (MemoryStream stream = new MemoryStream(receiveBytes))
                {
                    using (BinaryReader reader = new BinaryReader(stream))
                    {
                        msg.ID = reader.ReadUInt32();
                        msg.DATA = reader.ReadBytes(8);
                        msg.LEN = reader.ReadByte();
                        // Every received frame is marked as extended, whatever the device sent.
                        // The 3 trailing bytes are read only to skip them.
                        msg.MSGTYPE = TPCANMessageType.PCAN_MESSAGE_EXTENDED;
                        byte[] unused = reader.ReadBytes(3);

                        return true;
                    }
                }
            }
            catch
            {
                // Any read failure drops the connection and reports false.
                Disconnect();
            }
            return false;
        }

        public void Disconnect()
        {
            if (client != null)
                client.Close();
            _Connected = false;
            this.OnDataAvailable -= CanTunneInterface_OnDataAvailable;
        }

        private void DeviceDataReceivedCallback(IAsyncResult asyn)
        {
            TcpClient client = asyn.AsyncState as TcpClient;
            // A zero-byte read completes when data arrives or the peer closes. Finding nothing
            // available at that point is treated as a closed connection, and the callback is not
            // re-armed.
            if (!client.Connected || client.Available == 0)
            {
                Disconnect();
                return;
            }

            NetworkStream stream = client.GetStream();

            int i = 0;
            try
            {
                stream.EndRead(asyn);
                while (client.Connected && client.Available != 0)
                {
                    if (OnDataAvailable != null)
                        OnDataAvailable(stream, client.Available);
                    i++;
                }
            }
            catch (IOException)
            {
                //connection reset by the device
                Disconnect();
                return;
            }

            if (!client.Connected)
                return;

            // Re-arms the receive loop. Without this, no further frames would be read after the
            // first batch.
            byte[] buf = new byte[2];
            stream.BeginRead(buf, 0, 0, new AsyncCallback(DeviceDataReceivedCallback), client);
        }

        private void CanTunneInterface_OnDataAvailable(NetworkStream stream, int NumBytesAvailable)
        {
            TPCANMsg receivedMsg;
            bool tooManyElements = false;
            // Each tunnel frame is exactly 16 bytes: 4 bytes ID, 8 bytes data, 1 byte length and 3
            // trailing bytes. For example, 40 available bytes yield two frames (32 bytes), and the
            // remaining 8 are read and discarded below.
            if (NumBytesAvailable > 16)
            {
                //zu viele Bytes angekommen
                tooManyElements = true;
            }
            //nur Blöcke verschicken
            while (NumBytesAvailable >= 16)
            {
                byte[] buffer = new byte[16];
                stream.Read(buffer, 0, 16);
                if (OnTunnelMessageReceived(buffer, out receivedMsg))
                {
                    RxBuffer.Add(receivedMsg);
                    MatchRxMessageWithWaitList(receivedMsg);
                }
                NumBytesAvailable -= 16;
            }

            //no matter what happens
            //if Bytes are still available -> erase buffer
            if (NumBytesAvailable > 0)
            {
                byte[] tmp = new byte[NumBytesAvailable];
                stream.Read(tmp, 0, NumBytesAvailable);
            }
        }

        /// <summary>
        /// Check whether received Messages is awaited by any entity inside the match list, and call the corresponding match function
        /// </summary>
        /// <param name="Message"></param>
        private void MatchRxMessageWithWaitList(TPCANMsg Message)
        {
            // FirstOrDefault is used for its side effect: matchers run in list order and it stops
            // at the first Match that returns true. Only one waiter receives each message.
            AwaitedMessageList.FirstOrDefault(x => x.Match(Message));
        }

        /// <summary>
        /// Wait for single Message. This function wait in the current thread, this means you should call it from an asyncMesh 
        /// </summary>
        /// <param name="Message"></param>
        /// <param name="SenderAdr"></param>
        /// <param name="ParaId"></param>
        /// <param name="SubId"></param>
        /// <returns></returns>
        public bool WaitForParaAccessMessage(SenderFunction send, uint SenderAdr, ushort ParaId, ushort SubId, ref TPCANMsg Message)
        {
            //add this var to list of awaited Messages
            ParaAccessMessageMatch newMatch = new ParaAccessMessageMatch();
            AutoResetEvent newEvent = new AutoResetEvent(false);
            newMatch.SenderAdr = SenderAdr;
            newMatch.ParaId = ParaId;
            newMatch.SubId = SubId;
            newMatch.OnMatchEvent = newEvent;
            // The matcher is registered before send() runs, so a reply that arrives quickly cannot
            // be missed.
            AwaitedMessageList.Add(newMatch);

            //call the sender func
            send();

            try
            {
                //wait for waitone returns if the expected item arrives are the timout time is over
                if (newEvent.WaitOne(750))
                {
                    // Message is only overwritten on a match. After a timeout, the caller's value
                    // is left unchanged.
                    Message = newMatch.Message;
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
            finally
            {
                //in any case remove var from list
                AwaitedMessageList.Remove(newMatch);
                newEvent.Dispose();
            }
        }

        private bool WaitForMultipleNetworkManagementMessages(SenderFunction send, CanNetworkManagementIds Id, uint Mask, ref List<TPCANMsg> Messages)
        {
            //add this var to list of awaited Messages
            NetworkMultiMessageMatch newMatch = new NetworkMultiMessageMatch();
            AutoResetEvent newEvent = new AutoResetEvent(false);
            newMatch.Id = (uint)Id;
            newMatch.IdMask = Mask;
            newMatch.Message = new TPCANMsg();
            newMatch.Messages = new List<TPCANMsg>();
            newMatch.OnMatchEvent = newEvent;
            AwaitedMessageList.Add(newMatch);

            //call the sender func
            send();

            try
            {
                // Always waits the full 1500 ms to collect replies from every device; there is no
                // early return. Messages is then replaced by the collected list.
                Thread.Sleep(1500);
                    Messages = newMatch.Messages;
                    if (Messages.Count > 0)
                        return true;
                    return false;
            }
            finally
            {
                //in any case remove var from list
                AwaitedMessageList.Remove(newMatch);
                newEvent.Dispose();
            }
        }

        /// <summary>
        /// Sending CAN Message to connected device
        /// </summary>
        /// <param name="Message"></param>
        public bool SendMessage(TPCANMsg Message)
        {
            // The lock keeps two senders from interleaving their 16-byte frames on the shared
            // stream.
            lock (SyncObject)
            {
                byte[] buffer = new byte[16];
                byte[] DataBuffer = new byte[8];
                int i;
                // LEN must be between 0 and 8, and DATA must hold at least LEN bytes. Bytes beyond
                // LEN are sent as zero.
                for (i = 0; i < Message.LEN; i++)
                    DataBuffer[i] = Message.DATA[i];
                for (; i < 8; i++)
                    DataBuffer[i] = 0;

                using (MemoryStream stream = new MemoryStream(buffer))
                {
                    using (BinaryWriter writer = new BinaryWriter(stream))
                    {
                        // The outgoing frame uses the same 16-byte layout as the receive path.
                        // BinaryWriter writes the ID little-endian.
                        writer.Write(Message.ID);
                        writer.Write(DataBuffer);
                        writer.Write(Message.LEN);

                        //Unused
                        writer.Write((byte)0x0);
                        //Send one message at Once
                        writer.Write((byte)0x1);
                        //Unused
                        writer.Write((byte)0x0);
                    }
                }

                // Uses the client created by Connect, so Connect must have succeeded before
                // sending.
                client.GetStream().Write(buffer, 0, 16);

                return true;
            }
        }

        public bool DevicePresentOnAddress(uint Address)
        {
            //empty dummy function
            return true;
        }

        public bool SendBusReset()
        {
            TPCANMsg msg = new TPCANMsg();
            msg.ID = (uint)CanNetworkManagementIds.HE_CAN_MSG_ID_NETWORK_BUS_RESET;
            msg.MSGTYPE = TPCANMessageType.PCAN_MESSAGE_EXTENDED;
            msg.LEN = 0;
            return SendMessage(msg);
        }

        private bool DeviceOnAddressZero()
        {
            TPCANMsg msg = new TPCANMsg();
            msg.ID = (uint)CanParaAccessMsgIds.PARA_READ;
            msg.MSGTYPE = TPCANMessageType.PCAN_MESSAGE_EXTENDED;
            msg.LEN = 8;
            // This request is answered by a reply whose bytes 4-5 hold sub id 0 and bytes 6-7 hold
            // para id 3, which is what the wait below matches on. msg is passed by ref and is
            // replaced by that reply.
            msg.DATA = new byte[] { 0x1, 0x00, 0x00, 0x00, 0x00, 0x00, 0x03, 0x0 };

            if (WaitForParaAccessMessage(() =>
            {
                SendMessage(msg);
            }, 0, 0x3, 0x0, ref msg))
                return true;
            return false;
        }

        private bool SetDeviceAddress(uint Adr, ulong Guid)
        {
            TPCANMsg msg = new TPCANMsg();
            // The node address is added to the base ID. For example, address 3 gives 0x100 + 3 =
            // 0x103. The 8 data bytes carry the 64-bit GUID little-endian.
            msg.ID = (uint)CanNetworkManagementIds.HE_CAN_MSG_ID_NETWORK_SET_NODE_ADDR + Adr;
            msg.MSGTYPE = TPCANMessageType.PCAN_MESSAGE_EXTENDED;
            msg.LEN = 8;
            msg.DATA = new byte[8];

            using (MemoryStream stream = new MemoryStream(msg.DATA))
            {
                BinaryWriter writer = new BinaryWriter(stream);
                writer.Write(Guid);
            }

            return SendMessage(msg);
        }


        /// <summary>
        /// Checks CAN-Bus for connected devices
        /// </summary>
        public List<uint> CheckDevicesOnManagedBus()
        {
            //return value
            List<uint> result = new List<uint>();
            //save away every received message from hmi interface
            List<TPCANMsg> CanMessages = new List<TPCANMsg>();

            //device with fixed Address will respond, if they are on manged CAN
            Dictionary<uint, bool> addresses = new Dictionary<uint, bool>();

            // RxBuffer is emptied so that it holds only the traffic from this scan.
            RxBuffer.Clear();
            if (WaitForMultipleNetworkManagementMessages(() =>
            {
                // With mask 0xFFFFFFE0 and base 0x100, every reply from 0x100 to 0x11F matches.
                // The low 5 bits give the address, for example 0x105 gives address 5.
                SendBusReset();
            }, CanNetworkManagementIds.HE_CAN_MSG_ID_NETWORK_SET_NODE_ADDR, 0xFFFFFFE0, ref CanMessages))
            {
                foreach (TPCANMsg msg in CanMessages)
                {
                    addresses[msg.ID & 0x1F] = true;
                }
            }

            // A second reset round; its addresses are merged with the first, so a device that
            // replies in either round is listed.
            if (WaitForMultipleNetworkManagementMessages(() =>
            {
                SendBusReset();
            }, CanNetworkManagementIds.HE_CAN_MSG_ID_NETWORK_SET_NODE_ADDR, 0xFFFFFFE0, ref CanMessages))
            {
                foreach (TPCANMsg msg in CanMessages)
                {
                    addresses[msg.ID & 0x1F] = true;
                }
            }

            // Address 0 is probed separately by a parameter read rather than by the reset replies.
            if (DeviceOnAddressZero())
                result.Add(0);

            result.AddRange(addresses.Keys);
            return result;
        }

        /// <summary>
        /// Checks CAN-Bus for connected devices
        /// </summary>
        public List<uint> CheckDevicesOnUnmanagedBus()
        {
            List<uint> result = new List<uint>();
            // Keying by GUID collapses repeated discover replies from the same device into one
            // entry.
            Dictionary<ulong, bool> guids = new Dictionary<ulong, bool>();


            DateTime DiscoverStartTime = DateTime.Now;
            List<TPCANMsg> CanMessages = new List<TPCANMsg>();
            if (WaitForMultipleNetworkManagementMessages(() =>
            {
                SendBusReset();
            }, CanNetworkManagementIds.HE_CAN_MSG_ID_NETWORK_DISCOVER, 0xFFFFFFFF, ref CanMessages))
            {
                foreach (TPCANMsg msg in CanMessages)
                {
                    using (MemoryStream stream = new MemoryStream(msg.DATA))
                    {
                        BinaryReader reader = new BinaryReader(stream);
                        guids[reader.ReadUInt64()] = true;
                    }
                }
            }
            List<ulong> guidslist = guids.Keys.ToList();
            // Sorting ascending makes the assignment repeatable: the lowest GUID gets address 1.
            // For example, three GUIDs get addresses 1, 2 and 3, and address 0 is never assigned
            // here.
            guidslist.Sort();

            for (int i = 0; i < guidslist.Count; i++)
            {
                SetDeviceAddress((uint)(i + 1), guidslist[i]);
                result.Add((uint)(i + 1));
            }

            return result;
        }

        #endregion
    }
}
