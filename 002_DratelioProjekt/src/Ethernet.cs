/*
 * Talks to devices over Ethernet in two ways: EthernetParaInterface reads and writes parameter
 * values over one TCP connection, and EthernetDeviceFinder discovers devices by UDP broadcast. For
 * parameters, Connect must succeed first to open DevStream. The public ReadFromDevice and
 * WriteToDevice overloads route to string or typed helpers. Each helper builds one or more request
 * telegrams and passes each through ETH_ReportAustauschen, which sends the request and reads back
 * one fixed-size reply. Reads decode the reply bytes into the Parameter's _Data slots, and the
 * syncObject lock keeps telegrams on the shared stream and the runID sequence from interleaving.
 * Discovery starts a background worker that listens on a UDP socket, sends one broadcast request,
 * collects 72-byte replies until the network stays quiet, and hands the list back to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Net;
using System.Net.Sockets;
using System.ComponentModel;
using System.IO;
using System.Threading;
using Entangled;
using TALTEDEX.Interface.Forms;

namespace TALTEDEX.Interface
{
    /// <summary>
    /// Reads and writes need a prior successful Connect, since only Connect sets DevStream;
    /// Disconnect closes the client and the stream again.
    /// </summary>
    internal class EthernetParaInterface : ParaInterface
    {
        /// <summary>
        /// The three 16-bit fields follow the 12-byte telegram header in this order;
        /// ETH_ReportAustauschen writes and reads them field by field with BinaryWriter and
        /// BinaryReader rather than marshalling the class.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 6, Pack = 1)]
        private class Parameter_InfoHeader
        {
            public UInt16 ParaID;
            public UInt16 SubID;
            public UInt16 Count;
        }

        /// <summary>
        /// Written into the telegram's Command ID field as a 32-bit value.
        /// </summary>
        private enum PARA_CMD
        {
            READ_PARAMETER_DATA = 6,
            WRITE_PARAMETER_DATA = 7
        }

        #region Constants
        /// <summary>
        /// Payload bytes per telegram: every reply is read as 18 header bytes plus 248 payload
        /// bytes, and every write sends exactly 248 payload bytes.
        /// </summary>
        private const int ETH_DATA_SIZE = 248;
        /// <summary>
        /// TCP port used by Connect.
        /// </summary>
        private const short ETH_PORT = 2905;
        /// <summary>
        /// Milliseconds, used both as the limit for the connect wait and as the socket send and
        /// receive timeout, so a silent device makes an exchange fail after about two seconds.
        /// </summary>
        private const int ETH_WAIT_TIMEOUT = 2000;
        #endregion

        #region Variables

        /// <summary>
        /// Every method that calls ETH_ReportAustauschen takes this lock, so one request and reply
        /// pair finishes before the next one starts on the shared stream.
        /// </summary>
        private object syncObject;
        /// <summary>
        /// Only passed along in the DeviceRemoved event arguments.
        /// </summary>
        internal Device Device;
        private IPEndPoint DevEndPoint;
        /// <summary>
        /// Target of Connect; it must be set, by the constructor or directly, before Connect or
        /// Address is used.
        /// </summary>
        public System.Net.IPAddress DevIP;
        /// <summary>
        /// Null until Connect succeeds; an exchange attempted before that throws inside the try
        /// block of ETH_ReportAustauschen and ends in the DeviceRemoved path.
        /// </summary>
        private NetworkStream DevStream;
        private TcpClient DevClient;

        #endregion

        #region Events

        /// <summary>
        /// Raised with a DeviceEventArg carrying index 0 whenever an exchange throws, for example
        /// on a receive timeout or a closed connection.
        /// </summary>
        public event EventHandler DeviceRemoved;

        /// <summary>
        /// Raised after a block read and after each single string read, but not after a single
        /// typed read.
        /// </summary>
        public event EventHandler ParameterRead; 

        /// <summary>
        /// Raised only by the two ETH_ParameterSchreiben overloads that take string values, whether
        /// or not their telegrams succeeded.
        /// </summary>
        public event EventHandler ParameterWritten;

        #endregion

        /// <summary>
        /// Sequence number written into each request; it grows by one per exchange, on success and
        /// on failure alike.
        /// </summary>
        int runID = 0;

        #region Constructor

        public EthernetParaInterface()
        {
            syncObject = new object();
        }

        public EthernetParaInterface(IPAddress DeviceIP)
        {
            syncObject = new object();

            DevIP = DeviceIP;
        }

        #endregion

        #region Communication

        /// <summary>
        /// Erzeugt ein generisches Telgramm für das ETH-Pplus Protocoll und verschickt es direkt als Datenpaket 
        /// </summary>
        /// <param name="CMD">Der generische CMD Code für das Parameter Protocol V2</param>
        /// <param name="header">Nutzdatenheader</param>
        /// <param name="data">Nutzdaten</param>
        /// <param name="data_size">Größe der Nutzdaten</param>
        private bool ETH_ReportAustauschen(Int32 CMD, ref Parameter_InfoHeader header, ref Byte[] data, Byte data_size)
        {
            // The result is true only when a complete reply of 266 bytes arrived.
            bool ret = false;
            // The request is 18 header bytes (three Int32 plus three UInt16) plus data_size
            // payload bytes; every read passes 0 and so sends a bare header.
            byte[] buffer = new byte[data_size + 18];
            byte[] cbuffer = new byte[data_size + 18];

            using (System.IO.MemoryStream mem_str = new System.IO.MemoryStream(buffer))
            {
                // BinaryWriter writes integers little-endian, which fixes the byte order of every
                // header field on the wire.
                System.IO.BinaryWriter writer = new System.IO.BinaryWriter(mem_str);

                //Write Telegram-Header
                writer.Write(0x55AAAFFE);  //Protocol Magic  
                writer.Write(CMD);  //Command ID
                writer.Write(runID); //Command Seq

                //Nutzdatenheader
                writer.Write(header.ParaID);	//Parameter ID 
                writer.Write(header.SubID);	//Sub ID 
                writer.Write(header.Count);	//Anzahl Werte

                //Nutzdaten
                writer.Write(data, 0, data_size);
            }
            try
            {
                DevStream.Write(buffer, 0, data_size + 18);

                // The reply is expected to be 18 + 248 = 266 bytes; the loop reads until that many
                // have arrived or Read returns 0 at end of stream, so a short reply leaves read
                // below 266.
                byte[] b = new byte[18 + ETH_DATA_SIZE];
                int read = 0;
                int n;
                while (read < 18 + ETH_DATA_SIZE && (n = DevStream.Read(b, read, 18 + ETH_DATA_SIZE - read)) > 0)
                    read += n;
                using (System.IO.MemoryStream mem_str = new System.IO.MemoryStream(b))
                {
                    System.IO.BinaryReader reader = new System.IO.BinaryReader(mem_str);

                    Int32 magic = reader.ReadInt32();
                    Int32 cmd = reader.ReadInt32();
                    Int32 seq = reader.ReadInt32();

                    // The reply header overwrites the caller's header object, so callers find the
                    // device's Count and SubID in the same variable they sent.
                    header.ParaID = reader.ReadUInt16();
                    header.SubID = reader.ReadUInt16();
                    header.Count = reader.ReadUInt16();

                    // data is replaced by a new 248-byte array, which is always full length
                    // because b is 266 bytes even when fewer arrived; any missing tail is left
                    // zero.
                    data = reader.ReadBytes(ETH_DATA_SIZE);
                    ret = read == 18 + ETH_DATA_SIZE;

                }
            }
            catch 
            {
                // Any exception during send or receive, including a timeout or a null DevStream,
                // still advances runID and reports the device as removed before returning false.
                this.runID++;

                if (DeviceRemoved != null)
                    DeviceRemoved(this, new DeviceEventArg(this.Device, 0));

                return false;
            }

            this.runID++;
            return ret;
        } 
        #endregion

        public bool Connect()
        {
            // An already connected client is reused; otherwise a fresh TcpClient replaces any old
            // one.
            if(DevClient != null)
                if(DevClient.Connected)
                    return true;

            DevClient = new TcpClient();
            DevEndPoint = new IPEndPoint(DevIP, ETH_PORT);

            try
            {
                DevClient.SendTimeout = ETH_WAIT_TIMEOUT;
                DevClient.ReceiveTimeout = ETH_WAIT_TIMEOUT;

                // The connect is started asynchronously so that the wait below can give up after
                // ETH_WAIT_TIMEOUT.
                IAsyncResult connectResult = DevClient.BeginConnect(DevIP, ETH_PORT, null, null);

                bool success = connectResult.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(ETH_WAIT_TIMEOUT));

                if (!success)
                {
                    // NOTE, MUST CLOSE THE SOCKET

                    DevClient.Close();
                    return false;
                }

                // The wait handle also signals when the attempt failed, so Connected is checked
                // before the stream is opened.
                if (DevClient.Connected)
                {

                    DevStream = DevClient.GetStream();

                    return true;
                }

                return false;
            }
            catch
            {
                // Exceptions raised while connecting end in false.
                return false;
            }
        }

        public bool Disconnect()
        {
            // Returns true only when an open connection was closed; when nothing is connected it
            // does nothing and returns false.
            if (DevClient != null)
            {
                if (DevClient.Connected)
                {
                    DevClient.Close();
                    DevStream.Dispose();
                    return true;
                }
            }

            return false;
        }

        #region Parameter

        public string Address
        {
            get { return "ETH: " + DevIP.ToString(); }
        }

        /// <summary>
        /// Gets the current values of the parameter 
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        public string[] ReadFromDevice(Parameter p)
        {
            // The read's success flag is discarded; a failed read leaves the data stored in p
            // unchanged, and p.Values is returned either way.
            if (p.DataType == Parameter.DataTypes.TYPE_string)
                ETH_StringParameterLesen(p);
            else
                ETH_ParameterLesen(p);
            return p.Values;
        }

        /// <summary>
        /// Gets the current value of the parameter 
        /// </summary>
        /// <param name="p"></param>
        /// <param name="SubID"></param>
        /// <returns></returns>
        public string ReadFromDevice(Parameter p, ushort SubID)
        {
            if (p.DataType == Parameter.DataTypes.TYPE_string)
                ETH_StringParameterLesen(p, SubID);
            else
                ETH_ParameterLesen(p, SubID);
            return p.Values[SubID];
        }

        /// <summary>
        /// Gets the current value of the parameter 
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="p"></param>
        /// <param name="SubID"></param>
        /// <returns></returns>
        public T ReadFromDevice<T>(Parameter p, ushort SubID)
        {
            if (p.DataType == Parameter.DataTypes.TYPE_string)
            {
                ETH_StringParameterLesen(p, SubID);
            }
            else
            {
                ETH_ParameterLesen(p, SubID);
            }
            // The stored object is cast straight to T, so for a value type T must be exactly the
            // boxed type held in the slot, otherwise an InvalidCastException is thrown; a null
            // slot gives default(T).
            if (p._Data[SubID] != null)
                return (T)p._Data[SubID];
            else
                return default(T);
        }

        /// <summary>
        /// Gets the current values of the parameter 
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="p"></param>
        /// <returns></returns>
        public T[] ReadFromDevice<T>(Parameter p)
        {
            if (p.DataType == Parameter.DataTypes.TYPE_string)
            {
                ETH_StringParameterLesen(p);
            }
            else
            {
                ETH_ParameterLesen(p);
            }
            // Every one of the AnzahlWerte slots is cast the same way, so each must hold a T; a
            // null slot with a value-type T throws.
            T[] d = new T[p.AnzahlWerte];
            for (int i = 0; i < p.AnzahlWerte; i++)
                d[i] = (T)p._Data[i];
            return d;
        }

        /// <summary>
        /// schreibt die Werte direkt aufs Gerät
        /// </summary>
        /// <param name="p"></param>
        /// <param name="values"></param>
        public bool WriteToDevice(Parameter p, string[] values)
        {
            // String parameters are written SubID by SubID as length-prefixed text; all others go
            // through the block writer.
            if (p.DataType == Parameter.DataTypes.TYPE_string)
                return ETH_StringParameterSchreiben(p, values);
            else
                return ETH_ParameterSchreiben(p, values);
        }

        /// <summary>
        /// schreibt den Wert direkt aufs Gerät
        /// </summary>
        /// <param name="p"></param>
        /// <param name="SubID"></param>
        /// <param name="value"></param>
        public bool WriteToDevice(Parameter p, UInt16 SubID, string value)
        {
            if (p.DataType == Parameter.DataTypes.TYPE_string)
                return ETH_StringParameterSchreiben(p, SubID, value);
            else
                return ETH_ParameterSchreiben(p, SubID, value);
        }

        /// <summary>
        /// schreibt die Werte direkt aufs Gerät
        /// </summary>
        /// <param name="p"></param>
        /// <param name="values"></param>
        public bool WriteToDevice<T>(Parameter p, T[] values)
        {
            // Unlike the other overloads this one does not branch on TYPE_string and always uses
            // the typed block writer.
            return ETH_ParameterSchreiben(p, values);
        }

        /// <summary>
        /// schreibt den Wert direkt aufs Gerät
        /// </summary>
        /// <param name="p"></param>
        /// <param name="SubID"></param>
        /// <param name="value"></param>
        public bool WriteToDevice<T>(Parameter p, UInt16 SubID, T value)
        {
            // For string parameters the value is sent as its ToString() text.
            if (p.DataType == Parameter.DataTypes.TYPE_string)
                return ETH_StringParameterSchreiben(p, SubID, value.ToString());
            else
                return ETH_ParameterSchreiben(p, SubID, value);
        }
        #endregion

        #region Communication to Device

        /// <summary>
        /// Liest den Wert vom Gerät und hält den Wert in dieser Klasse
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        private bool ETH_ParameterLesen(Parameter p)
        {
            lock (syncObject)
            {
                ushort parameterIndex = 0; 
                int ptr = 0;
                // Collects the raw bytes of all values before decoding; 100 values of 4 bytes need
                // 400 bytes here.
                Byte[] byteArray = new Byte[p.AnzahlWerte * Parameter.DataTypeSize(p.DataType)];

                while (parameterIndex < p.AnzahlWerte)
                {
                    Parameter_InfoHeader header = new Parameter_InfoHeader();
                    Byte[] data = new Byte[ETH_DATA_SIZE];

                    header.ParaID = p.ParaID;
                    // Each request names the full count and starts at parameterIndex; the Count in
                    // the reply says how many values the device actually returned.
                    header.Count = p.AnzahlWerte;
                    header.SubID = parameterIndex;


                    if (ETH_ReportAustauschen((Int32)PARA_CMD.READ_PARAMETER_DATA, ref header, ref data, 0) == true)
                    {
                        // UInt16.MaxValue in the reply count ends the loop early; values not
                        // received stay as zero bytes and are still decoded below.
                        if (header.Count == UInt16.MaxValue)
                        {
                            break;
                        }

                        int size = Parameter.DataTypeSize(p.DataType);
                        int count = header.Count;

                        // Clamps the reply count to the values still missing and to what fits in
                        // 248 bytes. With 4-byte values and AnzahlWerte 100 the first reply gives
                        // at most 62 values (248 / 4), leaving parameterIndex 62 and ptr 248; the
                        // second request starts at SubID 62 and takes the remaining 38.
                        if (count > p.AnzahlWerte - parameterIndex)
                            count = p.AnzahlWerte - parameterIndex;

                        if (size > 0 && count > data.Length / size)
                            count = data.Length / size;

                        if (count > 0)
                        {
                            Array.Copy(data, 0, byteArray, ptr, count * size);

                            parameterIndex += (ushort)count;
                            ptr += count * size;
                        }
                        else
                        {
                            // A reply with no values also stops the loop instead of asking again
                            // without end.
                            break;
                        }
                    }
                    else
                    {
                        // A failed exchange returns false before any slot in p._Data is changed.
                        return false;
                    }
                }

                using (System.IO.MemoryStream mem_str = new System.IO.MemoryStream(byteArray, 0, byteArray.Length))
                {
                    System.IO.BinaryReader reader = new System.IO.BinaryReader(mem_str);

                    Parameter.DataTypes dt = (Parameter.DataTypes)p.DatenTyp;

                    // All AnzahlWerte slots in p._Data are overwritten from byteArray in index
                    // order.
                    for (UInt16 i = 0; i < p.AnzahlWerte; i++)
                        p._Data[i] = Generic.ReadDataFromStream(p, reader);
                }

                // Raised while the lock is still held, so handlers run while other exchanges on
                // this interface wait.
                if (ParameterRead != null)
                    ParameterRead(this, new ParameterEventArg(p));

                return true;
            }

        }

        /// <summary>
        /// Liest den Wert vom Gerät und hält den Wert in dieser Klasse
        /// </summary>
        /// <param name="p"></param>
        /// <param name="SubID"></param>
        /// <returns></returns>
        private bool ETH_ParameterLesen(Parameter p, UInt16 SubID)
        {
            lock (syncObject)
            {
                Parameter_InfoHeader Header = new Parameter_InfoHeader();
                Byte[] data = new Byte[ETH_DATA_SIZE];

                Header.ParaID = p.ParaID;
                // Asks for exactly one value at SubID.
                Header.Count = 1;
                Header.SubID = SubID;

                if (ETH_ReportAustauschen((Int32)PARA_CMD.READ_PARAMETER_DATA, ref Header, ref data, 0) == true)
                {
                    // UInt16.MaxValue or a zero count returns false and leaves the slot unchanged;
                    // otherwise only the first value in the payload is decoded, and no
                    // ParameterRead event is raised on this path.
                    if (Header.Count == UInt16.MaxValue)
                        return false;

                    if (Header.Count > 0)
                    {
                        using (System.IO.MemoryStream mem_str = new System.IO.MemoryStream(data))
                        {
                            System.IO.BinaryReader reader = new System.IO.BinaryReader(mem_str);

                            p._Data[SubID] = Generic.ReadDataFromStream(p, reader);
                        }
                        return true;
                    }
                }
            }
            return false;
        }


        private bool ETH_StringParameterLesen(Parameter p)
        {
            // Reads SubIDs 0 to SubIDCount-1 one at a time, each under its own lock, and stops at
            // the first failure, so earlier SubIDs keep their new text while later ones keep their
            // old text.
            for (int i = 0; i < p.SubIDCount; i++)
            {
                if (!ETH_StringParameterLesen(p, (UInt16)i))
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Liest den Wert vom Gerät und hält den Wert in dieser Klasse
        /// </summary>
        /// <param name="p"></param>
        /// <param name="SubID"></param>
        /// <returns></returns>
        private bool ETH_StringParameterLesen(Parameter p, ushort SubID)
        {
            lock (syncObject)
            {
                Int32 startIndex = 0;
                string stringValue;

                Parameter_InfoHeader Header = new Parameter_InfoHeader();
                Byte[] data = new Byte[ETH_DATA_SIZE];

                // Holds up to 256 raw bytes of the length-prefixed string; unused bytes stay zero.
                Byte[] byteBuffer = new Byte[256];

                Header.ParaID = p.ParaID;
                // The string index goes in the high byte of the wire SubID and the byte offset is
                // added below; SubID 2 starts at 512, and values above 255 wrap in the 16-bit
                // cast.
                Header.Count = 254 ;
                Header.SubID = (ushort)(SubID*256);

                while (true)
                {
                    // After the first exchange Header holds the previous reply, so later requests
                    // use the reply's SubID plus the running startIndex, and the reply's Count
                    // instead of 254.
                    Header.SubID += System.Convert.ToUInt16(startIndex);

                    if (ETH_ReportAustauschen((Int32)PARA_CMD.READ_PARAMETER_DATA, ref Header, ref data, 0))
                    {
                        Int32 count = Header.Count;

                        // Copies at most 248 bytes per reply and never past the end of the
                        // 256-byte buffer.
                        if (count > data.Length)
                            count = data.Length;

                        if (count > byteBuffer.Length - startIndex)
                            count = byteBuffer.Length - startIndex;

                        if (count > 0)
                        {

                            Array.Copy(data, 0, byteBuffer, startIndex, count);

                            startIndex += count;
                        }
                        else
                        {
                            break;
                        }
                        // Only a full 248-byte reply asks for more; after one full reply the
                        // buffer has room for just 8 more bytes, so a string takes at most two
                        // exchanges.
                        if (count < ETH_DATA_SIZE)
                        {
                            break;
                        } 
                    }
                    else
                        return false;
                }

                // ReadString reads a 7-bit encoded length prefix and then that many bytes; a
                // prefix larger than the bytes left in the 256-byte buffer throws
                // EndOfStreamException.
                using (System.IO.MemoryStream mem_str = new System.IO.MemoryStream(byteBuffer))
                {
                    System.IO.BinaryReader reader = new System.IO.BinaryReader(mem_str, Encoding.GetEncoding(28591));   // ein Byte je Zeichen (ISO-8859-1)

                    stringValue = reader.ReadString();
                }

                // Only this SubID's slot changes, and ParameterRead fires once per string, so a
                // whole-parameter string read raises it once for every SubID.
                p._Data[SubID] = stringValue;

                if (ParameterRead != null)
                    ParameterRead(this, new ParameterEventArg(p));

                return true;
            }
        }

        /// <summary>
        /// schreibt den Wert direkt aufs Gerät
        /// </summary>
        /// <param name="p"></param>
        /// <param name="SubID"></param>
        /// <param name="Value"></param>
        private bool ETH_ParameterSchreiben(Parameter p, ushort SubID, string Value)
        {
            lock (syncObject)
            {
                bool ret = true;

                // Number of values that fit one 248-byte payload, e.g. 62 for 4-byte types; with
                // cycleCount fixed at 1 only a single telegram is sent.
                int valuesPerCycle = ETH_DATA_SIZE / Parameter.DataTypeSize(p.DataType);
                int sizePerCycle = valuesPerCycle * Parameter.DataTypeSize(p.DataType);
                int cycleCount = 1;

                // The MemoryStream over a fixed buffer cannot grow, so encoded data longer than
                // sizePerCycle throws NotSupportedException.
                byte[] buf = Generic.GetValueData(p, Value);

                Byte[] buffer = new Byte[cycleCount * sizePerCycle];

                using (System.IO.MemoryStream mem_str = new System.IO.MemoryStream(buffer, 0, cycleCount * sizePerCycle))
                {

                    mem_str.Write(buf, 0, buf.Length);

                    // Rewinds so that the reader below returns the bytes just written, padded with
                    // zeros up to sizePerCycle.
                    mem_str.Seek(0, System.IO.SeekOrigin.Begin);

                    for (int i = 0; i < cycleCount; i++)
                    {
                        System.IO.BinaryReader reader = new System.IO.BinaryReader(mem_str);
                        Parameter_InfoHeader header = new Parameter_InfoHeader();

                        header.ParaID = p.ParaID;
                        // Count 1 at SubID: the device is given one value from the start of the
                        // payload.
                        header.Count = 1;
                        header.SubID = SubID;

                        System.Byte[] tmp_out_data = reader.ReadBytes(sizePerCycle);

                        if (!ETH_ReportAustauschen((Int32)PARA_CMD.WRITE_PARAMETER_DATA, ref header, ref tmp_out_data, ETH_DATA_SIZE))
                        {
                            ret = false;
                        }
                    }
                }

                // Raised even if the telegram failed; the return value carries the outcome.
                if (ParameterWritten != null)
                    ParameterWritten(this, new ParameterEventArg(p));

                return ret;
            }
        }

        /// <summary>
        /// schreibt die Werte direkt aufs Gerät
        /// </summary>
        /// <param name="p"></param>
        /// <param name="Value"></param>
        private bool ETH_ParameterSchreiben(Parameter p, string[] Value)
        {
            lock (syncObject)
            {
                bool ret = true;

                int valuesPerCycle = ETH_DATA_SIZE / Parameter.DataTypeSize(p.DataType);
                int sizePerCycle = valuesPerCycle * Parameter.DataTypeSize(p.DataType);
                // Ceiling of AnzahlWerte / valuesPerCycle: 100 four-byte values at 62 per telegram
                // need 2 telegrams and a 496-byte buffer.
                int cycleCount = p.AnzahlWerte/ valuesPerCycle;
                if(p.AnzahlWerte % valuesPerCycle != 0)
                    cycleCount++;

                byte[] buf = Generic.GetValueData(p, Value);
                
                Byte[] buffer = new Byte[cycleCount * sizePerCycle];

                using (System.IO.MemoryStream mem_str = new System.IO.MemoryStream(buffer, 0, cycleCount * sizePerCycle))
                {

                    // All encoded values lie back to back; the trailing bytes of the last block
                    // stay zero.
                    mem_str.Write(buf, 0, buf.Length);

                    mem_str.Seek(0, System.IO.SeekOrigin.Begin);

                    for (int i = 0; i < cycleCount; i++)
                    {
                        // Each new reader continues from the shared stream's position, so telegram
                        // i carries the bytes from i*sizePerCycle onward.
                        System.IO.BinaryReader reader = new System.IO.BinaryReader(mem_str);
                        Parameter_InfoHeader header = new Parameter_InfoHeader();

                        header.ParaID = p.ParaID;
                        // With SubIDCount 100 and 62 values per telegram, the two telegrams carry
                        // SubID 0 with Count 62 and SubID 62 with Count 38.
                        header.Count = (ushort)Math.Min(valuesPerCycle, p.SubIDCount - i * valuesPerCycle);
                        header.SubID = (ushort)(i * valuesPerCycle);

                        System.Byte[] tmp_out_data = reader.ReadBytes(sizePerCycle);

                        // A failed telegram does not stop the loop; later blocks are still sent
                        // and the overall result becomes false.
                        if (!ETH_ReportAustauschen((Int32)PARA_CMD.WRITE_PARAMETER_DATA, ref header, ref tmp_out_data, ETH_DATA_SIZE))
                        {
                            ret = false;
                        }
                    }
                }

                if (ParameterWritten != null)
                    ParameterWritten(this, new ParameterEventArg(p));

                return ret;
            }
        }

        /// <summary>
        /// schreibt den Wert direkt aufs Gerät
        /// </summary>
        /// <param name="p"></param>
        /// <param name="SubId"></param>
        /// <param name="val"></param>
        private bool ETH_StringParameterSchreiben(Parameter p, ushort SubId, string val)
        {
            lock (syncObject)
            {
                bool ret = true;

                // Strings of 128 to 246 characters get a 2-byte length prefix and shorter ones a
                // 1-byte prefix; either way the encoded string fits one payload.
                if (val.Length > ETH_DATA_SIZE - 2)
                    val = val.Substring(0, ETH_DATA_SIZE - 2);   // 2 Bytes Länge + Text in einem Block

                // After truncation sizeOfString is at most 247, so cycleCount is always 1 and the
                // buffer is 248 bytes.
                Int32 sizeOfString = val.Length +1 ;
                Int32 valuesPerCycle = ETH_DATA_SIZE;
                Int32 sizePerCycle = valuesPerCycle * 1;
                Int32 cycleCount = sizeOfString / valuesPerCycle;
                if (sizeOfString % valuesPerCycle != 0)
                    cycleCount++;

                Byte[] buffer = new Byte[cycleCount * sizePerCycle];

                using (System.IO.MemoryStream mem_str = new System.IO.MemoryStream(buffer, 0, buffer.Length))
                {
                    System.IO.BinaryWriter writer = new System.IO.BinaryWriter(mem_str, Encoding.GetEncoding(28591));   // ein Byte je Zeichen (ISO-8859-1)

                    // Writes the 7-bit length prefix followed by the text; the rest of the 248
                    // bytes stays zero.
                    writer.Write(val);
                    writer.Flush();

                    mem_str.Seek(0, System.IO.SeekOrigin.Begin);

                    for (int i = 0; i < 1; i++)
                    {
                        Parameter_InfoHeader header = new Parameter_InfoHeader();
                        System.IO.BinaryReader reader = new System.IO.BinaryReader(mem_str);

                        header.ParaID = p.ParaID;

                        header.Count = 1;
                        // Same addressing as the string read: string index in the high byte, byte
                        // offset 0.
                        header.SubID = (ushort)(SubId*256);

                        Byte[] tmp_out_data = new Byte[ETH_DATA_SIZE];
                        Array.Copy( buffer, i*sizePerCycle, tmp_out_data, 0, sizePerCycle);

                        // No ParameterWritten event is raised on this path.
                        if (!ETH_ReportAustauschen((Int32)PARA_CMD.WRITE_PARAMETER_DATA, ref header, ref tmp_out_data, ETH_DATA_SIZE))
                        {
                            ret = false;
                        }
                    }
                }

                return ret;
            }
        }

        private bool ETH_StringParameterSchreiben(Parameter p, string[] Value)
        {
            bool ret = true;
            for (int subId = 0; subId < Value.Length; subId++)
                ret = ret & ETH_StringParameterSchreiben(p, (ushort)subId, Value[subId]);

            return ret;
        }

        /// <summary>
        /// schreibt den Wert direkt aufs Gerät
        /// </summary>
        /// <param name="p"></param>
        /// <param name="SubID"></param>
        /// <param name="val"></param>
        private bool ETH_ParameterSchreiben<T>(Parameter p, ushort SubID, T val)
        {
            lock (syncObject)
            {
                bool ret = true;

                // One 248-byte payload with the encoded value at its start and zeros after it.
                Byte[] buffer = new Byte[ETH_DATA_SIZE];

                using (System.IO.MemoryStream mem_str = new System.IO.MemoryStream(buffer, 0, ETH_DATA_SIZE))
                {
                    System.IO.BinaryWriter writer = new System.IO.BinaryWriter(mem_str);

                    Generic.WriteDataToStream(p, writer, val);

                    writer.Flush();

                    Parameter_InfoHeader header = new Parameter_InfoHeader();

                    header.ParaID = p.ParaID;
                    header.Count = 1;
                    header.SubID = SubID;

                    // The buffer is passed by ref and replaced by the reply payload, which this
                    // method does not read afterwards; no ParameterWritten event is raised.
                    if (!ETH_ReportAustauschen((Int32)PARA_CMD.WRITE_PARAMETER_DATA, ref header, ref buffer, ETH_DATA_SIZE))
                    {
                        ret = false;
                    }
                }

                return ret;
            }
        }


        /// <summary>
        /// schreibt die Werte direkt aufs Gerät
        /// </summary>
        /// <param name="p"></param>
        /// <param name="vals"></param>
        private bool ETH_ParameterSchreiben<T>(Parameter p, T[] vals)
        {
            lock (syncObject)
            {
                bool ret = true;

                // Elements beyond AnzahlWerte are ignored, and a shorter array writes only that
                // many values starting at SubID 0; an empty array sends nothing and returns true.
                int valuesToWrite = vals.Length < p.AnzahlWerte ? vals.Length : p.AnzahlWerte;
                int valuesPerCycle = ETH_DATA_SIZE / Parameter.DataTypeSize(p.DataType);
                int sizePerCycle = valuesPerCycle * Parameter.DataTypeSize(p.DataType);
                // With 4-byte values, 70 elements and AnzahlWerte 100: valuesToWrite is 70 at 62
                // per telegram, giving two telegrams, SubID 0 Count 62 and SubID 62 Count 8.
                int cycleCount = valuesToWrite / valuesPerCycle;
                if (valuesToWrite % valuesPerCycle != 0)
                    cycleCount++;

                    Byte[] buffer = new Byte[cycleCount * sizePerCycle];

                    using (System.IO.MemoryStream mem_str = new System.IO.MemoryStream(buffer, 0, buffer.Length))
                    {
                        System.IO.BinaryWriter writer = new System.IO.BinaryWriter(mem_str);

                        for (int i = 0; i < valuesToWrite; i++)
                            Generic.WriteDataToStream(p, writer, vals[i]);

                        writer.Flush();

                        for (int i = 0; i < cycleCount; i++)
                        {
                            Parameter_InfoHeader header = new Parameter_InfoHeader();
                            System.IO.BinaryReader reader = new System.IO.BinaryReader(mem_str);

                            header.ParaID = p.ParaID;
                            header.Count = (ushort)Math.Min(valuesPerCycle, valuesToWrite - i * valuesPerCycle);
                            header.SubID = (ushort)(i * valuesPerCycle);

                            Byte[] tmp_out_data = new Byte[ETH_DATA_SIZE];
                            // Each telegram gets its own zeroed 248-byte copy of block i, so the
                            // reply written back into tmp_out_data cannot disturb later blocks in
                            // buffer.
                            Array.Copy(buffer, i * sizePerCycle, tmp_out_data, 0, sizePerCycle);

                            if (!ETH_ReportAustauschen((Int32)PARA_CMD.WRITE_PARAMETER_DATA, ref header, ref tmp_out_data, ETH_DATA_SIZE))
                            {
                                ret = false;
                            }
                        }
                    }

                return ret;
            }
        }
        #endregion
    }

    /// <summary>
    /// All members are static, so each FindAvailableDevices call builds its own socket, worker and
    /// result list.
    /// </summary>
    public class EthernetDeviceFinder
    {
        /// <summary>
        /// Shared between the receive loop and OnBroadcastReply: each datagram adds a device to
        /// Members if it is valid and always signals MsgReceivedEvent so the loop posts the next
        /// receive.
        /// </summary>
        private class UdpState
        {
            public IPEndPoint IpEndPoint { get; set; }
            public UdpClient UdpClient { get; set; }
            public ThreadSafeList<EthernetDeviceInfo> Members { get; set; }
            public AutoResetEvent MsgReceivedEvent {get;set;}
        }

        /// <summary>
        /// Handed from FindAvailableDevices to the worker; the caller reads DeviceAdressList once
        /// WorkerDoneEvent is set.
        /// </summary>
        private class WorkerData
        {
            public Socket Socket {get;set;}
            public List<EthernetDeviceInfo> DeviceAdressList { get; set; }
            public AutoResetEvent WorkerDoneEvent { get; set; }
        }

        /// <summary>
        /// Filled from one 72-byte reply; IpAdress is taken from the sender's endpoint, not from
        /// the reply bytes.
        /// </summary>
        public class EthernetDeviceInfo
        {
            public IPAddress IpAdress { get; set; }
            public UInt32 ProductId { get; set; }
            public UInt32 FirmwareVersionHigh { get; set; }
            public UInt32 FirmwareVersionLow { get; set; }
            public UInt32 FirmwareChecksum { get; set; }
            public string Identification { get; set; }
            public string SerialNumber { get; set; }
        }
        /// <summary>
        /// sucht alle im Netz verfügbaren Geräte
        /// </summary>
        /// <param name="Show"></param>
        /// <returns></returns>
        public static List<EthernetDeviceInfo> FindAvailableDevices(bool Show)
        {
            // The box is only shown and disposed when Show is true.
            InfoBox box = new InfoBox("Look for devices",
                                        "Looking for devices on ",
                                        "Ethernet Network", 
                                        String.Empty,
                                        InfoBox.InfoBoxButtons.NONE,
                                        InfoBox.InfoBoxIcons.NORMAL);

            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += new DoWorkEventHandler(FindDevices_Worker);
            worker.WorkerReportsProgress = true;   //Ermöglicht Fortschrittsanzeige
            worker.WorkerSupportsCancellation = true;  //Erlaubt bei Bedarf den Abbruch
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(FindDevices_RunWorkerCompleted);

            // The socket is created before the worker starts, so the request goes out from the
            // same local port the worker listens on.
            Socket socket = CreateTransferSocket();

            WorkerData s = new WorkerData();
            s.Socket = socket;
            s.DeviceAdressList = new List<EthernetDeviceInfo>();
            s.WorkerDoneEvent = new AutoResetEvent(false);

            worker.RunWorkerAsync(s);

            if (Show)
            {
                box.Show();
                box.Update();

                box.ProgressMinValue = 0;
                box.ProgressMaxValue = 100;
            }
            // Pauses 500 ms after starting the worker; the single broadcast request is sent only
            // after this pause.
            Thread.Sleep(500);

            SendBroadcastTelegram(socket);

            // Waits at most 10 seconds; the worker fills the list only after 2.5 seconds without
            // any datagram, so on a timeout the returned list can still be empty and may be filled
            // later by the still-running worker.
            s.WorkerDoneEvent.WaitOne(10000);

            if (Show)
            {
                box.Hide();
                box.Dispose();
            }

            return s.DeviceAdressList;
        }

        /// <summary>
        /// UDP port the broadcast request is sent to; the listening side uses the socket's own port
        /// chosen at bind time.
        /// </summary>
        private static int BroadcastPort
        {
            get { return 2904; }
        }

        /// <summary>
        /// Adresse, an die die Suche gesendet wird (Vorgabe: IPAddress.Broadcast)
        /// </summary>
        public static IPAddress BroadcastAddress { get; set; } = IPAddress.Broadcast;


        private static Socket CreateTransferSocket()
        {
            string localHostname = Dns.GetHostName();
            IPHostEntry localHostEntry = Dns.GetHostEntry(localHostname);

            IPAddress localIpAdress = new IPAddress(new byte[] { 192, 168, 4, 181  });

            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            IPEndPoint endPoint = new IPEndPoint(IPAddress.Broadcast, BroadcastPort);

            // Port 0 lets the operating system pick a free local port on all interfaces; this one
            // socket both sends the request and receives the replies.
            socket.Bind(new IPEndPoint(IPAddress.Any, 0));

            // enable broadcast support
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);

            return socket;
        }

        private static void OnBroadcastReply(IAsyncResult ar)
        {

            UdpState udpState = ar.AsyncState as UdpState;
            IPEndPoint ip = udpState.IpEndPoint;
            // EndReceive replaces ip with the sender's endpoint, which becomes the device's
            // address below.
            byte[] buffer = udpState.UdpClient.EndReceive(ar, ref ip);

            // A datagram that is not exactly 72 bytes is ignored, but the event is still set so
            // the receive loop keeps listening.
            if (buffer.Length != 72)
            {
                udpState.MsgReceivedEvent.Set();
                return;
            }

            EthernetDeviceInfo Dev = new EthernetDeviceInfo();
            using (MemoryStream memStr = new MemoryStream(buffer))
            {
                using (BinaryReader br = new BinaryReader(memStr))
                {
                    // Layout: five UInt32 fields (20 bytes, little-endian), then 32 identification
                    // bytes and 20 serial-number bytes, 72 in total; segmentId is read only to
                    // move past it.
                    UInt32 segmentId = br.ReadUInt32(); // 0
                    Dev.ProductId = br.ReadUInt32(); // 4
                    Dev.FirmwareVersionHigh = br.ReadUInt32();
                    Dev.FirmwareVersionLow = br.ReadUInt32();
                    Dev.FirmwareChecksum = br.ReadUInt32();

                    byte[] identBytes = br.ReadBytes(32);
                    byte[] serialBytes = br.ReadBytes(20);

                    // A first byte of 0xFF marks an empty field, giving "unknown" for the
                    // identification and an empty serial number; otherwise bytes are taken up to
                    // the first zero byte, each mapped to the char with the same code 0 to 255.
                    if(identBytes[0] != 0xFF)
                    {
                        Dev.Identification = string.Empty;
                        for (int i = 0; i < 32; i++)
                        {
                            if (identBytes[i] == 0x00)
                                break;

                            Dev.Identification += Convert.ToChar(identBytes[i]).ToString();
                        }
                    }
                    else
                        Dev.Identification = "unknown";

                    if(serialBytes[0] != 0xFF)
                    {
                        Dev.SerialNumber = string.Empty;
                        for (int i = 0; i < 20; i++)
                        {
                            if (serialBytes[i] == 0x00)
                                break;

                            Dev.SerialNumber += Convert.ToChar(serialBytes[i]).ToString();
                        }
                    }
                    else
                        Dev.SerialNumber = string.Empty;
                }
            }
            Dev.IpAdress = ip.Address;
            // The device is added before the event is set, so it is already in the list when the
            // loop posts its next receive.
            udpState.Members.Add(Dev);
            udpState.MsgReceivedEvent.Set();
        }

        private static void SendBroadcastTelegram(Socket socket)
        {
            #region Send
            // The 4-byte request is this fixed value in the machine's byte order, as BitConverter
            // produces it.
            Byte[] sendbuf = BitConverter.GetBytes(0x22886853u);

            // Sent to BroadcastAddress, which callers can set to a directed address in place of
            // the limited broadcast default.
            IPEndPoint ep = new IPEndPoint(BroadcastAddress, BroadcastPort);


            socket.SendTo(sendbuf, ep);
            #endregion
        }

        private static ThreadSafeList<EthernetDeviceInfo> WaitForIncomingBroadcastReply(Socket socket)
        {
            ThreadSafeList<EthernetDeviceInfo> additionalDevices = new ThreadSafeList<EthernetDeviceInfo>();

            #region Recv

            
            IPEndPoint ep = (socket.LocalEndPoint as IPEndPoint);

            // Wraps the existing socket in a UdpClient so BeginReceive and EndReceive work on the
            // port the broadcast was sent from.
            UdpClient udpClient = new UdpClient { Client = socket };

            UdpState s = new UdpState();
            s.IpEndPoint = ep;
            s.UdpClient = udpClient;
            s.Members = additionalDevices;
            s.MsgReceivedEvent = new AutoResetEvent(false);
            // Posts one receive at a time and waits 2.5 seconds for it; each datagram, valid or
            // not, restarts the wait, so the loop ends only after 2.5 seconds of silence.
            while (true)
            {
                try
                {
                    udpClient.BeginReceive(OnBroadcastReply, s);
                    if(s.MsgReceivedEvent.WaitOne(2500) == false)
                        break;
                }
                catch (Exception ex)
                {
                    // Errors from BeginReceive are printed and the loop tries again.
                    Console.WriteLine(ex.ToString());
                }
            }
            #endregion

            return additionalDevices;
        }

        /// <summary>
        /// Worker Thread für Ethernetscan
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void FindDevices_Worker(object sender, DoWorkEventArgs e)
        {
            // Runs on the BackgroundWorker thread and copies the replies into the caller's list
            // before signalling WorkerDoneEvent, so the list is complete once the event is set.
            WorkerData wd = e.Argument as WorkerData;

            Socket socket = wd.Socket;

            ThreadSafeList<EthernetDeviceInfo> myDevs = WaitForIncomingBroadcastReply(socket);

            foreach (EthernetDeviceInfo x in myDevs)
                wd.DeviceAdressList.Add(x);

            wd.WorkerDoneEvent.Set();
        }

        private static void FindDevices_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {

        }
    }
}
