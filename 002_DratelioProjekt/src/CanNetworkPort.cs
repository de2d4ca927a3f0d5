/*
 * Wraps one PCAN-USB channel as a CAN port. Open maps the adapter index to a channel, initialises
 * and configures it, then starts a background thread that drains received frames whenever the
 * driver signals its event. Each received frame is checked against AwaitedMessageList, a shared
 * list of pending waits. A caller registers a match entry, sends a request and blocks on that
 * entry's event until a reply arrives or a timeout passes. Device discovery builds on this, and
 * every transmission, including the optional ten-second heartbeat, goes through SendMessage, which
 * serialises writers and retries.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Security.Principal;
using System.Threading;
using System.Xml.Linq;
using Peak.Can.Basic;
using Entangled;

using TPCANHandle = System.Byte;

namespace TALTEDEX.Interface
{
    public class CanNetworkPort
    {
        #region Private Attributes

        /// <summary>
        /// Index 0 to 7 selects one of the eight USB channels in Open; any larger value makes Open
        /// fail.
        /// </summary>
        private UInt32 _AdapterIndex;
        private TPCANBaudrate _Baudrate;
        /// <summary>
        /// Channel handle chosen in Open and used by every driver call afterwards; it stays 0 until
        /// Open has run.
        /// </summary>
        private TPCANHandle _Handle;
        /// <summary>
        /// Becomes true only after initialisation, configuration and the receiver thread start have
        /// all succeeded, and false again in Close.
        /// </summary>
        private Boolean _Connected;
        /// <summary>
        /// Lock taken by SendMessage, so that callers and the heartbeat timer thread never call
        /// Write on the channel at the same time.
        /// </summary>
        private Object SyncObject = new object();

        /// <summary>
        /// Created on the receiver thread; its OS handle is registered with the driver, which sets
        /// it when frames are queued.
        /// </summary>
        private AutoResetEvent MsgReceivedEvent;
        /// <summary>
        /// Pending waits. Callers add and remove entries while the receiver thread walks the list
        /// for every frame, so it is shared across threads.
        /// </summary>
        private ThreadSafeList<ReceiveMessageMatch> AwaitedMessageList;
        private Thread RxThread;

        /// <summary>
        /// Guards StartHeartbeat against creating a second timer while one is running.
        /// </summary>
        private Boolean HeartbeatTimerRunning;
        /// <summary>
        /// Incremented on every heartbeat and sent in the first four data bytes.
        /// </summary>
        private UInt32 HeartbeatCounter = 0;
        private System.Threading.Timer HeartbeatTimer;
        #endregion


        #region Internal Attributes

        public UInt32 AdapterIndex 
        { 
            get 
            {
                return _AdapterIndex;
            } 
        }
        public TPCANBaudrate Baudrate 
        {
            get
            {
                return _Baudrate;
            }
        }

        public Boolean isConnected
        {
            get
            {
                return _Connected;
            }
        }

        #endregion


        #region Initialization

        /// <summary>
        /// Stores settings only; nothing touches the hardware until Open is called.
        /// </summary>
        public CanNetworkPort(UInt32 AdapterIndex, TPCANBaudrate Baudrate)
        {
            _AdapterIndex = AdapterIndex;
            _Baudrate = Baudrate;
            _Handle = 0;
            _Connected = false;
            AwaitedMessageList = new ThreadSafeList<ReceiveMessageMatch>();
        }

        /// <summary>
        /// Close returns early when not connected, so finalising a port that was never opened does
        /// nothing.
        /// </summary>
        ~CanNetworkPort()
        {
            this.Close();
        }

        public void Dispose()
        {
            this.Close();
        }

        #endregion

        #region Open and Close

        /// <summary>
        /// AdapterId 0xFFFFFFFF accepts whatever device is on the channel; any other value must
        /// equal the device number read back from the hardware, otherwise the channel is released
        /// again and false is returned.
        /// </summary>
        public Boolean Open(UInt32 AdapterId)
        {
            // Opening twice is refused rather than re-initialising a channel already in use.
            if (this.isConnected == true)
                return false;

            if (_AdapterIndex >= 8)
                return false;

            TPCANStatus result;

            // Maps the index to a channel: for example, index 2 selects PCAN_USBBUS3.
            TPCANHandle[] handles = new TPCANHandle[] { PCANBasic.PCAN_USBBUS1, PCANBasic.PCAN_USBBUS2, PCANBasic.PCAN_USBBUS3, PCANBasic.PCAN_USBBUS4, PCANBasic.PCAN_USBBUS5, PCANBasic.PCAN_USBBUS6, PCANBasic.PCAN_USBBUS7, PCANBasic.PCAN_USBBUS8 };
            _Handle = handles[_AdapterIndex];

            //Connect
            result = PCANBasic.Initialize(
                _Handle,
                this.Baudrate,
                TPCANType.PCAN_TYPE_ISA,
                256,
                3
            );

            if (result == TPCANStatus.PCAN_ERROR_OK) //Successfull
            {
                //Checks if the hadwrae and device id is matching
                if (AdapterId != 0xFFFFFFFF)
                {
                    UInt32 currentAdapterId;
                    // Reads the 4-byte device number configured in the adapter for comparison with
                    // the requested AdapterId.
                    TPCANStatus retVal = PCANBasic.GetValue(_Handle, TPCANParameter.PCAN_DEVICE_NUMBER, out currentAdapterId, 4);

                    if (currentAdapterId != AdapterId)
                    {
                        PCANBasic.Uninitialize(_Handle);
                        return false;
                    }
                }

                // Configuration runs before the receiver thread starts, so the reset clears the
                // queues before anything is read and the filter is in place from the first read.
                ConfigureAdapter();
                StartReceiverThread();

                _Connected = true;
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true when already closed; otherwise the result reports only whether the driver
        /// released the channel, and the port counts as closed in either case.
        /// </summary>
        public Boolean Close()
        {
            if (this.isConnected == false)
                return true;

            // The heartbeat stops first so that the timer no longer calls Write on a channel about
            // to be released.
            StopHeartbeat();

            // Abort raises ThreadAbortException inside ReceiverThread, which catches it and ends
            // quietly.
            if (RxThread != null)
                RxThread.Abort();
            
            TPCANStatus result = PCANBasic.Uninitialize(_Handle);
            
            _Connected = false;
           
            return result == TPCANStatus.PCAN_ERROR_OK;
        }

        #endregion

        #region Configure Adapter
        /// <summary>
        /// Reset empties the channel's queues, bus-off auto reset is switched on (value 1), and the
        /// filter admits extended IDs 0 to 0x5FFF. That range covers the network management IDs and
        /// every parameter access ID below END.
        /// </summary>
        private void ConfigureAdapter()
        {
            UInt32 value = 1;

            PCANBasic.Reset(_Handle);

            PCANBasic.SetValue(_Handle, TPCANParameter.PCAN_BUSOFF_AUTORESET, ref value, 4);

            PCANBasic.FilterMessages(_Handle, 0, 0x5FFF, TPCANMode.PCAN_MODE_EXTENDED);

        }
        #endregion

        #region Controlling the Reception
            
        /// <summary>
        /// Below-normal priority keeps frame draining from competing with the calling threads.
        /// </summary>
        private void StartReceiverThread()
        {
            RxThread = new Thread(ReceiverThread);
            RxThread.Priority = ThreadPriority.BelowNormal;
            RxThread.Start();
        }
        
        /// <summary>
        /// Runs until aborted by Close. If registering the receive event fails, the thread ends at
        /// once and no frame is ever matched.
        /// </summary>
        private void ReceiverThread()
        {
            try
            {
                MsgReceivedEvent = new AutoResetEvent(false);
                TPCANStatus result;

                // The driver parameter takes a 4-byte value, so the handle is truncated to 32 bits
                // before it is passed.
                UInt32 tmpPtr = unchecked((UInt32)MsgReceivedEvent.SafeWaitHandle.DangerousGetHandle().ToInt64());
                result = PCANBasic.SetValue(_Handle, TPCANParameter.PCAN_RECEIVE_EVENT, ref tmpPtr, 4);

                TPCANMsg Message;

                if (result == TPCANStatus.PCAN_ERROR_OK)
                {
                    while (true)
                    {
                        // The 100 ms timeout makes the loop also read at least every 100 ms even
                        // when no signal arrives; the result of the wait is not needed because the
                        // read loop below finds out whether frames are queued.
                        MsgReceivedEvent.WaitOne(100);

                        // Drains every queued frame in one pass: Read is repeated until it returns
                        // anything other than OK, such as an empty queue.
                        do
                        {
                            result = PCANBasic.Read(_Handle, out Message);
                            if (result == TPCANStatus.PCAN_ERROR_OK)
                                MatchRxMessageWithWaitList(Message);
                        }
                        while (result == TPCANStatus.PCAN_ERROR_OK);
                      }
                }
            }
            catch (ThreadAbortException)
            {
            }
        }

        #endregion

        #region Message Matching and Reception

        /// <summary>
        /// Base for wait entries. OnMatchEvent is set by the receiver thread when a frame fits the
        /// entry.
        /// </summary>
        private class ReceiveMessageMatch
        {
            public AutoResetEvent OnMatchEvent { get; set; }
            public TPCANMsg Message { get; set; }
        }

        /// <summary>
        /// Called on the receiver thread for every frame. A frame is offered to every entry, so two
        /// waits for the same reply both see it.
        /// </summary>
        private void MatchRxMessageWithWaitList(TPCANMsg Message)
        {
            foreach (ReceiveMessageMatch ent in AwaitedMessageList)
            {
                if (ent is NetworkMessageMatch)
                {
                    NetworkMessageMatch entry = (NetworkMessageMatch)ent;

                    // IdMask selects which ID bits must equal Id. With Id 0x100 and mask
                    // 0xFFFFFFE0, IDs 0x100 to 0x11F match; with the default all-ones mask only
                    // the exact ID does.
                    if ((Message.ID & entry.IdMask) == entry.Id)
                    {
                        // The queue is locked because the waiting thread dequeues from it
                        // concurrently.
                        lock (entry.Messages)
                            entry.Messages.Enqueue(Message);
                        entry.OnMatchEvent.Set();
                    }
                }
                else if (ent is ParaAccessMessageMatch)
                {
                    ParaAccessMessageMatch entry = (ParaAccessMessageMatch)ent;

                    // Only IDs strictly between 0x1000 and 0x6000, the parameter access range, are
                    // decoded.
                    if ( (Message.ID > 0x1000) && (Message.ID < 0x6000) )
                    {
                        // The sender address sits in bits 5 to 9. Example: ID 0x4865 shifted right
                        // by 5 is 0x243, and masked with 0x1F that gives address 3.
                        UInt32 senderAdr = (Message.ID >> 5) & 0x1F;
                        using (MemoryStream ms = new MemoryStream(Message.DATA))
                        using (BinaryReader reader = new BinaryReader(ms))
                        {
                            // The data is read little-endian: a 4-byte value, then the sub ID,
                            // then the parameter ID, consuming all eight bytes.
                            UInt32 value = reader.ReadUInt32();
                            UInt16 subId = reader.ReadUInt16();
                            UInt16 paraId = reader.ReadUInt16();
                            if ((senderAdr == entry.SenderAdr) && (paraId == entry.ParaId) && (subId == entry.SubId))
                            {
                                // Only the latest matching frame is kept; a later match overwrites
                                // an earlier one before the waiter reads it.
                                entry.Message = Message;
                                entry.OnMatchEvent.Set();
                            }

                        }
                    }
                }

            }
        }
  
        /// <summary>
        /// Each code is a multiple of 0x400, leaving the low ten bits free; the receiver takes bits
        /// 5 to 9 of these as the sender address. BEGIN and END bound the range decoded in
        /// MatchRxMessageWithWaitList.
        /// </summary>
        internal enum CanParaAccessMsgIds : uint
        {
            BEGIN = 0x0fff,
            PARA_WRITE_U8 = 0x1000,
            PARA_WRITE_I8 = 0x1400,
            PARA_WRITE_U16 = 0x1800,
            PARA_WRITE_I16 = 0x1C00,
            PARA_WRITE_U32 = 0x2000,
            PARA_WRITE_I32 = 0x2400,
            PARA_WRITE_BOOL = 0x2800,
            PARA_WRITE_FLOAT32 = 0x2C00,
            PARA_READ = 0x3000,
            PARA_WRITE_ACK = 0x3400,
            PARA_WRITE_NAK = 0x3800,
            PARA_READ_NAK = 0x3C00,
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

        private class ParaAccessMessageMatch : ReceiveMessageMatch
        {
            public UInt32 SenderAdr { get; set; }
            public UInt16 ParaId { get; set; }
            public UInt16 SubId { get; set; }
        }

        private class NetworkMessageMatch : ReceiveMessageMatch
        {
            public UInt32 Id { get; set; }
            public UInt32 IdMask { get; set; }
            /// <summary>
            /// Buffers every matching frame in arrival order, so several replies to one request are
            /// handed out one per wait.
            /// </summary>
            public Queue<TPCANMsg> Messages { get; set; }

            public NetworkMessageMatch()
            {
                // The all-ones default makes an entry match a single exact ID unless a caller sets
                // a wider mask.
                IdMask = 0xffffffff;
                Messages = new Queue<TPCANMsg>();
            }
        }

        private enum CanNetworkManagementIds : uint
        {
            HE_CAN_MSG_ID_NETWORK_BUS_RESET = 0x3,
            HE_CAN_MSG_ID_NETWORK_DISCOVER = 0x4,
            HE_CAN_MSG_ID_NETWORK_HEARTBEAT = 0x13,
            HE_CAN_MSG_ID_NETWORK_SLAVE_ALIVE = 0x14,
            HE_CAN_MSG_ID_NETWORK_SET_NODE_ADDR = 0x100,
        }

        public delegate void SenderFunction();

        /// <summary>
        /// Sends a specific CAN telegram and waits for a defineable parameter access reply
        /// </summary>
        /// <param name="Message">Message Block</param>
        public Boolean WaitForParaAccessMessage(SenderFunction send, UInt32 SenderAdr, UInt16 ParaId, UInt16 SubId, ref TPCANMsg Message)
        {
            ParaAccessMessageMatch entry = new ParaAccessMessageMatch();
            AutoResetEvent waitHandle = new AutoResetEvent(false);

            entry.SenderAdr = SenderAdr;
            entry.ParaId = ParaId;
            entry.SubId = SubId;
            entry.OnMatchEvent = waitHandle;
            AwaitedMessageList.Add(entry);

            send();
            try
            {
                if (waitHandle.WaitOne(750))
                {
                    Message = entry.Message;
                    return true;
                }
                else
                {
                    return false;
                }
            }
            finally
            {
                AwaitedMessageList.Remove(entry);
                waitHandle.Dispose();
            }
        }

        /// <summary>
        /// Returns the oldest queued match at once if there is one; otherwise waits up to 1500 ms
        /// per signal and checks the queue again. Only a full 1500 ms with no new match ends the
        /// wait, and that removes and disposes the entry so the next call starts with a fresh,
        /// empty one.
        /// </summary>
        private Boolean WaitForNetworkManagementMessage(SenderFunction send, CanNetworkManagementIds Id, UInt32 Mask, ref TPCANMsg Message)
        {
            // The entry stays in the list from one wait to the next for the same messages until a wait times out,
            // so that replies arriving in quick succession or between two waits are kept for the next wait
            NetworkMessageMatch entry = AwaitedMessageList.OfType<NetworkMessageMatch>().FirstOrDefault(x => (x.Id == (UInt32)Id) && (x.IdMask == Mask));
            if (entry == null)
            {
                entry = new NetworkMessageMatch();
                entry.Id = (UInt32)Id;
                entry.IdMask = Mask;
                entry.OnMatchEvent = new AutoResetEvent(false);
                AwaitedMessageList.Add(entry);
            }

            // send runs after the entry is in the list, so even an immediate reply is queued.
            send();
            do
            {
                lock (entry.Messages)
                {
                    if (entry.Messages.Count > 0)
                    {
                        Message = entry.Messages.Dequeue();
                        return true;
                    }
                }
            }
            while (entry.OnMatchEvent.WaitOne(1500));

            AwaitedMessageList.Remove(entry);
            entry.OnMatchEvent.Dispose();
            return false;
        }

        #endregion


        #region Bus Methods

        /// <summary>
        /// Sends a CAN message containing 1-8 data bytes.
        /// </summary>
        /// <param name="Message">Message Block</param>
        public Boolean SendMessage(TPCANMsg Message)
        {
            lock (SyncObject)
            {
                TPCANStatus result;

                for (int i = 0; i < 3; i++)
                {
                    for (int n = 0; n < 5; n++)
                    {
                        result = PCANBasic.Write(_Handle, ref Message);
                        if (result == TPCANStatus.PCAN_ERROR_OK)
                            return true;
                    }
                    // The last round returns at once instead of sleeping, so no pause follows the
                    // final failure.
                    if (i == 2)
                        return false;

                    System.Threading.Thread.Sleep(100);
                }

                return false;
            }
        }

        #endregion

        #region Device Methods

        public Boolean DevicePresentOnAddress(UInt32 Address)
        {
            return true;
        }

        /// <summary>
        /// Sends an extended frame with ID 0x3 and no data bytes. SendBusReset and the Check
        /// methods are the only callers that empty queued network replies.
        /// </summary>
        public Boolean SendBusReset()
        {
            TPCANMsg msg = new TPCANMsg();

            msg.ID = (UInt32)CanNetworkManagementIds.HE_CAN_MSG_ID_NETWORK_BUS_RESET;
            msg.MSGTYPE = TPCANMessageType.PCAN_MESSAGE_EXTENDED;
            msg.LEN = 0;

            // the devices answer the reset anew: replies to an earlier reset that no wait has taken are dropped
            foreach (NetworkMessageMatch entry in AwaitedMessageList.OfType<NetworkMessageMatch>())
                lock (entry.Messages)
                    entry.Messages.Clear();

            return SendMessage(msg);
        }

        private Boolean DeviceOnAddressZero()
        {
            TPCANMsg msg = new TPCANMsg();

            // Parameter read request with sender address 0 in the ID.
            msg.ID = (UInt32)CanParaAccessMsgIds.PARA_READ | 0x0;
            
            msg.MSGTYPE = TPCANMessageType.PCAN_MESSAGE_EXTENDED;
            msg.LEN = 8;
            msg.DATA = new Byte[8] { 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x3, 0x0 };

            // Succeeds if some device answers within 750 ms with sender address 0, parameter ID 3
            // and sub ID 0; the request frame is reused as the output buffer for the reply.
            if (WaitForParaAccessMessage(
                () =>
                {
                    SendMessage(msg);
                }
            , 0, 3, 0, ref msg) == true)
                return true;
            else
              return false;
        }

        /// <summary>
        /// The target address is added to the ID (address 2 gives 0x102), and the GUID fills the
        /// eight data bytes little-endian so the device with that GUID can take the address.
        /// </summary>
        private Boolean SetDeviceAddress(UInt32 Adr, UInt64 Guid)
        {
            TPCANMsg msg = new TPCANMsg();
            msg.ID = (UInt32)CanNetworkManagementIds.HE_CAN_MSG_ID_NETWORK_SET_NODE_ADDR + Adr;
            msg.MSGTYPE = TPCANMessageType.PCAN_MESSAGE_EXTENDED;
            msg.LEN = 8;
            msg.DATA = new Byte[8];

            using (MemoryStream ms = new MemoryStream(msg.DATA))
            {
                //Write Guid
                BinaryWriter writer = new BinaryWriter(ms);
                writer.Write(Guid);
            }

            return SendMessage(msg);
        }
        
        /// <summary>
        /// Runs two rounds of bus reset. In each round, node-address replies are collected until
        /// 1500 ms pass without one, and the dictionary keeps each address once even when a device
        /// reports twice. It then probes address zero; 0 is listed first if it answers, followed by
        /// the collected addresses.
        /// </summary>
        public List<UInt32> CheckDevicesOnManagedBus()
        {
            // Return List
            List<UInt32> retList = new List<UInt32>();

            TPCANMsg msg = new TPCANMsg();

            // Dictionary to store the addresses reported by HE_CAN_MSG_ID_NETWORK_SET_NODE_ADDR messages
            Dictionary<UInt32, Boolean> msgIdNetworkSetNodeAddr0ResponseDev = new Dictionary<UInt32, Boolean>();

            // 1st Attempt : Send Bus Reset and get all intermediate HE_CAN_MSG_ID_NETWORK_SET_NODE_ADDR Messages

            // If a device is connected to the bus, this message has to be received very quickly
            if (WaitForNetworkManagementMessage(
                () =>
                {
                    SendBusReset();
                }
            , CanNetworkManagementIds.HE_CAN_MSG_ID_NETWORK_SET_NODE_ADDR, 0xFFFFFFE0, ref msg) == true)
            {
                // We found some device, now wait until no more devices respond to the HE_CAN_MSG_ID_NETWORK_SET_NODE_ADDR Message. Most time this Message will be sent twice (one for defining the address and then for confirmation)
                msgIdNetworkSetNodeAddr0ResponseDev[msg.ID & 0x1f] = true;
            }
            
            // After the first reply, this loop sends nothing and keeps taking queued or newly
            // arriving replies from the same entry until one wait times out and removes it.
            while (WaitForNetworkManagementMessage(
                () =>
                {
                }
            , CanNetworkManagementIds.HE_CAN_MSG_ID_NETWORK_SET_NODE_ADDR, 0xFFFFFFE0, ref msg) == true)
            {
                // We found some device, now wait until no more devices respond to the HE_CAN_MSG_ID_NETWORK_SET_NODE_ADDR Message. Most time this Message will be sent twice (one for defining the address and then for confirmation)
                msgIdNetworkSetNodeAddr0ResponseDev[msg.ID & 0x1F] = true;
            }

            // 2nd Attempt : Send Bus Reset again and get all intermediate HE_CAN_MSG_ID_NETWORK_SET_NODE_ADDR Messages
            if (WaitForNetworkManagementMessage(
                () =>
                {
                    SendBusReset();
                }
            , CanNetworkManagementIds.HE_CAN_MSG_ID_NETWORK_SET_NODE_ADDR, 0xFFFFFFE0, ref msg) == true)
            {
                // We found some device, now wait until no more devices respond to the HE_CAN_MSG_ID_NETWORK_SET_NODE_ADDR Message. Most time this Message will be sent twice (one for defining the address and then for confirmation)
                msgIdNetworkSetNodeAddr0ResponseDev[msg.ID & 0x1f] = true;                
            }

            while (WaitForNetworkManagementMessage(
                () =>
                {
                }
            , CanNetworkManagementIds.HE_CAN_MSG_ID_NETWORK_SET_NODE_ADDR, 0xFFFFFFE0, ref msg) == true)
            {
                // We found some device, now wait until no more devices respond to the HE_CAN_MSG_ID_NETWORK_SET_NODE_ADDR Message. Most time this Message will be sent twice (one for defining the address and then for confirmation)
                msgIdNetworkSetNodeAddr0ResponseDev[msg.ID & 0x1f] = true;
            }

            // 3rd Attempt : Check whether a device responds on address zero

            if (DeviceOnAddressZero())
                retList.Add(0);

            // Copy the result of Message 1 and 2 to the output list
            retList.AddRange(msgIdNetworkSetNodeAddr0ResponseDev.Keys);
            
            return retList;
        }

        /// <summary>
        /// Each loop pass sends a bus reset, which also empties the queue, and takes one discover
        /// reply carrying an 8-byte GUID. Collection stops after a 1500 ms silence or once more
        /// than 750 ms have passed since the start.
        /// </summary>
        public List<UInt32> CheckDevicesOnUnmanagedBus()
        {
            // Initialized Return List
            List<UInt32> retList = new List<UInt32>();

            // Dictionary for list of GUIDS
            Dictionary<UInt64, Boolean> GUIDList = new Dictionary<UInt64, Boolean>();

            DateTime Start = System.DateTime.Now;
            TPCANMsg msg = new TPCANMsg();

            while (WaitForNetworkManagementMessage(
                () =>
                {
                    SendBusReset();
                }
            , CanNetworkManagementIds.HE_CAN_MSG_ID_NETWORK_DISCOVER, 0xFFFFFFFF, ref msg) == true)
            {
                using (MemoryStream ms = new MemoryStream(msg.DATA))
                {
                    BinaryReader reader = new BinaryReader(ms);
                    GUIDList[reader.ReadUInt64()] = true;
                }
                // The elapsed time is checked only after a reply is handled, so a pass still
                // waiting for a reply can run past 750 ms.
                if ((DateTime.Now - Start).TotalMilliseconds > 750)
                {
                    break;
                }
            }

            // Sorting makes the address assignment depend only on the GUID values: GUIDs 0x20 and
            // 0x10 become addresses 1 for 0x10 and 2 for 0x20.
            List<UInt64> sl = GUIDList.Keys.ToList();
            sl.Sort();

            for (int i = 0; i < sl.Count; i++)
            {
                SetDeviceAddress((UInt32)(i + 1), sl[i]);
                // The address is listed whether or not SetDeviceAddress could send its frame.
                retList.Add((UInt32)(i + 1));
            }

            return retList;
        }
        #endregion






        #region Heartbeat Generation

        /// <summary>
        /// The first heartbeat goes out 10 s after start, then every 10 s on a thread-pool thread.
        /// Calling it while the timer is running does nothing.
        /// </summary>
        public void StartHeartbeat()
        {
            if (HeartbeatTimerRunning == false)
            {
                HeartbeatTimer = new System.Threading.Timer(HeartbeatTimerExpired , null, 10000, 10000);               
                HeartbeatTimerRunning = true;
            }
        }

        /// <summary>
        /// Clearing the flag allows StartHeartbeat to create a new timer later; calling it without
        /// a timer does nothing.
        /// </summary>
        public void StopHeartbeat()
        {
            if (HeartbeatTimer != null)
            {
                HeartbeatTimer.Dispose();
                HeartbeatTimerRunning = false;
            }
        }

        /// <summary>
        /// Runs on the timer thread and sends through SendMessage's lock.
        /// </summary>
        private void HeartbeatTimerExpired(object state)
        {
            HeartbeatCounter++;

            TPCANMsg msg = new TPCANMsg();
            msg.ID = (UInt32)CanNetworkManagementIds.HE_CAN_MSG_ID_NETWORK_HEARTBEAT;
            msg.LEN = 8;
            msg.MSGTYPE = TPCANMessageType.PCAN_MESSAGE_EXTENDED; 

            msg.DATA = new byte[8];
            // The counter is written little-endian: a value of 0x00010203 gives bytes 03 02 01 00,
            // and the last four bytes are zero.
            msg.DATA[0] = (byte)(HeartbeatCounter & 0xff);
            msg.DATA[1] = (byte)((HeartbeatCounter >> 8) & 0xff);
            msg.DATA[2] = (byte)((HeartbeatCounter >> 16) & 0xff);
            msg.DATA[3] = (byte)((HeartbeatCounter >> 24) & 0xff);
            msg.DATA[4] = 0;
            msg.DATA[5] = 0;
            msg.DATA[6] = 0;
            msg.DATA[7] = 0;
            
            SendMessage(msg);

        }
        #endregion

    }
}
