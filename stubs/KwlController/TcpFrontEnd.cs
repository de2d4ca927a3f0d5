// Stand-in fuer die Schnittstellen eines KWL-Steuergeraets (DRATELIO KWL), das es hier nicht gibt: der gemeinsame
// Teil von EthernetPort und UsbFrontEnd, ein TCP-Server auf 127.0.0.1 mit einem Thread je Verbindung.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace KwlStandIn
{
    /// <summary>
    /// Front-end als TCP-Server: nimmt Verbindungen an und bedient jede in einem eigenen Thread.
    /// </summary>
    public abstract class TcpFrontEnd : IFrontEnd
    {
        protected Controller controller;
        TcpListener listener;
        List<TcpClient> clients = new List<TcpClient>();

        public abstract void Start(Controller c);

        public virtual void Stop()
        {
            listener.Stop();
            lock (clients)
            {
                foreach (TcpClient c in clients)
                    c.Close();
                clients.Clear();
            }
        }

        /// <summary>
        /// Nimmt ab jetzt Verbindungen auf 127.0.0.1:port an.
        /// </summary>
        protected void Horchen(Controller c, int port)
        {
            controller = c;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Thread t = new Thread(Annehmen);
            t.IsBackground = true;
            t.Start();
        }

        void Annehmen()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    lock (clients) clients.Add(client);
                    Thread t = new Thread(() => Verbunden(client));
                    t.IsBackground = true;
                    t.Start();
                }
            }
            catch (Exception)
            {
            }
        }

        void Verbunden(TcpClient client)
        {
            try
            {
                client.NoDelay = true;
                Bedienen(client.GetStream());
            }
            catch (Exception)
            {
            }
            client.Close();
            lock (clients) clients.Remove(client);
        }

        /// <summary>
        /// Bedient eine Verbindung, bis sie endet; danach wird sie geschlossen.
        /// </summary>
        protected abstract void Bedienen(NetworkStream stream);

        /// <summary>
        /// Liest genau laenge Bytes; false, wenn die Verbindung vorher endet.
        /// </summary>
        protected static bool Lesen(NetworkStream stream, byte[] puffer, int laenge)
        {
            int gelesen = 0;
            while (gelesen < laenge)
            {
                int n = stream.Read(puffer, gelesen, laenge - gelesen);
                if (n <= 0) return false;
                gelesen += n;
            }
            return true;
        }
    }
}
