/*
 * Accepts TCP connections, keeps each one in a shared client list and reports connects, incoming
 * data and disconnects through events. ServerAddress and ServerPort must be set before Start, and
 * Start must run before Stop, which uses the listener and timer that Start creates. Each accepted
 * client gets a zero-byte asynchronous read that completes when data arrives or the peer closes.
 * The read callback then hands the stream to OnDataAvailable until the receive buffer is empty,
 * and posts the next read. Every path that drops a client raises OnEndpointDisconnected, closes
 * the socket and removes the client from the list under its lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Timers;


namespace Entangled
{
    /// <summary>
    /// A Generic TCP Server Context
    /// </summary>
    public class TcpConnectionServer
    {

        /// <summary>
        /// Shared by the accept callback, read callbacks, Stop, ShowStatus and the timeout check;
        /// code that changes it locks on the list itself.
        /// </summary>
        List<TcpConnectionClient> ClientList;
        TcpListener DeviceListener;
        /// <summary>
        /// Created in Start and stopped in Stop.
        /// </summary>
        Timer ClientTimeoutTriggerTimer;

        /// <summary>
        /// One accepted connection; LastMessage starts at construction time and is moved forward by
        /// the read callback, so a client that never sends ages from the moment it connected.
        /// </summary>
        public class TcpConnectionClient
        {
            public TcpClient TcpClient { get; set; }
            public IPAddress Address { get; set; }
            public DateTime LastMessage { get; set; }
            public TcpConnectionClient()
            {
                this.LastMessage = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Handlers must read bytes from the stream, because the read callback keeps calling this
        /// event for as long as TcpClient.Available stays non-zero.
        /// </summary>
        public delegate void OnDataAvailableEvent(TcpConnectionClient Client, NetworkStream stream, int NumOfBytesAvailable);
        /// <summary>
        /// This Event is to receive data from the endpoint. Device has send data to us.
        /// </summary>
        public event OnDataAvailableEvent OnDataAvailable;

        public delegate void OnEndpointConnectedEvent(TcpConnectionClient Client);
        /// <summary>
        /// This Event is triggered by this server if a new device connects
        /// </summary>
        public event OnEndpointConnectedEvent OnEndpointConnected;

        public delegate void OnEndpointDisconnectedEvent(TcpConnectionClient Client);
        /// <summary>
        /// This Event is triggered by this server if a device disconnects
        /// </summary>
        public event OnEndpointDisconnectedEvent OnEndpointDisconnected;

        public string ServerName { get; set; }
        public IPAddress ServerAddress { get; set; }
        public ushort ServerPort { get; set; }

        /// <summary>
        /// ServerAddress and ServerPort are left unset here and are only read by Start.
        /// </summary>
        public TcpConnectionServer()
        {
            this.ServerName = "TcpConnectionServer";
            this.ClientList = new List<TcpConnectionClient>();
        }

        /// <summary>
        /// Writes status information about the connected clients to Console.Out
        /// </summary>
        public void ShowStatus()
        {
            Console.WriteLine("-------- DeviceConnectionServer -----------");
            // Holding the lock keeps accept and read callbacks from adding or removing clients
            // during the enumeration.
            lock (ClientList)
            {
                foreach (TcpConnectionClient Client in ClientList)
                {
                    Console.WriteLine(Client.Address.ToString() + " " + Client.LastMessage.ToLongDateString() + " " + Client.LastMessage.ToLongTimeString());
                }
            }
        }

        public void Start()
        {
            DeviceListener = new TcpListener(this.ServerAddress, this.ServerPort);
            DeviceListener.Start();
            // The listener is passed as async state so the callback can call EndAcceptTcpClient on
            // it.
            DeviceListener.BeginAcceptTcpClient(new AsyncCallback(OnListenerAcceptOpenConnection), DeviceListener);

            // Interval in milliseconds: 10 * 1000 gives 10 seconds.
            ClientTimeoutTriggerTimer = new System.Timers.Timer(10 * 1000); //10s
            ClientTimeoutTriggerTimer.Elapsed += new ElapsedEventHandler(ClientTimeoutTriggerTimer_Elapsed);
            ClientTimeoutTriggerTimer.Start();

            Console.WriteLine("{0} Start done",this.ServerName);
        }

        public void Stop()
        {
            // Stopping the listener ends the pending accept, which lands in the empty
            // ObjectDisposedException catch of the accept callback.
            DeviceListener.Stop();
            ClientTimeoutTriggerTimer.Stop();
            lock (ClientList)
            {
                // Kopie: die Lese-Callbacks der geschlossenen Clients entfernen sie aus der Liste
                foreach (TcpConnectionClient Client in ClientList.ToList())
                {
                    this.DisconnectClient(Client);
                }
            }
        }

        void ClientTimeoutTriggerTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The timer is stopped for the duration of a tick so ticks cannot overlap, and the
            // finally block restarts it even if the body throws.
            ClientTimeoutTriggerTimer.Stop();
            try
            {
            }
            finally
            {
                ClientTimeoutTriggerTimer.Start();
            }
        }

        /// <summary>
        /// This Method will be called asynchronously by a new client
        /// </summary>
        /// <param name="asyn"></param>
        private void OnListenerAcceptOpenConnection(IAsyncResult asyn)
        {
            TcpListener listener = asyn.AsyncState as TcpListener;
            TcpConnectionClient Client = new TcpConnectionClient();
            try
            {
                Client.TcpClient = listener.EndAcceptTcpClient(asyn);
                // The next accept is posted right after this one ends, so new clients can connect
                // while this one is still being set up.
                listener.BeginAcceptTcpClient(new AsyncCallback(OnListenerAcceptOpenConnection), DeviceListener);
                Client.Address = (Client.TcpClient.Client.RemoteEndPoint as IPEndPoint).Address;
                lock (ClientList)
                    ClientList.Add(Client);

                // Raised before the first read is posted, so handlers see the client before any
                // data for it.
                if (OnEndpointConnected != null)
                    OnEndpointConnected(Client);

                NetworkStream stream = Client.TcpClient.GetStream();
                byte[] buffer = new byte[2];
                // A read of zero bytes consumes nothing; it only signals that data or a close is
                // pending. The two-byte buffer is never filled.
                stream.BeginRead(buffer, 0, 0, new AsyncCallback(DeviceDataReceivedCallback), Client);
            }
            catch (System.IO.IOException e)
            {
                Console.WriteLine(e.Message);
                if (OnEndpointDisconnected != null)
                    OnEndpointDisconnected(Client);
                this.DisconnectClient(Client);
                lock (ClientList)
                    ClientList.Remove(Client);
            }
            catch (SocketException)
            {
                // Verbindung vor dem Accept abgebrochen: weiter auf neue Clients warten
                if (Client.TcpClient == null)
                    listener.BeginAcceptTcpClient(new AsyncCallback(OnListenerAcceptOpenConnection), DeviceListener);
            }
            catch (System.ObjectDisposedException)
            {
            }
        }


        /// <summary>
        /// This Method will be called asynchronously by connected clients
        /// </summary>
        /// <param name="asyn"></param>
        private void DeviceDataReceivedCallback(IAsyncResult asyn)
        {
            TcpConnectionClient Client = asyn.AsyncState as TcpConnectionClient;

            // A completed zero-byte read with no bytes waiting means the peer closed, e.g. a
            // graceful shutdown completes the read with Available at 0, so the client is dropped.
            if (!Client.TcpClient.Connected || Client.TcpClient.Available == 0)
            {
                if (OnEndpointDisconnected != null)
                    OnEndpointDisconnected(Client);
                this.DisconnectClient(Client);
                lock (ClientList)
                    ClientList.Remove(Client);
                return;
            }

            int NumOfBytesAvailable = 0;
            int NumOfAvailableCalls = 0;
            try
            {
                NetworkStream stream = Client.TcpClient.GetStream();
                // Any completion with data counts as activity for the timeout check.
                Client.LastMessage = DateTime.UtcNow;
                while (Client.TcpClient.Available != 0)
                {
                    // NumOfBytesAvailable and NumOfAvailableCalls only feed the log message in the
                    // general catch.
                    NumOfBytesAvailable = Client.TcpClient.Available;
                    if (OnDataAvailable != null)
                        OnDataAvailable(Client, stream, Client.TcpClient.Available);
                    NumOfAvailableCalls++;


                    // Checked after every handler call because a handler may close the client
                    // while it is handling the data.
                    if (!Client.TcpClient.Connected)
                    {
                        if (OnEndpointDisconnected != null)
                            OnEndpointDisconnected(Client);
                        this.DisconnectClient(Client);
                        lock (ClientList)
                            ClientList.Remove(Client);
                        return;
                    }
                }


                //waiting fpr new data
                byte[] buffer = new byte[2];
                // Posted only after the receive buffer is drained, so exactly one read is pending
                // per client.
                stream.BeginRead(buffer, 0, 0, new AsyncCallback(DeviceDataReceivedCallback), Client);
            }
            catch (System.IO.IOException e)
            {
                Console.WriteLine(e.Message);
                if (OnEndpointDisconnected != null)
                    OnEndpointDisconnected(Client);
                this.DisconnectClient(Client);
                lock (ClientList)
                    ClientList.Remove(Client);
            }
            // Alle anderen Exceptions
            catch (Exception e)
            {
                // Any other exception, including one thrown by an event handler, drops the client
                // like an I/O error, after logging how many bytes and handler calls were reached.
                Console.WriteLine("{3}: Exception von IP: {0} {1}Bytes {2}calls", Client.Address, NumOfBytesAvailable, NumOfAvailableCalls, this.ServerName);
                Console.WriteLine(e.Message);
                if (OnEndpointDisconnected != null)
                    OnEndpointDisconnected(Client);
                this.DisconnectClient(Client);
                lock (ClientList)
                    ClientList.Remove(Client);
            }
        }
        
        /// <summary>
        /// Only closes the socket; callers raise the event and remove the client from the list
        /// themselves.
        /// </summary>
        public void DisconnectClient(TcpConnectionClient Client)
        {
            Client.TcpClient.Close();
        }

        /// <summary>
        /// Sends the given data to a client. This Method waits until all sent.
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="data"></param>
        /// <param name="Length"></param>
        public void SendDataToEndpoint(NetworkStream stream, byte[] data, int Length)
        {
            // Writes synchronously, so the call returns only after the NetworkStream has accepted
            // all Length bytes.
            stream.Write(data, 0, Length);
            stream.Flush();
        }

        /// <summary>
        /// Call this Method every once and a while and it will close connections with are dead
        /// </summary>
        /// <param name="TimeoutInSeconds"></param>
        private void CheckClientsForConnectionTimeout(int TimeoutInSeconds)
        {
            DateTime dt = DateTime.UtcNow;
            // A client counts as timed out when more than TimeoutInSeconds have passed since
            // LastMessage, e.g. with 30 seconds a client last heard from 31 seconds ago is
            // dropped. The query is lazy and runs without the lock when ToList enumerates it.
            IEnumerable<TcpConnectionClient> disconnectedClients = from x in this.ClientList where (dt - x.LastMessage).TotalSeconds > TimeoutInSeconds select x;

            try
            {
                List<TcpConnectionClient> ls = disconnectedClients.ToList<TcpConnectionClient>();
                foreach (TcpConnectionClient Client in ls)
                {
                    Console.WriteLine("{1}: Timeout: Disconnecting Client {0}", Client.Address, this.ServerName);
                    // Each client has its own try, so one failing handler or close does not stop
                    // the others from being dropped.
                    try
                    {
                        if (OnEndpointDisconnected != null)
                            OnEndpointDisconnected(Client);
                        this.DisconnectClient(Client);
                        lock (ClientList)
                            this.ClientList.Remove(Client);
                    }
                    catch (Exception)
                    {
                        // ignored
                    }
                }
            }
            catch (System.InvalidOperationException)
            {
                //sometimes happens when the Clients are accessed parallel
                //don't care, just wait and the next check will catch them ;)
            }
        }
    }
}
