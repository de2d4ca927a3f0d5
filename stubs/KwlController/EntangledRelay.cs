// Stand-in fuer den Entangled-Relay-Server (vermittelt Parameterzugriffe von Clients an entfernte Geraete), den es
// hier nicht gibt. Laeuft auf dem TcpConnectionServer und der Nachrichtenkodierung der Bibliothek
// (MessageCodingStream, ParameterTunnelMessage) auf 127.0.0.1:2906 und startet mit dem Stand-in-Geraet.
// Er kennt ein Geraet: das Stand-in-Geraet mit der GUID aus Parameter 37 ([0] oberes, [1] unteres Wort).
//   Login (ohne Header)          -> Header mit der zugeteilten Client-ID + Login + Ok.
//   BindDevice(GUID)             -> Ok mit neuer BindingId; unbekannte GUID: BindingNotSuccessful.
//   BindingKeepAlive / Unbind    -> Ok; unbekanntes Binding: BindingDoesNotExist.
//   ParameterTunnelRead/Write    -> an die Parametertabelle; unbekannter Parameter beim Lesen: ParameterIdDoesNotExist
//                                   ohne Block, sonst ParamterAccessNotSuccessful mit einem ParameterAccessResult-Block.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Entangled;
using TALTEDEX.Interface;

namespace KwlStandIn
{
    /// <summary>
    /// Entangled-Relay-Server vor dem Stand-in-Geraet.
    /// </summary>
    public class EntangledRelay : IFrontEnd
    {
        const ushort ENTANGLED_PORT = 2906;

        Controller controller;
        TcpConnectionServer server;
        /// <summary>
        /// Angemeldete Verbindungen mit ihrer Client-ID.
        /// </summary>
        Dictionary<TcpConnectionServer.TcpConnectionClient, ulong> sitzungen = new Dictionary<TcpConnectionServer.TcpConnectionClient, ulong>();
        /// <summary>
        /// Bestehende Bindings: BindingId -> Geraete-GUID.
        /// </summary>
        Dictionary<uint, ulong> bindings = new Dictionary<uint, ulong>();
        ulong naechsteClientId = 1;
        uint naechsteBindingId = 1;

        public void Start(Controller c)
        {
            controller = c;
            server = new TcpConnectionServer();
            server.ServerName = "EntangledRelay";
            server.ServerAddress = IPAddress.Loopback;
            server.ServerPort = ENTANGLED_PORT;
            server.OnDataAvailable += new TcpConnectionServer.OnDataAvailableEvent(Empfangen);
            server.OnEndpointDisconnected += new TcpConnectionServer.OnEndpointDisconnectedEvent(Getrennt);
            server.Start();
        }

        public void Stop()
        {
            server.Stop();
        }

        /// <summary>
        /// GUID des Stand-in-Geraets (0, solange es nicht erreichbar ist).
        /// </summary>
        ulong GeraeteGuid()
        {
            object hi = controller.Table.Read(37, 0);
            object lo = controller.Table.Read(37, 1);
            if (hi == null || lo == null) return 0;
            return ((ulong)(uint)hi << 32) | (uint)lo;
        }

        void Getrennt(TcpConnectionServer.TcpConnectionClient client)
        {
            lock (sitzungen)
            {
                sitzungen.Remove(client);
            }
        }

        #region Empfang
        /// <summary>
        /// Liest eine Nachricht vom Stream und beantwortet sie.
        /// </summary>
        void Empfangen(TcpConnectionServer.TcpConnectionClient client, NetworkStream stream, int anzahl)
        {
            ulong clientId;
            lock (sitzungen)
            {
                if (!sitzungen.TryGetValue(client, out clientId))
                {
                    // Login: u64 UserGuid, u8 MessageType.Login, u8 0 - ohne Header
                    BinaryReader r = new BinaryReader(stream);
                    r.ReadUInt64();
                    MessageType loginTyp = (MessageType)r.ReadByte();
                    r.ReadByte();
                    if (loginTyp != MessageType.Login)
                    {
                        server.DisconnectClient(client);
                        return;
                    }
                    clientId = naechsteClientId++;
                    sitzungen[client] = clientId;
                    Senden(stream, clientId, MessageType.Login, ResultCode.Ok, s => { });
                    return;
                }
            }

            ulong guid;
            ushort laenge;
            bool mehr;
            ushort segment;
            MessageType typ;
            ResultCode ergebnis;
            MessageCodingStream.DecodeMessageHeader(stream, out guid, out laenge, out mehr, out segment);
            MessageCodingStream.DecodeMessageType(stream, out typ, out ergebnis, ref laenge);
            switch (typ)
            {
                case MessageType.BindDevice:
                case MessageType.BindingKeepAlive:
                case MessageType.UnbindDevice:
                    ulong geraet;
                    uint bindingId;
                    MessageCodingStream.DecodeBindingMessage(stream, out geraet, out bindingId);
                    Binden(stream, clientId, typ, geraet, bindingId);
                    break;
                case MessageType.ParameterTunnelReadAccess:
                case MessageType.ParameterTunnelWriteAccess:
                    ParameterTunnelMessage m = MessageCodingStream.DecodeTunnelMessage(stream, typ, laenge, false);
                    Tunneln(stream, clientId, m);
                    break;
                default:
                    new BinaryReader(stream).ReadBytes(laenge);
                    break;
            }
        }

        /// <summary>
        /// BindDevice, BindingKeepAlive und UnbindDevice.
        /// </summary>
        void Binden(NetworkStream stream, ulong clientId, MessageType typ, ulong geraet, uint bindingId)
        {
            ResultCode ergebnis = ResultCode.Ok;
            lock (bindings)
            {
                if (typ == MessageType.BindDevice)
                {
                    if (geraet != 0 && geraet == GeraeteGuid())
                    {
                        bindingId = naechsteBindingId++;
                        bindings[bindingId] = geraet;
                    }
                    else
                    {
                        ergebnis = ResultCode.BindingNotSuccessful;
                        bindingId = 0;
                    }
                }
                else if (!bindings.ContainsKey(bindingId))
                    ergebnis = ResultCode.BindingDoesNotExist;
                else if (typ == MessageType.UnbindDevice)
                    bindings.Remove(bindingId);
            }
            Senden(stream, clientId, typ, ergebnis, s => MessageCodingStream.EncodeBindingMessage(s, geraet, bindingId));
        }
        #endregion

        #region Parametertunnel
        /// <summary>
        /// Fuehrt die Bloecke eines Tunnelzugriffs an der Parametertabelle aus und antwortet mit den gelesenen Werten
        /// bzw. mit dem Ergebnis des ersten fehlgeschlagenen Blocks.
        /// </summary>
        void Tunneln(NetworkStream stream, ulong clientId, ParameterTunnelMessage m)
        {
            bool lesen = m.Type == MessageType.ParameterTunnelReadAccess;
            List<ParameterTunnelMessage.ParaDataBlock> antwort = new List<ParameterTunnelMessage.ParaDataBlock>();
            ResultCode ergebnis = ResultCode.Ok;
            lock (bindings)
            {
                if (!bindings.ContainsKey(m.BindingId))
                    ergebnis = ResultCode.BindingDoesNotExist;
            }
            lock (controller.Table.Sync)
            {
                foreach (ParameterTunnelMessage.ParaDataBlock b in m.ParaData)
                {
                    if (ergebnis != ResultCode.Ok)
                        break;
                    StandInParameter p = controller.Table.Find(b.ParaId);
                    ParameterAccessResult fehler = 0;
                    if (p == null && lesen)
                    {
                        ergebnis = ResultCode.ParameterIdDoesNotExist;
                        antwort.Clear();
                    }
                    else if (p == null)
                        fehler = ParameterAccessResult.PARA_ACCESS_RES_ParameterDoesNotExist;
                    else if (b.SubId + b.SubIdCount > p.Count)
                        fehler = ParameterAccessResult.PARA_ACCESS_RES_SubIdOutOfRange;
                    else if (lesen)
                        antwort.Add(Lesen(p, b));
                    else if (!p.Writable)
                        fehler = ParameterAccessResult.PARA_ACCESS_RES_AccessDenied;
                    else if (!Schreiben(p, b))
                        fehler = ParameterAccessResult.PARA_ACCESS_RES_ValueOutOfRange;
                    if (fehler != 0)
                    {
                        ergebnis = ResultCode.ParamterAccessNotSuccessful;
                        antwort.Clear();
                        antwort.Add(new ParameterTunnelMessage.ParaDataBlock(b.ParaId, b.SubId, 1, BitConverter.GetBytes((ushort)fehler)));
                    }
                }
            }
            ParameterTunnelMessage r = new ParameterTunnelMessage(m.Type, m.BindingId, antwort);
            Senden(stream, clientId, m.Type, ergebnis, s => MessageCodingStream.EncodeTunnelMessage(s, r));
        }

        /// <summary>
        /// Block mit SubIdCount Werten ab SubId, kodiert wie Parameter.WriteDataToStream.
        /// </summary>
        ParameterTunnelMessage.ParaDataBlock Lesen(StandInParameter p, ParameterTunnelMessage.ParaDataBlock b)
        {
            object[] werte = new object[b.SubIdCount];
            for (int i = 0; i < b.SubIdCount; i++)
                werte[i] = p.Values[b.SubId + i];
            return new ParameterTunnelMessage.ParaDataBlock(b.ParaId, b.SubId, b.SubIdCount, (Parameter.DataTypes)p.Type, werte);
        }

        /// <summary>
        /// Schreibt die Werte des Blocks (Format von Parameter.ReadDataFromStream) ab SubId in die Tabelle.
        /// </summary>
        bool Schreiben(StandInParameter p, ParameterTunnelMessage.ParaDataBlock b)
        {
            Parameter para = new Parameter(1);
            para.DatenTyp = p.Type;
            try
            {
                using (BinaryReader r = new BinaryReader(new MemoryStream(b.Data ?? new byte[0])))
                {
                    for (int i = 0; i < b.SubIdCount; i++)
                        if (!controller.Table.Write(p.Id, (ushort)(b.SubId + i), para.ReadDataFromStream(r)))
                            return false;
                }
            }
            catch (EndOfStreamException)
            {
                return false;
            }
            return true;
        }
        #endregion

        /// <summary>
        /// Sendet eine Antwort: Header (Guid = Client-ID, Laenge mit Header), Typ und Ergebnis, dann der Inhalt.
        /// </summary>
        void Senden(NetworkStream stream, ulong clientId, MessageType typ, ResultCode ergebnis, Action<Stream> inhalt)
        {
            using (MemoryStream s = new MemoryStream())
            {
                MessageCodingStream.EncodeMessageHeader(s, clientId, 0);
                MessageCodingStream.EncodeMessageType(s, typ, ergebnis);
                inhalt(s);
                ushort laenge = (ushort)s.Position;
                s.Seek(0, SeekOrigin.Begin);
                MessageCodingStream.EncodeMessageHeader(s, clientId, laenge);
                server.SendDataToEndpoint(stream, s.GetBuffer(), laenge);
            }
        }
    }
}
