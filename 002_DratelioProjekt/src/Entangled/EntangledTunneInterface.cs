/*
 * Tunnels parameter reads and writes for one device through a TCP server. A worker thread started
 * by the constructor owns the connection state machine: it connects, logs in, binds the device and
 * then runs queued parameter jobs one at a time. Caller threads queue a job and block on its
 * event. An asynchronous read callback decodes each incoming message and passes it to a response
 * handler, which fills a shared wait object and signals it. LockObject serializes every
 * send-and-wait exchange, and a 30-second timer keeps the binding alive. Until Connect reaches
 * CONNECTED the worker takes no jobs, so callers time out with DeviceNotConnectedException.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using TALTEDEX.Interface;

namespace Entangled
{
    /// <summary>
    /// Implements a wrapper to the Taltedex device interface.
    /// Taltedex device specific exceptions are catched at this layer,
    /// Entangled transport protocol specific errors are ignored and handled within this class (un/bind request for example).
    /// </summary>
    internal class EntangledTunneInterface : ParaInterface
    {
        private IPAddress ServerIpAddress;

        /// <summary>
        /// Current connection. Each EntangledConnect replaces it, and EntangledDisconnect closes it
        /// and sets it to null, so the keep-alive timer checks it for null before use.
        /// </summary>
        private TcpClient client;
        /// <summary>
        /// Set in the finally of every decoded message, whether decoding succeeded or not; each
        /// connect creates a new instance.
        /// </summary>
        private AutoResetEvent PackedReceivedEvent;

        /// <summary>
        /// Id the server assigns on bind, refreshed by each Ok keep-alive reply. It is copied into
        /// a parameter message when the message is built, not when the worker sends it.
        /// </summary>
        private uint BindingId;

        /// <summary>
        /// Set by the constructor, but also overwritten by the GUID field of every bind, keep-alive
        /// and unbind reply the decoder reads.
        /// </summary>
        private ulong DeviceGuid;
        /// <summary>
        /// Id returned by the login reply, taken from that reply's header; it is written into the
        /// header of every later outgoing message.
        /// </summary>
        private ulong ClientId;

        /// <summary>
        /// Collects a segmented read-access reply: segment 0 starts it, later segments are
        /// appended, and the last one (more == false) passes it on and clears it.
        /// </summary>
        private ParameterTunnelMessage ParaAccessMessageBuffer = null;

        /// <summary>
        /// Created on each successful bind and disposed by BindingKeepAliveTimerDeactivate before
        /// the socket is closed.
        /// </summary>
        private Timer BindingKeepAliveTimer;

        /// <summary>
        /// Wait time to receive a response to a request sent asynchronously via TCP (ms)
        /// </summary>
        public static int ServerAccessResponseWaitTime = 1500;
        /// <summary>
        /// Wait time to receive a response to an access request via Entangled message (ms)
        /// </summary>
        public static int ParameterAccessResponseWaitTime = 3000;
        /// <summary>
        /// Number of retries for an parameter access via Entangled message
        /// </summary>
        public static int ParameterAccessNumberOfRetries = 3;

        private delegate void OnBindDeviceResponse(ResultCode ResultCode, uint BindingId);
        private delegate void OnLoginResponse(ResultCode ResultCode, ulong ClientId);
        private delegate void OnParameterWriteAccessResponse(ResultCode ResultCode, ParameterTunnelMessage Msg);
        private delegate void OnParameterReadAccessResponse(ResultCode ResultCode, ParameterTunnelMessage Msg);

        public delegate void OnDataAvailableEvent(NetworkStream stream, int NumBytesAvailable);

        public delegate void OnDisconnected();

        public delegate void OnDeviceDisconnected();

        /// <summary>
        /// Sent as the only payload of the login frame; when not assigned, it keeps all bits set.
        /// </summary>
        public ulong UserGuid = ulong.MaxValue;

        public ulong Guid { get { return DeviceGuid; } }

        /// <summary>
        /// Resolved once in the constructor; EntangledConnect connects to it on a fixed port.
        /// </summary>
        private IPAddress EntangledServerIp;
        private ushort EntangledServerPort;

        /// <summary>
        /// Passed in the DeviceRemoved event arguments when an unbind reply arrives.
        /// </summary>
        internal Device Device;

        /// <summary>
        /// Handshake between a sender and the reception thread. The handler fills ResultCode and
        /// DataBlock and then sets WaitEvent, so the waiting side reads the fields only after the
        /// event fires; the auto-reset event wakes one waiter and resets itself.
        /// </summary>
        private class ParameterAccessResponeWaitMessage
        {
            public AutoResetEvent WaitEvent { get; private set; }
            public ushort BufferIndex { get; set; }
            public byte[] Buffer { get; set; }
            public ResultCode ResultCode { get; set; }
            public List<ParameterTunnelMessage.ParaDataBlock> DataBlock { get; set; }
            public ParameterAccessResponeWaitMessage()
            {
                WaitEvent = new AutoResetEvent(false);
                // Starts empty, so an exchange that ends without a reply reports zero blocks
                // instead of null, and ReadParameter can inspect Count safely.
                DataBlock = new List<ParameterTunnelMessage.ParaDataBlock>();
            }
        }

        /// <summary>
        /// Same handshake for bind, keep-alive and unbind replies. Each message type has its own
        /// instance below, so a reply of one type cannot wake a waiter for another; these instances
        /// are kept across reconnects.
        /// </summary>
        private class BindingResponseWaitMessage
        {
            public AutoResetEvent WaitEvent { get; private set; }
            public ResultCode ResultCode { get; set; }
            public uint BindingId { get; set; }
            public BindingResponseWaitMessage()
            {
                WaitEvent = new AutoResetEvent(false);
            }
        }

        private BindingResponseWaitMessage BindDeviceResponseEvent = new BindingResponseWaitMessage();
        private BindingResponseWaitMessage BindingKeepAliveResponseEvent = new BindingResponseWaitMessage();
        private BindingResponseWaitMessage UnbindDeviceResponseEvent = new BindingResponseWaitMessage();

        private class LoginResponseWaitMessage
        {
            public AutoResetEvent WaitEvent { get; private set; }
            public ResultCode ResultCode { get; set; }
            public ulong ClientId { get; set; }
            public LoginResponseWaitMessage()
            {
                WaitEvent = new AutoResetEvent(false);
            }
        }

        LoginResponseWaitMessage LoginResponseEvent = new LoginResponseWaitMessage();


        /// <summary>
        /// This events are rised within the reception thread context.
        /// </summary>
        public event OnDataAvailableEvent OnDataAvailable;

        /// <summary>
        /// Raised on the reception thread whenever an unbind reply is decoded.
        /// </summary>
        public event EventHandler DeviceRemoved;

        /// <summary>
        /// Raised on the caller's thread by the ReadFromDevice overloads once decoding has run.
        /// </summary>
        public event EventHandler ParameterRead;

        public event EventHandler ParameterWritten;

        public event OnDisconnected OnDisconnectedEvent;

        public event OnDeviceDisconnected OnDeviceDisconnectedEvent;

        /// <summary>
        /// Internal hooks from the decoder to the response handlers; the constructor subscribes
        /// each one once.
        /// </summary>
        private event OnParameterReadAccessResponse OnParameterReadAccessResponseEvent;

        private event OnParameterWriteAccessResponse OnParameterWriteAccessResponseEvent;

        private event OnBindDeviceResponse OnBindDeviceResponseEvent;

        private event OnBindDeviceResponse OnBindingKeepAliveResponseEvent;

        private event OnBindDeviceResponse OnUnbindDeviceResponseEvent;

        private event OnLoginResponse OnLoginResponseEvent;


        /// <summary>
        /// Read blocks collected by ReadParameterEnqueue and sent together by
        /// ReadParameterQueueFlush.
        /// </summary>
        private ThreadSafeList<ParameterTunnelMessage.ParaDataBlock> ReadParameterQueue = new ThreadSafeList<ParameterTunnelMessage.ParaDataBlock>();

        private ThreadSafeList<ParameterTunnelMessage.ParaDataBlock> WriteParameterQueue = new ThreadSafeList<ParameterTunnelMessage.ParaDataBlock>();

        /// <summary>
        /// Wait object for the exchange in progress. SendParameterMessageAndWaitForResponse
        /// replaces it at the start of every attempt, and the read and write response handlers
        /// write into whichever instance is current.
        /// </summary>
        private ParameterAccessResponeWaitMessage ParameterAccessResponseWaitObject = new ParameterAccessResponeWaitMessage();

        /// <summary>
        /// Serializes send-and-wait exchanges: parameter jobs, queue flush, login, bind, unbind and
        /// keep-alive sends. Monitor locks are reentrant, so the nested locks taken from
        /// EntangledTask_ExectueJobs and ReadParameterQueueFlush do not block themselves. The
        /// reception handlers never take it, which lets them signal a sender that is waiting while
        /// holding it.
        /// </summary>
        private object LockObject = new Object();

        private bool ReconnectRequired = false;

        /// <summary>
        /// Wires each decoder event to its handler before the worker starts, so no reply can arrive
        /// unhandled. The worker starts in DISABLED and idles until Connect requests
        /// INITIAL_CONNECT. GetEntangledServerIp throws here if the configured address cannot be
        /// parsed.
        /// </summary>
        public EntangledTunneInterface(ulong Guid)
        {
            DeviceGuid = Guid;
            EntangledServerIp = GetEntangledServerIp();

            OnDataAvailable += new OnDataAvailableEvent(EntangledTunneInterface_OnDataAvailable);
            OnParameterReadAccessResponseEvent += new OnParameterReadAccessResponse(EntangledClient_OnParameterReadAccessResponseEvent);
            OnParameterWriteAccessResponseEvent += new OnParameterWriteAccessResponse(EntangledClient_OnParameterWriteAccessResponseEvent);
            OnBindDeviceResponseEvent += new OnBindDeviceResponse(EntangledClient_OnBindDeviceResponseEvent);
            OnBindingKeepAliveResponseEvent += new OnBindDeviceResponse(EntangledClient_OnBindingKeepAliveResponseEvent);
            OnUnbindDeviceResponseEvent += new OnBindDeviceResponse(EntangledClient_OnUnbindDeviceResponseEvent);
            OnLoginResponseEvent += new OnLoginResponse(EntangledClient_OnLoginResponseEvent);

            EntangledConnectionState = EntangledConnectionStates.DISABLED;
            WaitForEntangledConnected = new AutoResetEvent(false);
            ParameterTunnelMessageJobs = new ThreadSafeList<ParameterTunnelMessageJob>();
            ConnectionThread = new Thread(new ParameterizedThreadStart(EntangledTask));
            ConnectionThread.Start();

        }

        /// <summary>
        /// Runs EntangledTask; it ends on a stop request, and Connect replaces it with a new
        /// thread.
        /// </summary>
        private Thread ConnectionThread;
        /// <summary>
        /// Set by the worker when an initial connect attempt finishes, whether it succeeded or not,
        /// and when the worker stops; this ends Connect's wait.
        /// </summary>
        private AutoResetEvent WaitForEntangledConnected;

        /// <summary>
        /// One queued request with its own wait object, so each caller wakes only for its own
        /// result. Retries counts the attempts the worker may still make.
        /// </summary>
        private class ParameterTunnelMessageJob
        {
            public ParameterAccessResponeWaitMessage ParameterAccessResponeWaitMessage { get; set; }
            public ParameterTunnelMessage ParameterTunnelMessage { get; set; }
            public int Retries { get; set; }
            public ParameterTunnelMessageJob(ParameterTunnelMessage Msg)
            {
                ParameterAccessResponeWaitMessage = new ParameterAccessResponeWaitMessage();
                ParameterTunnelMessage = Msg;
                Retries = ParameterAccessNumberOfRetries;
            }
        }

        /// <summary>
        /// Callers add jobs; the worker always takes the first one and removes it only after
        /// signalling its caller.
        /// </summary>
        private ThreadSafeList<ParameterTunnelMessageJob> ParameterTunnelMessageJobs;

        /// <summary>
        /// A failed INITIAL_CONNECT falls back to DISABLED. A failure after a connection was made
        /// goes CONNECTION_ERROR, then DISCONNECTED, which retries until it succeeds. Any thread
        /// that detects a failure may set CONNECTION_ERROR.
        /// </summary>
        private enum EntangledConnectionStates
        {
            DISABLED, INITIAL_CONNECT, DISCONNECTED, CONNECTED, CONNECTION_ERROR, SHUTDOWN
        }

        private EntangledConnectionStates EntangledConnectionState;
        /// <summary>
        /// Stop request written by Disconnect and checked before the state switch on every pass. It
        /// takes effect even if another thread, such as the reception callback, overwrites
        /// EntangledConnectionState meanwhile. Its default is DISABLED, the enum's first value.
        /// </summary>
        EntangledConnectionStates ClientRequestedEntangledConnectionState;

        /// <summary>
        /// Worker loop. Each pass handles a pending stop request, then runs one step of the state
        /// machine. Exceptions do not end the thread: they are printed and move the state to
        /// DISABLED during an initial connect, or to CONNECTION_ERROR otherwise.
        /// </summary>
        private void EntangledTask(Object arg)
        {
            while (true)
            {
                try
                {
                    if (ClientRequestedEntangledConnectionState == EntangledConnectionStates.SHUTDOWN)
                    {
                        EntangledDisconnect();
                        WaitForEntangledConnected.Set();
                        // Reset before returning, so from then on Connect relies on the thread no
                        // longer being alive to know that it must start a new worker.
                        ClientRequestedEntangledConnectionState = EntangledConnectionStates.DISABLED;
                        return;
                    }
                    switch (EntangledConnectionState)
                    {
                        case EntangledConnectionStates.DISABLED:
                            /* connection is disabled, do nothing - sleep */
                            Thread.Sleep(50);
                            break;
                        case EntangledConnectionStates.INITIAL_CONNECT:
                            if (!EntangledConnect())
                                EntangledConnectionState = EntangledConnectionStates.DISABLED;
                            else
                                EntangledConnectionState = EntangledConnectionStates.CONNECTED;
                            // Set whether or not the connect succeeded, so Connect stops waiting
                            // and reads the resulting state.
                            WaitForEntangledConnected.Set();
                            break;
                        // Reconnects after a failure. Between failed attempts it pauses
                        // ParameterAccessResponseWaitTime (3000 ms by default), and it keeps
                        // retrying until it succeeds or a stop is requested.
                        case EntangledConnectionStates.DISCONNECTED:
                            /* do reconnect */
                            if (EntangledConnect())
                            {
                                EntangledConnectionState = EntangledConnectionStates.CONNECTED;
                                /* successful connect */
                            }
                            else
                                Thread.Sleep(ParameterAccessResponseWaitTime);
                            break;
                        // Reached when the reception callback, the keep-alive timer or a worker
                        // exception reports a failure. It closes the socket and stops the timer,
                        // and the next pass reconnects.
                        case EntangledConnectionStates.CONNECTION_ERROR:
                            /* enter here when error condition detected, retry connect on next conditon */
                            EntangledDisconnect();
                            EntangledConnectionState = EntangledConnectionStates.DISCONNECTED;
                            break;
                        case EntangledConnectionStates.CONNECTED:
                            // Runs at most one job per pass, so stop requests and state changes
                            // are noticed between jobs.
                            EntangledTask_ExectueJobs();
                            break;
                        // Also stops the worker when only the state, not the request field, holds
                        // SHUTDOWN.
                        case EntangledConnectionStates.SHUTDOWN:
                            EntangledDisconnect();
                            WaitForEntangledConnected.Set();
                            return;
                    }
                }
                catch (Exception x)
                {
                    Console.WriteLine(x);
                    if (EntangledConnectionState == EntangledConnectionStates.INITIAL_CONNECT)
                        EntangledConnectionState = EntangledConnectionStates.DISABLED;
                    else
                        EntangledConnectionState = EntangledConnectionStates.CONNECTION_ERROR;
                }
            }
        }


        /// <summary>
        /// Takes the first queued job without removing it, splits its message with
        /// GetMessages(1024) and sends the parts under LockObject, retrying while Retries lasts.
        /// Each failed attempt costs one retry: a send exception, or DeviceNoResponseException
        /// after 3000 ms. With the default 3 retries the job gives up after about 9000 ms, inside
        /// the caller's 12000 ms wait. If every attempt failed, the copied outcome is
        /// ParamterAccessNotSuccessful with no blocks.
        /// </summary>
        private void EntangledTask_ExectueJobs()
        {
            ParameterTunnelMessageJob job = ParameterTunnelMessageJobs.FirstOrDefault();
            if (job != null)
            {
                List<ParameterTunnelMessage> messages = job.ParameterTunnelMessage.GetMessages(1024);
                lock (LockObject)
                {
                    while (job.Retries > 0)
                    {
                        try
                        {
                            SendParameterMessageAndWaitForResponse(messages);
                            break;
                        }
                        catch
                        {
                            job.Retries--;
                            continue;
                        }
                    }
                    // Copied while still holding the lock, so no other exchange can replace the
                    // shared wait object between the last attempt and this read.
                    job.ParameterAccessResponeWaitMessage.ResultCode = ParameterAccessResponseWaitObject.ResultCode;
                    job.ParameterAccessResponeWaitMessage.DataBlock = ParameterAccessResponseWaitObject.DataBlock;
                }
                job.ParameterAccessResponeWaitMessage.WaitEvent.Set();
                // Removed only after the caller is signalled. While the job is still listed, a
                // caller that has timed out can remove it itself and throw
                // DeviceNotConnectedException.
                ParameterTunnelMessageJobs.Remove(job);
            }
            else
            {
                // Idle poll of 1 ms while connected and the queue is empty.
                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Sends every part of one request, then waits up to ParameterAccessResponseWaitTime for
        /// the wait object to be signalled. On timeout it marks the attempt unsuccessful and throws
        /// DeviceNoResponseException. The lock is reentrant when the worker or
        /// ReadParameterQueueFlush, which already hold it, call this.
        /// </summary>
        private void SendParameterMessageAndWaitForResponse(List<ParameterTunnelMessage> Msg)
        {
            /* wait for lock */
            lock (LockObject)
            {
                // A fresh object for each attempt, so an event left set on the previous instance
                // cannot end this wait early.
                ParameterAccessResponseWaitObject = new ParameterAccessResponeWaitMessage();
                /* not successful until the response says otherwise, e.g. when sending fails */
                ParameterAccessResponseWaitObject.ResultCode = ResultCode.ParamterAccessNotSuccessful;
                foreach (ParameterTunnelMessage m in Msg)
                    SendParameterTunnelMessage(m);
                /* wait for the response message */
                if (!ParameterAccessResponseWaitObject.WaitEvent.WaitOne(ParameterAccessResponseWaitTime))
                {
                    ParameterAccessResponseWaitObject.ResultCode = ResultCode.ParamterAccessNotSuccessful;
                    throw new DeviceNoResponseException();
                }
            }
        }

        /// <summary>
        /// Completion of the zero-byte BeginRead used as a data-ready notification. It calls
        /// OnDataAvailable, which decodes one message per call, until no bytes remain buffered. It
        /// then arms another zero-byte read with itself as the callback, so reception runs as one
        /// chain per connection. A completion with nothing available, or a lost connection, sets
        /// CONNECTION_ERROR for the worker to handle.
        /// </summary>
        private void DeviceDataReceivedCallback(IAsyncResult asyn)
        {
            TcpClient client = asyn.AsyncState as TcpClient;
            try
            {
                /* check for for error condition and data avaiable bytes */
                if (!(client.Connected && client.Available > 0))
                {
                    EntangledConnectionState = EntangledConnectionStates.CONNECTION_ERROR;
                    return;
                }
                NetworkStream stream = client.GetStream();
                /* client is expected to read all data in OnDataAvailableEvent */
                while ((client.Connected && client.Available > 0))
                {
                    if (OnDataAvailable != null)
                        OnDataAvailable(stream, client.Available);
                }
                /* check if client is still connected */
                if (!client.Connected)
                {
                    EntangledConnectionState = EntangledConnectionStates.CONNECTION_ERROR;
                    return;
                }
                /* continue async read - completes when data becomes available */
                byte[] sizebuffer = new byte[2];
                stream.BeginRead(sizebuffer, 0, 0, new AsyncCallback(DeviceDataReceivedCallback), client);
            }
            catch (ObjectDisposedException)
            {
                /* client closed meanwhile by EntangledDisconnect: nothing more to read */
            }
        }

        /// <summary>
        /// Decodes one message. The header gives the sender's client id, the length, the segment
        /// number and the more-segments flag; the type decode takes PackedLength by ref before the
        /// payload decode uses it. The payload goes to the response event for its type. Exceptions
        /// are printed and swallowed so the reception chain keeps running.
        /// </summary>
        private void EntangledTunneInterface_OnDataAvailable(NetworkStream stream, int NumBytesAvailable)
        {
            try
            {
                /* read all messages in stream. */
                ulong ClientId;
                ushort PackedLength;
                MessageType Type;
                ResultCode ResultCode;
                ushort segmentNumber;
                bool more;
                MessageCodingStream.DecodeMessageHeader(stream, out ClientId, out PackedLength, out more, out segmentNumber);
                MessageCodingStream.DecodeMessageType(stream, out Type, out ResultCode, ref PackedLength);

                switch (Type)
                {
                    case MessageType.ParameterTunnelReadAccess:
                        {
                            /* decode message */
                            ParameterTunnelMessage m = MessageCodingStream.DecodeTunnelMessage(stream, Type, PackedLength, false);
                            // Example: a reply split into segments 0 (more), 1 (more) and 2 (no
                            // more) fires the read event once, with all three merged. A later
                            // segment that arrives with no segment 0 before it is dropped.
                            if (segmentNumber == 0)
                                ParaAccessMessageBuffer = m;
                            else
                            {
                                /* spliced message */
                                if (ParaAccessMessageBuffer != null)
                                {
                                    ParaAccessMessageBuffer.AddMessage(m);
                                }
                            }
                            if (!more)
                            {
                                if (ParaAccessMessageBuffer != null)
                                {
                                    if (OnParameterReadAccessResponseEvent != null)
                                        OnParameterReadAccessResponseEvent(ResultCode, ParaAccessMessageBuffer);
                                    ParaAccessMessageBuffer = null;
                                }
                            }
                            break;
                        }
                    case MessageType.ParameterTunnelWriteAccess:
                        {
                            /* decode message */
                            ParameterTunnelMessage m = MessageCodingStream.DecodeTunnelMessage(stream, Type, PackedLength, false);
                            // Write replies are treated as a single message, with no segment
                            // handling.
                            if (OnParameterWriteAccessResponseEvent != null)
                                OnParameterWriteAccessResponseEvent(ResultCode, m);
                            break;
                        }
                    #region File Transfer
                    case MessageType.FileTransfer:
                        {
                            break;
                        }
                    #endregion
                    // Binding replies write DeviceGuid and BindingId directly on the reception
                    // thread, before the waiting side sees the event.
                    case MessageType.BindDevice:
                        {
                            /* response from binding request */
                            MessageCodingStream.DecodeBindingMessage(stream, out DeviceGuid, out BindingId);
                            if (OnBindDeviceResponseEvent != null)
                                OnBindDeviceResponseEvent(ResultCode, BindingId);
                            break;
                        }
                    case MessageType.BindingKeepAlive:
                        {
                            MessageCodingStream.DecodeBindingMessage(stream, out DeviceGuid, out BindingId);
                            if (OnBindingKeepAliveResponseEvent != null)
                                OnBindingKeepAliveResponseEvent(ResultCode, BindingId);
                            break;
                        }
                    case MessageType.UnbindDevice:
                        {
                            MessageCodingStream.DecodeBindingMessage(stream, out DeviceGuid, out BindingId);
                            if (OnUnbindDeviceResponseEvent != null)
                                OnUnbindDeviceResponseEvent(ResultCode, BindingId);
                            break;
                        }
                    case MessageType.Login:
                        {
                            // The login reply has no body; the client id passed on is the one
                            // decoded from its header.
                            if (OnLoginResponseEvent != null)
                                OnLoginResponseEvent(ResultCode, ClientId);
                            break;
                        }
                }
            }
            catch(Exception x)
            {
                Console.WriteLine("Entangled Client Exception!");
                Console.WriteLine(x.ToString());
            }
            finally
            {
                PackedReceivedEvent.Set();
            }
        }

        /// <summary>
        /// Reads the server address from the ENTANGLED_SERVER_IP environment variable and falls
        /// back to a built-in literal when it is unset. IPAddress.Parse throws FormatException for
        /// a value it cannot parse.
        /// </summary>
        public IPAddress GetEntangledServerIp()
        {
            return IPAddress.Parse(Environment.GetEnvironmentVariable("ENTANGLED_SERVER_IP") ?? "192.168.4.121");
        }

        /// <summary>
        /// Asks the worker for an initial connect and blocks up to ParameterAccessResponseWaitTime
        /// for the result. A connect attempt can take longer than this wait: up to 1500 ms to
        /// connect, 1500 ms for login and 3000 ms for bind. If the state is not CONNECTED when the
        /// wait ends, Connect calls Disconnect and returns false.
        /// </summary>
        public bool Connect()
        {
            // Reset first, so a signal left over from an earlier run cannot end the wait early.
            WaitForEntangledConnected.Reset();
            /* the worker ends on Disconnect: wait for it and start a new one */
            if (!ConnectionThread.IsAlive || ClientRequestedEntangledConnectionState == EntangledConnectionStates.SHUTDOWN)
            {
                // Join has no limit: if the old worker is still inside a connect attempt, this
                // blocks until the attempt returns.
                ConnectionThread.Join();
                EntangledConnectionState = ClientRequestedEntangledConnectionState = EntangledConnectionStates.DISABLED;
                ConnectionThread = new Thread(new ParameterizedThreadStart(EntangledTask));
                ConnectionThread.Start();
            }
            // Only a DISABLED worker is switched to INITIAL_CONNECT. Example: Connect on an object
            // that is already connected waits the full 3000 ms, because nothing sets the event,
            // and then returns true.
            if (EntangledConnectionState == EntangledConnectionStates.DISABLED)
                EntangledConnectionState = EntangledConnectionStates.INITIAL_CONNECT;
            WaitForEntangledConnected.WaitOne(ParameterAccessResponseWaitTime);
            if (EntangledConnectionState == EntangledConnectionStates.CONNECTED)
                return true;
            else
            {
                // On failure the worker is stopped, so it does not stay in a background retry
                // loop.
                Disconnect();
                return false;
            }
        }

        /// <summary>
        /// Opens a new TcpClient with a ServerAccessResponseWaitTime (1500 ms) connect timeout,
        /// starts the reception chain, then logs in and binds the device. Reception must be running
        /// first, because Login and BindDevice wait for replies that it decodes. Failures in these
        /// steps close the socket and return false instead of throwing.
        /// </summary>
        private bool EntangledConnect()
        {
            client = new TcpClient();

            var result = client.BeginConnect(EntangledServerIp, 2906, null, null);

            try
            {
                if (!result.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(ServerAccessResponseWaitTime), false))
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
                PackedReceivedEvent = new AutoResetEvent(false);

                /* set up async reception callback */
                NetworkStream stream = client.GetStream();
                // Zero-byte read: it moves nothing into sizebuffer and only signals that data has
                // arrived.
                byte[] sizebuffer = new byte[2];
                stream.BeginRead(sizebuffer, 0, 0, new AsyncCallback(DeviceDataReceivedCallback), client);

                // A login timeout returns false here. A refused login throws
                // DeviceAccessNotAllowedException, which the general catch below handles.
                if (!Login())
                {
                    client.Close();
                    return false;
                }

                // BindDevice throws for refused or unanswered binds and returns false for result
                // codes it does not list; both cases end in the catches below.
                if (!BindDevice(DeviceGuid))
                    throw new DeviceBindingNotSuccessfulException();

                return true;
            }
            catch (DeviceBindingNotSuccessfulException)
            {
                client.Close();
                return false;
            }
            catch
            {
                client.Close();
                return false;
            }
        }
        /// <summary>
        /// Requests a stop through both state fields and waits up to
        /// ParameterAccessResponseWaitTime for the worker to close the socket and end. If the
        /// worker is still busy after that, Disconnect returns anyway, and a later Connect joins
        /// the thread with no limit.
        /// </summary>
        public void Disconnect()
        {
            WaitForEntangledConnected.Reset();
            EntangledConnectionState = EntangledConnectionStates.SHUTDOWN;
            ClientRequestedEntangledConnectionState = EntangledConnectionStates.SHUTDOWN;
            ConnectionThread.Join(ParameterAccessResponseWaitTime);
        }
        /// <summary>
        /// Stops the keep-alive timer first, waiting for a tick in progress, so that the tick
        /// finishes before the client is closed and set to null.
        /// </summary>
        private void EntangledDisconnect()
        {
            BindingKeepAliveTimerDeactivate();
            if (client != null)
            {
                client.Close();
                client = null;
            }
        }

        /// <summary>
        /// Example: 0x0001000200030004 gives 0001-0002-0003-0004. The most significant group comes
        /// first, and each group is padded to four hex digits.
        /// </summary>
        public string DeviceGuidString
        {
            get
            {
                ushort[] parts = new ushort[4];
                parts[0] = (ushort)((DeviceGuid >> 48) & 0xFFFF);
                parts[1] = (ushort)((DeviceGuid >> 32) & 0xFFFF);
                parts[2] = (ushort)((DeviceGuid >> 16) & 0xFFFF);
                parts[3] = (ushort)((DeviceGuid) & 0xFFFF);
                return parts[0].ToString("X4") + "-" + parts[1].ToString("X4") + "-" + parts[2].ToString("X4") + "-" + parts[3].ToString("X4");
            }
        }

        public string Address { get { return "Entangled: " + DeviceGuidString; } }

        /// <summary>
        /// Runs on the reception thread. It fills the current shared wait object and wakes the
        /// sender, which reads the fields only after waking.
        /// </summary>
        private void EntangledClient_OnParameterWriteAccessResponseEvent(ResultCode ResultCode, ParameterTunnelMessage Msg)
        {
            ParameterAccessResponseWaitObject.ResultCode = ResultCode;
            ParameterAccessResponseWaitObject.DataBlock = Msg.ParaData;
            ParameterAccessResponseWaitObject.WaitEvent.Set();
        }

        /// <summary>
        /// Called once per completed read reply, after all of its segments have been merged.
        /// </summary>
        private void EntangledClient_OnParameterReadAccessResponseEvent(ResultCode ResultCode, ParameterTunnelMessage Msg)
        {
            ParameterAccessResponseWaitObject.ResultCode = ResultCode;
            ParameterAccessResponseWaitObject.DataBlock = Msg.ParaData;
            ParameterAccessResponseWaitObject.WaitEvent.Set();
        }

        /// <summary>
        /// A read block carries no data, only the parameter id and the sub-id range.
        /// </summary>
        private ParameterTunnelMessage.ParaDataBlock GetParaDataReadBlock(Parameter p, ushort SubId, ushort SubIdCount)
        {
            return new ParameterTunnelMessage.ParaDataBlock(p.ParaID, SubId, SubIdCount, (byte[])null);
        }

        /// <summary>
        /// ParaDataBlock serializes the values using the parameter's data type.
        /// </summary>
        private ParameterTunnelMessage.ParaDataBlock GetParaDataWriteBlock(Parameter p, ushort SubId, ushort SubIdCount, object[] data)
        {
            return new ParameterTunnelMessage.ParaDataBlock(p.ParaID, SubId, SubIdCount, p.DataType, data);
        }

        private ParameterTunnelMessage GetParameterTunnelReadAccessMessage(uint BindingId, List<ParameterTunnelMessage.ParaDataBlock> ReqList)
        {
            return new ParameterTunnelMessage(MessageType.ParameterTunnelReadAccess, BindingId, ReqList);
        }

        private ParameterTunnelMessage GetParameterTunnelWriteAccessMessage(uint BindingId, List<ParameterTunnelMessage.ParaDataBlock> ReqList)
        {
            return new ParameterTunnelMessage(MessageType.ParameterTunnelWriteAccess, BindingId, ReqList);
        }

        /// <summary>
        /// Encodes into a fixed 1024-byte buffer. The header is written first with length 0, then
        /// the type and payload, and the final position, which includes the header, is written back
        /// into the header in place. That rewrite relies on the header having the same encoded size
        /// for any length value. A MemoryStream over a fixed array cannot grow, so an encoding
        /// longer than 1024 bytes throws NotSupportedException. Callers pass parts from
        /// GetMessages(1024) and hold LockObject.
        /// </summary>
        private void SendParameterTunnelMessage(ParameterTunnelMessage Msg)
        {
            /* encode message */
            ushort PackedLength;
            byte[] array = new byte[1024];
            using (MemoryStream s = new MemoryStream(array))
            {
                MessageCodingStream.EncodeMessageHeader(s, ClientId, 0);
                MessageCodingStream.EncodeMessageType(s, Msg.Type, ResultCode.Ok);
                MessageCodingStream.EncodeTunnelMessage(s, Msg);

                PackedLength = (ushort)s.Position;

                s.Seek(0, SeekOrigin.Begin);

                MessageCodingStream.EncodeMessageHeader(s, ClientId, PackedLength);
            }


            NetworkStream stream = client.GetStream();
            stream.Write(array, 0, PackedLength);
            stream.Flush();
        }

        /// <summary>
        /// Queues the request for the worker and waits up to ParameterAccessResponseWaitTime ×
        /// (ParameterAccessNumberOfRetries + 1), which is 3000 × 4 = 12000 ms by default. On
        /// timeout it throws only if it can still remove the job; otherwise the worker has taken
        /// the job out after signalling it, and the result is returned.
        /// </summary>
        private ParameterAccessResponeWaitMessage SendParameterMessageToTaskAndWaitForResponse(ParameterTunnelMessage Msg)
        {
            ParameterTunnelMessageJob j = new ParameterTunnelMessageJob(Msg);
            ParameterTunnelMessageJobs.Add(j);
            /* the worker takes jobs only while connected; it needs at most the retries' wait times for one */
            if (!j.ParameterAccessResponeWaitMessage.WaitEvent.WaitOne(ParameterAccessResponseWaitTime * (ParameterAccessNumberOfRetries + 1)) && ParameterTunnelMessageJobs.Remove(j))
                throw new DeviceNotConnectedException();
            return j.ParameterAccessResponeWaitMessage;
        }

        /// <summary>
        /// Builds a one-block read request and runs it through the worker. On a non-Ok result with
        /// no blocks, only ParameterIdDoesNotExist gets its own exception. Otherwise the first
        /// block with a recognized per-block result picks the exception, and anything else ends in
        /// InvalidCodingException. Example: when every worker attempt times out, the result is
        /// ParamterAccessNotSuccessful with no blocks, which gives InvalidCodingException.
        /// </summary>
        public List<ParameterTunnelMessage.ParaDataBlock> ReadParameter(Parameter p, ushort SubId, ushort SubIdCount)
        {
            List<ParameterTunnelMessage.ParaDataBlock> reqList = new List<ParameterTunnelMessage.ParaDataBlock>();
            reqList.Add(GetParaDataReadBlock(p, SubId, SubIdCount));

            ParameterTunnelMessage m = GetParameterTunnelReadAccessMessage(this.BindingId, reqList);

            ParameterAccessResponeWaitMessage r = SendParameterMessageToTaskAndWaitForResponse(m);
            if (r.ResultCode == ResultCode.Ok)
                return r.DataBlock;
            else
            {
                if (r.DataBlock.Count == 0)
                {
                    if (r.ResultCode == ResultCode.ParameterIdDoesNotExist)
                        throw new ParameterDoesNotExistException();
                }
                else
                    foreach (ParameterTunnelMessage.ParaDataBlock block in r.DataBlock)
                    {
                        switch (block.GetParameterAccessResult())
                        {
                            case ParameterAccessResult.PARA_ACCESS_RES_ValueOutOfRange:
                                throw new ParameterValueOutOfRangeException();
                            case ParameterAccessResult.PARA_ACCESS_RES_SubIdOutOfRange:
                                throw new ParameterSubIdDoesNotExistException();
                            case ParameterAccessResult.PARA_ACCESS_RES_AccessDenied:
                                throw new ParameterAccessDeniedException();
                            case ParameterAccessResult.PARA_ACCESS_RES_ParameterDoesNotExist:
                                throw new ParameterDoesNotExistException();
                            case ParameterAccessResult.PARA_ACCESS_RES_Error:
                            case ParameterAccessResult.PARA_ACCESS_RES_BufferError:
                                throw new DeviceInternalErrorException();
                        }
                    }
                throw new InvalidCodingException();
            }

        }

        /// <summary>
        /// Same error mapping as ReadParameter, but without the empty-list case: with no blocks, or
        /// no block with a recognized result, it throws InvalidCodingException. It returns normally
        /// only on ResultCode.Ok.
        /// </summary>
        public void WriteParameter(Parameter p, ushort SubId, ushort SubIdCount, object[] data)
        {
            List<ParameterTunnelMessage.ParaDataBlock> reqList = new List<ParameterTunnelMessage.ParaDataBlock>();
            reqList.Add(GetParaDataWriteBlock(p, SubId, SubIdCount, data));

            ParameterTunnelMessage m = GetParameterTunnelWriteAccessMessage(this.BindingId, reqList);

            ParameterAccessResponeWaitMessage r = SendParameterMessageToTaskAndWaitForResponse(m);
            if (r.ResultCode == ResultCode.Ok)
                return;
            else
                foreach (ParameterTunnelMessage.ParaDataBlock block in r.DataBlock)
                {
                    switch (block.GetParameterAccessResult())
                    {
                        case ParameterAccessResult.PARA_ACCESS_RES_ValueOutOfRange:
                            throw new ParameterValueOutOfRangeException();
                        case ParameterAccessResult.PARA_ACCESS_RES_SubIdOutOfRange:
                            throw new ParameterSubIdDoesNotExistException();
                        case ParameterAccessResult.PARA_ACCESS_RES_AccessDenied:
                            throw new ParameterAccessDeniedException();
                        case ParameterAccessResult.PARA_ACCESS_RES_ParameterDoesNotExist:
                            throw new ParameterDoesNotExistException();
                        case ParameterAccessResult.PARA_ACCESS_RES_Error:
                        case ParameterAccessResult.PARA_ACCESS_RES_BufferError:
                            throw new DeviceInternalErrorException();
                    }
                }
            throw new InvalidCodingException();
        }

        /// <summary>
        /// Starts a batch by discarding requests left from an earlier batch, including one whose
        /// flush threw before clearing.
        /// </summary>
        public void ReadParameterQueueBegin()
        {
            ReadParameterQueue.Clear();
        }

        public void ReadParameterEnqueue(Parameter p, ushort SubId, ushort SubIdCount)
        {
            ReadParameterQueue.Add(GetParaDataReadBlock(p, SubId, SubIdCount));
        }

        /// <summary>
        /// Sends all queued read blocks as one request, split by GetMessages(1024). It runs on the
        /// caller's thread under LockObject instead of through the worker, so it makes a single
        /// attempt and writes straight to the current client. A timeout throws
        /// DeviceNoResponseException before the queue is cleared, which keeps the batch. Any non-Ok
        /// result throws InvalidCodingException after clearing. On success it returns the reply's
        /// blocks.
        /// </summary>
        public List<ParameterTunnelMessage.ParaDataBlock> ReadParameterQueueFlush()
        {
            List<ParameterTunnelMessage.ParaDataBlock> reqList = ReadParameterQueue.ToList();

            ParameterTunnelMessage m = GetParameterTunnelReadAccessMessage(this.BindingId, reqList);

            List<ParameterTunnelMessage> ml = m.GetMessages(1024);

            lock (LockObject)
            {
                SendParameterMessageAndWaitForResponse(ml);

                ReadParameterQueue.Clear();
                if (ParameterAccessResponseWaitObject.ResultCode != ResultCode.Ok)
                    throw new InvalidCodingException();
                return ParameterAccessResponseWaitObject.DataBlock;
            }
        }

        public void WirteParameterQueueBegin()
        {

        }

        public void WriteParameterEnqueue()
        {

        }

        public void WriteParameterQueueFlush()
        {

        }

        public void WriteParameterQeueFlushAsThread()
        {

        }
        /// <summary>
        /// Reads all sub-ids of p in one request and decodes them in order into p._Data and the
        /// result. Returns null if the read fails, the reply has other than one block, or the block
        /// is empty. A decode or cast failure partway through is swallowed. Example: with
        /// SubIDCount 4 and a failure at index 2, it returns [v0, v1, default, default] and still
        /// raises ParameterRead. For a value type T the cast is an unboxing, so T must match the
        /// runtime type ReadDataFromStream returns.
        /// </summary>
        public T[] ReadFromDevice<T>(Parameter p)
        {
            T[] result = new T[p.SubIDCount];
            try
            {
                List<ParameterTunnelMessage.ParaDataBlock> blocks;
                try
                {
                    blocks = this.ReadParameter(p, 0, p.SubIDCount);
                }
                catch
                {
                    return null;
                }
                if (blocks.Count != 1)
                    throw new Exception();

                if (blocks[0].DataLength == 0)
                    return null;

                using (MemoryStream ms = new MemoryStream(blocks[0].Data, 0, blocks[0].DataLength))
                {
                    using (BinaryReader reader = new BinaryReader(ms))
                    {
                        try
                        {
                            for (ushort i = 0; i < p.SubIDCount; i++)
                            {
                                p._Data[i] = p.ReadDataFromStream(reader);
                                result[i] = (T)p._Data[i];
                            }
                        }
                        catch { }
                    }
                }
                if (ParameterRead != null)
                    ParameterRead(this, new ParameterEventArg(p));

                return result;
            }
            catch
            {
                return null; 
            }
        }

        /// <summary>
        /// Any failure returns default(T): a failed read, a wrong block count or a decode or cast
        /// error. For value types this cannot be told apart from a real zero reading.
        /// </summary>
        public T ReadFromDevice<T>(Parameter p, ushort SubId)
        {
            T result = default(T);
            try
            {
                List<ParameterTunnelMessage.ParaDataBlock> blocks = this.ReadParameter(p, SubId, 1);
                if (blocks.Count != 1)
                    throw new Exception();

                using (MemoryStream ms = new MemoryStream(blocks[0].Data, 0, blocks[0].DataLength))
                {
                    using (BinaryReader reader = new BinaryReader(ms))
                    {
                        p._Data[SubId] = p.ReadDataFromStream(reader);
                        result = (T)p._Data[SubId];
                    }
                }
                if (ParameterRead != null)
                    ParameterRead(this, new ParameterEventArg(p));

                return result;
            }
            catch
            {
                return default(T);
            }
        }

        /// <summary>
        /// Exceptions from WriteParameter propagate, so true is the only value ever returned.
        /// </summary>
        public bool WriteToDevice<T>(Parameter p, ushort SubId, T data)
        {
            this.WriteParameter(p, SubId, 1, new object[] { data });

            return true;
        }

        /// <summary>
        /// Writes data as sub-ids 0 to data.Length - 1. The count is cast to ushort, so an array
        /// longer than 65535 wraps the count.
        /// </summary>
        public bool WriteToDevice<T>(Parameter p, T[] data)
        {
            object[] od = new object[data.Length];
            for (int i = 0; i < data.Length; i++)
                od[i] = data[i];
            this.WriteParameter(p, 0, (ushort)data.Length, od);
            return true;
        }

        /// <summary>
        /// Converts the strings to the parameter's binary form with Generic.GetValueData, then
        /// reads them back with ReadDataFromStream to get typed values for the write. Example: with
        /// SubIDCount 4 and five values, it throws SubIdNotExistExcetion naming sub-id 4.
        /// </summary>
        public bool WriteToDevice(Parameter p, string[] values)
        {
            byte[] data = Generic.GetValueData(p, values);
            int count = values.Length;
            if (count > p.SubIDCount)
                throw new SubIdNotExistExcetion(p.ParaID, (ushort)(count - 1));
            List<object> od = new List<object>();
            using (MemoryStream ms = new MemoryStream(data))
            {
                using (BinaryReader br = new BinaryReader(ms))
                {
                    for (int i = 0; i < count; i++)
                        od.Add(p.ReadDataFromStream(br));

                    this.WriteParameter(p, 0, (ushort)count, od.ToArray());
                    return true;
                }
            }
         }

        /// <summary>
        /// Rejects a SubID greater than SubIDCount, then sends the value through the same
        /// string-to-binary-to-object round trip as the array overload and writes it at SubID.
        /// </summary>
        public bool WriteToDevice(Parameter p, ushort SubID, string value)
        {
            if (SubID > p.SubIDCount)
                throw new SubIdNotExistExcetion(p.ParaID, SubID);
            byte[] data = Generic.GetValueData(p, value);
            using (MemoryStream ms = new MemoryStream(data))
            {
                using (BinaryReader br = new BinaryReader(ms))
                {
                    object od = p.ReadDataFromStream(br);
                    this.WriteParameter(p, SubID, 1, new object[] { od });
                    return true;
                }
            }
        }

        /// <summary>
        /// Like ReadFromDevice&lt;T&gt;(p), but returns p.Values, the string form of p after its
        /// data is refreshed. Here a decode error is caught by the outer handler, so any failure
        /// returns null.
        /// </summary>
        public string[] ReadFromDevice(Parameter p)
        {
            try
            {
                List<ParameterTunnelMessage.ParaDataBlock> blocks = this.ReadParameter(p, 0, p.SubIDCount);
                if (blocks.Count != 1)
                    throw new Exception();

                if (blocks[0].DataLength == 0)
                    return null;

                using (MemoryStream ms = new MemoryStream(blocks[0].Data, 0, blocks[0].DataLength))
                {
                    using (BinaryReader reader = new BinaryReader(ms))
                    {
                        for (ushort i = 0; i < p.SubIDCount; i++)
                        {
                            p._Data[i] = p.ReadDataFromStream(reader);
                        }
                        if (ParameterRead != null)
                            ParameterRead(this, new ParameterEventArg(p));
                        return p.Values;
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Unlike the other read overloads, this one lets exceptions from ReadParameter and from
        /// decoding reach the caller. A reply with other than one block throws a plain Exception.
        /// </summary>
        public string ReadFromDevice(Parameter p, ushort SubID)
        {
            List<ParameterTunnelMessage.ParaDataBlock> blocks = this.ReadParameter(p, SubID, 1);
            if (blocks.Count != 1)
                throw new Exception();
            using (MemoryStream ms = new MemoryStream(blocks[0].Data, 0, blocks[0].DataLength))
            {
                using (BinaryReader reader = new BinaryReader(ms))
                {
                    p._Data[SubID] = p.ReadDataFromStream(reader);
                    if (ParameterRead != null)
                        ParameterRead(this, new ParameterEventArg(p));
                    return p.Values[SubID];
                }
            }
        }

        /// <summary>
        /// Frames bind, keep-alive and unbind requests the way SendParameterTunnelMessage frames
        /// parameter messages: header with length 0, then the body, then the header rewritten with
        /// the final length. It takes LockObject itself, so a keep-alive send from the timer thread
        /// waits while a parameter exchange holds the lock.
        /// </summary>
        private void SendBindDeviceMessage(MessageType MsgType, ulong Guid, uint BindingId)
        {
            lock (LockObject)
            {
                ushort PackedLength;
                byte[] array = new byte[1024];
                using (MemoryStream s = new MemoryStream(array))
                {
                    MessageCodingStream.EncodeMessageHeader(s, ClientId, 0);
                    MessageCodingStream.EncodeMessageType(s, MsgType, ResultCode.Ok);
                    MessageCodingStream.EncodeBindingMessage(s, Guid, BindingId);

                    PackedLength = (ushort)s.Position;
                    s.Seek(0, SeekOrigin.Begin);

                    MessageCodingStream.EncodeMessageHeader(s, ClientId, PackedLength);
                }


                NetworkStream stream = client.GetStream();
                stream.Write(array, 0, PackedLength);
            }
        }

        /// <summary>
        /// Sends a bind with binding id 0 and waits up to 3000 ms. On Ok it stores the assigned id
        /// and starts the keep-alive timer, with a 30 s first delay and a 30 s period. No reply
        /// throws DeviceNoResponseException; BindingNotSuccessful or BindingDoesNotExist throws
        /// DeviceBindingNotSuccessfulException; ServiceAccessNotAllowed throws
        /// DeviceAccessNotAllowedException. Any other result code returns false.
        /// </summary>
        private bool BindDevice(ulong Guid)
        {
            bool result = false;

            lock (LockObject)
            {
                SendBindDeviceMessage(MessageType.BindDevice, Guid, 0);
                if (!BindDeviceResponseEvent.WaitEvent.WaitOne(ParameterAccessResponseWaitTime))
                    throw new DeviceNoResponseException();
                switch (BindDeviceResponseEvent.ResultCode)
                {
                    case ResultCode.Ok:
                        BindingId = BindDeviceResponseEvent.BindingId;
                        BindingKeepAliveTimer = new Timer(new TimerCallback(BindingKeepAliveTimerExpired), null, 30000, 30000);
                        result = true;
                        break;
                    case ResultCode.BindingNotSuccessful:
                    case ResultCode.BindingDoesNotExist:
                        throw new DeviceBindingNotSuccessfulException();
                    case ResultCode.ServiceAccessNotAllowed:
                        throw new DeviceAccessNotAllowedException();
                }
            }

            return result;
        }

        /// <summary>
        /// Stops the keep-alive timer before sending the unbind, so no tick renews the binding
        /// being released. The result of the reply wait, including a timeout, is ignored.
        /// </summary>
        private void UnbindDevice(ulong Guid, uint BindingId)
        {
            lock (LockObject)
            {
                BindingKeepAliveTimerDeactivate();
                SendBindDeviceMessage(MessageType.UnbindDevice, Guid, BindingId);
                UnbindDeviceResponseEvent.WaitEvent.WaitOne(ParameterAccessResponseWaitTime);
            }
        }

        /// <summary>
        /// Timer.Dispose(WaitHandle) signals the handle once any callback in progress has returned.
        /// The 7500 ms limit is longer than the up to 3000 ms a tick can spend waiting for its
        /// reply. With no timer it does nothing.
        /// </summary>
        private void BindingKeepAliveTimerDeactivate()
        {
            WaitHandle completed = new AutoResetEvent(false);
            if (BindingKeepAliveTimer != null)
            {
                BindingKeepAliveTimer.Dispose(completed);
                completed.WaitOne(7500);
                BindingKeepAliveTimer = null;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread every 30 s. It sends a keep-alive for the current binding
        /// and waits up to 3000 ms. A missing reply, BindingNotSuccessful or
        /// ServiceAccessNotAllowed sets CONNECTION_ERROR, so the worker reconnects and binds again.
        /// On Ok the reply's binding id replaces the stored one; other result codes change nothing.
        /// </summary>
        private void BindingKeepAliveTimerExpired(object state)
        {
            if (client == null)
                return;
            if (!client.Connected)
                return;

            SendBindDeviceMessage(MessageType.BindingKeepAlive, DeviceGuid, BindingId);
            if (!BindingKeepAliveResponseEvent.WaitEvent.WaitOne(ParameterAccessResponseWaitTime))
            {
                /* communication error enter connection error state */
                EntangledConnectionState = EntangledConnectionStates.CONNECTION_ERROR;
                return;
            }
            switch (BindingKeepAliveResponseEvent.ResultCode)
            {
                case ResultCode.Ok:
                    BindingId = BindingKeepAliveResponseEvent.BindingId;
                    /* tick */
                    break;
                case ResultCode.BindingNotSuccessful:
                    /* request to reconnect */
                    EntangledConnectionState = EntangledConnectionStates.CONNECTION_ERROR;
                    break;
                case ResultCode.ServiceAccessNotAllowed:
                    EntangledConnectionState = EntangledConnectionStates.CONNECTION_ERROR;
                    break;
            }
        }

        private void EntangledClient_OnBindDeviceResponseEvent(ResultCode ResultCode, uint BindingId)
        {
            BindDeviceResponseEvent.ResultCode = ResultCode;
            BindDeviceResponseEvent.BindingId = BindingId;
            BindDeviceResponseEvent.WaitEvent.Set();
        }

        private void EntangledClient_OnBindingKeepAliveResponseEvent(ResultCode ResultCode, uint BindingId)
        {
            BindingKeepAliveResponseEvent.ResultCode = ResultCode;
            BindingKeepAliveResponseEvent.BindingId = BindingId;
            BindingKeepAliveResponseEvent.WaitEvent.Set();
        }

        /// <summary>
        /// Besides ending the unbind wait, every unbind reply raises DeviceRemoved on the reception
        /// thread, with Device and 0 as the event arguments.
        /// </summary>
        private void EntangledClient_OnUnbindDeviceResponseEvent(ResultCode ResultCode, uint BindingId)
        {
            UnbindDeviceResponseEvent.ResultCode = ResultCode;
            UnbindDeviceResponseEvent.BindingId = BindingId;
            UnbindDeviceResponseEvent.WaitEvent.Set();
            if (DeviceRemoved != null)
                DeviceRemoved(this, new DeviceEventArg(Device, 0));
        }

        /// <summary>
        /// Unlike the other requests, the login frame has no length header. It is the 8-byte
        /// UserGuid, the message type byte and a zero byte, 10 bytes in all; BinaryWriter writes
        /// them in little-endian order, and the first PackedLength bytes of the stream's buffer are
        /// sent.
        /// </summary>
        private void SendLoginMessage()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter bw = new BinaryWriter(ms))
                {
                    bw.Write(UserGuid);
                    bw.Write((byte)MessageType.Login);
                    bw.Write((byte)0);

                    int PackedLength = (int)ms.Position;

                    ms.Seek(0, SeekOrigin.Begin);
                    NetworkStream stream = client.GetStream();
                    stream.Write(ms.GetBuffer(), 0, PackedLength);
                }
            }
        }

        /// <summary>
        /// Sends the login and waits ServerAccessResponseWaitTime (1500 ms). A timeout returns
        /// false, Ok stores the client id for later headers, and any other result code throws
        /// DeviceAccessNotAllowedException.
        /// </summary>
        private bool Login()
        {
            bool result = false;
            lock (LockObject)
            {
                SendLoginMessage();
                if (!LoginResponseEvent.WaitEvent.WaitOne(ServerAccessResponseWaitTime))
                    return false;
                switch (LoginResponseEvent.ResultCode)
                {
                    case ResultCode.Ok:
                        ClientId = LoginResponseEvent.ClientId;
                        result = true;
                        break;
                    default:
                        throw new DeviceAccessNotAllowedException();
                }
            }
            return result;
        }

        private void EntangledClient_OnLoginResponseEvent(ResultCode ResultCode, ulong ClientId)
        {
            LoginResponseEvent.ResultCode = ResultCode;
            LoginResponseEvent.ClientId = ClientId;
            LoginResponseEvent.WaitEvent.Set();
        }
    }
}
