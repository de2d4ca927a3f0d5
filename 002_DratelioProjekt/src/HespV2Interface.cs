using System;
using System.IO;
using System.IO.Ports;
using System.Threading;


namespace TALTEDEX.Interface
{
    /// <summary>
    /// Hesp-V2 Interface.
    /// supports hesp-V2
    /// </summary>
    class HespV2Interface : ParaInterface
    {
        #region Members
        /// <summary>
        /// serial port used to exchange data with device
        /// </summary>
        public HespSerialPort SerialPort;
        public Device Device;
        /// <summary>
        /// serial address od device
        /// </summary>
        public ushort SerialAddress;
        #endregion
        #region events
        public event EventHandler DeviceRemoved;
        public event EventHandler ParameterRead;
        public event EventHandler ParameterWritten;

        #endregion
        #region Constructor

        /// <summary>
        /// construct new device for serial address without open port
        /// you should first define SerialPort
        /// </summary>
        public HespV2Interface(HespSerialPort port, ushort Address)
        {
            this.SerialPort = port;
            this.SerialAddress = Address;
        }
        #endregion
        #region public Methods
        /// <summary>
        /// Write string to device
        /// </summary>
        /// <param name="p"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool WriteToDevice(Parameter p, string[] values)
        {
            // &= does not short-circuit, so every element is written even after a failure.
            bool success = true;
            for (int i = 0; i < values.Length; i++)
                success &= WriteToDevice(p, (ushort)i, values[i]);
            return success;
        }

        /// <summary>
        /// Schreibt ein Register in das Gerät hinein
        /// </summary>
        /// <param name="p"></param>
        /// <param name="SubID"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool WriteToDevice(Parameter p, ushort SubID, string value)
        {
            if (p.DataType == Parameter.DataTypes.TYPE_string)
                return WriteStringParameter(p, SubID, value);
            else
            {
                // At most the first 4 bytes of the encoded value are sent.
                byte[] data = Generic.GetValueData(p, value);
                HespPacket Packet = GenerateTransmitPacket(p, SubID, HespPacket.PacketType.WRITE);

                // The stream writes straight into Packet.Data, so the payload is in the packet
                // when the using block ends.
                using (MemoryStream PayLoadStream = Packet.GetDataAsStream())
                {
                    BinaryWriter PayloadWriter = new BinaryWriter(PayLoadStream);

                    for (int i = 0; i < (data.Length > 4 ? 4 : data.Length); i++)
                    {
                        PayloadWriter.Write(data[i]);
                    }

                    PayLoadStream.Seek(0, SeekOrigin.Begin);
                }

                if (SerialPort.ExchangeHeSpPacket(Packet, out Packet) == true)
                    return true;
                return false;
            }
        }

        /// <summary>
        /// read string[] from device
        /// </summary>
        /// <param name="p">parameter</param>
        /// <returns></returns>
        public string[] ReadFromDevice(Parameter p)
        {
            if (p.DataType == Parameter.DataTypes.TYPE_string)
            {
                string[] values = ReadStringParameter(p);
                // This is raised after the reads whether or not they succeeded.
                if (this.ParameterRead != null)
                    ParameterRead(this, new ParameterEventArg(p));
                return values;
            }
            else
            {
                // One read can fill several consecutive SubIDs. The index jumps past those already
                // filled, and by one when a read fails.
                for (int i = 0; i < p.SubIDCount; i++)
                {
                    ushort SubIDCount;
                    ReadFromDeviceToDataObject(p, (ushort)i, out SubIDCount);
                    if (SubIDCount > 0)
                        i += SubIDCount - 1;
                }
                if (this.ParameterRead != null)
                    ParameterRead(this, new ParameterEventArg(p));
                return p.Values;
            }
        }
        /// <summary>
        /// read string values from device
        /// </summary>
        /// <param name="p">parameter</param>
        /// <param name="SubID">SubID to read</param>
        /// <returns></returns>
        public string ReadFromDevice(Parameter p, ushort SubID)
        {
            ushort SubIDCount;
            if (p.DataType == Parameter.DataTypes.TYPE_string)
            {
                string value = ReadStringParameter(p, SubID);
                if (this.ParameterRead != null)
                    ParameterRead(this, new ParameterEventArg(p));
                return value;
            }
            else
            {
                ReadFromDeviceToDataObject(p, SubID, out SubIDCount);
                // This is raised even if the exchange failed. The returned value may then be
                // stale.
                if (this.ParameterRead != null)
                    ParameterRead(this, new ParameterEventArg(p));
                return p.Values[SubID];
            }
        }
        /// <summary>
        /// write values array to device
        /// </summary>
        /// <typeparam name="T">type of array</typeparam>
        /// <param name="p">parameter</param>
        /// <param name="values">values</param>
        /// <returns></returns>
        public bool WriteToDevice<T>(Parameter p, T[] values)
        {
            bool success = true;
            // The loop runs over p.SubIDCount, not values.Length, so values needs at least
            // SubIDCount elements. Later writes continue after a failure.
            for (int i = 0; i < p.SubIDCount; i++)
            {
                if (!WriteToDevice<T>(p, (ushort)i, values[i]))
                    success = false;
            }
            return success;
        }
        /// <summary>
        /// Schreibt ein Register in das Gerät hinein
        /// </summary>
        /// <param name="p"></param>
        /// <param name="SubID"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool WriteToDevice<T>(Parameter p, ushort SubID, T value)
        {
            if (p.DataType == Parameter.DataTypes.TYPE_string)
                return (WriteStringParameter(p, SubID, value.ToString()));
            else
            {
                HespPacket Packet = GenerateTransmitPacket(p, SubID, HespPacket.PacketType.WRITE);

                using (MemoryStream PayLoadStream = Packet.GetDataAsStream())
                {
                    BinaryWriter PayloadWriter = new BinaryWriter(PayLoadStream);

                    Generic.WriteDataToStream(p, PayloadWriter, value);
                    PayLoadStream.Seek(0, SeekOrigin.Begin);
                }

                if (SerialPort.ExchangeHeSpPacket(Packet, out Packet))
                    return true;
                return false;
            }
        }

        /// <summary>
        /// read values from device with a single SubID
        /// </summary>
        /// <typeparam name="T">value type</typeparam>
        /// <param name="p">parameter</param>
        /// <param name="SubID">SubID to read</param>
        /// <returns></returns>
        public T ReadFromDevice<T>(Parameter p, ushort SubID)
        {
            if (p.DataType == Parameter.DataTypes.TYPE_string)
                ReadStringParameter(p, SubID);
            else
            { ushort SubIDCount; ReadFromDeviceToDataObject(p, SubID, out SubIDCount); }
            if (this.ParameterRead != null)
                ParameterRead(this, new ParameterEventArg(p));
            return (T)p._Data[SubID];
        }

        /// <summary>
        /// read values from device
        /// </summary>
        /// <typeparam name="T">value type</typeparam>
        /// <param name="p">parameter</param>
        /// <returns></returns>
        public T[] ReadFromDevice<T>(Parameter p)
        {
            T[] values = new T[p.SubIDCount];
            for (int i = 0; i < p.SubIDCount; i++)
            {
                // Strings are read one SubID at a time, so the count stays 1 for them.
                ushort SubIDCount = 1;
                if (p.DataType == Parameter.DataTypes.TYPE_string)
                    ReadStringParameter(p, (ushort)i);
                else
                    ReadFromDeviceToDataObject(p, (ushort)i, out SubIDCount);
                for (int j = 0; j < SubIDCount; j++)
                {
                    // i + j stays below SubIDCount because ReadFromDeviceToDataObject caps the
                    // count at the remaining SubIDs.
                    values[i + j] = (T)p._Data[i + j];
                }
                if (SubIDCount > 0)
                    i += SubIDCount - 1;
            }
            if (this.ParameterRead != null)
                ParameterRead(this, new ParameterEventArg(p));
            return values;
        }
        #endregion
        #region private Methods

        internal class HespPacket
        {
            #region enum
            public enum PacketType : byte
            {
                READ = 0,
                WRITE = 1,
                READ_ACK = 2,
                WRITE_ACK = 3,
                READ_NAK = 4,
                WRITE_NAK = 5,
                GRANT = 6,
                CLEAR = 7
            }
            #endregion
            #region Properties

            /// <summary>
            /// type of packet: read/write or request ack/nak
            /// </summary>
            public PacketType Type { get; set; }
            /// <summary>
            /// sender address
            /// </summary>
            public ushort SenderAdr { get; set; }
            /// <summary>
            /// receiver address
            /// </summary>
            public ushort ReceiverAdr { get; set; }
            /// <summary>
            /// paramter id
            /// </summary>
            public ushort ParaId { get; set; }
            /// <summary>
            /// subid of parameter
            /// </summary>
            public ushort SubId { get; set; }
            /// <summary>
            /// datatype
            /// </summary>
            public Parameter.DataTypes DataType { get; set; }
            /// <summary>
            /// length of data content
            /// </summary>
            public uint Length { get; set; }
            /// <summary>
            /// data packet
            /// </summary>
            public byte[] Data { get; set; }
            /// <summary>
            /// Check counter
            /// </summary>
            public ushort Crc { get; set; }
            /// <summary>
            /// calculated CRC
            /// </summary>
            public ushort CalculatedCrc { get; set; }

            /// <summary>
            /// indicates if CRC Check has been passed
            /// </summary>
            public bool IsCrcCorrect
            {
                get 
                {
                    return CalculatedCrc == Crc;
                }
            }
            #endregion
            #region Constructor
            /// <summary>
            /// Constructer to set packet parameters
            /// </summary>
            public HespPacket()
            {
                // 64 bytes is the maximum payload. A WRITE with Length above 64 fails when
                // serialised.
                this.Data = new byte[64];
            }
            #endregion
            #region public Methods
            /// <summary>
            /// parses a binary reader into a Hesp packet
            /// </summary>
            /// <param name="ReceiveReader">Reader to hesp object</param>
            /// <returns></returns>
            public static HespPacket FromStream(BinaryReader ReceiveReader)
            {
                HespPacket Packet = new HespPacket();
                try
                {
                    int b1 = ReceiveReader.ReadByte();
                    int b2 = ReceiveReader.ReadUInt16();
                    b2 <<= 8;
                    b2 |= b1;

                    // The three header bytes form one 24-bit word, low byte first: bits 0-3 are
                    // the type, bits 4-13 the sender and bits 14-23 the receiver. For example,
                    // bytes 01 40 01 give 0x014001: type WRITE, sender 0, receiver 5.
                    Packet.Type = (PacketType)(b2 & 0x0F);
                    Packet.SenderAdr = (ushort)((b2 & 0x3FF0) >> 4);
                    Packet.ReceiverAdr = (ushort)((b2 & 0xFFC000) >> 14);
                    Packet.ParaId = ReceiveReader.ReadUInt16();
                    Packet.SubId = ReceiveReader.ReadUInt16();
                    // The size byte on the wire is twice the data length (see DataPacketToStream),
                    // so it is halved here. A size byte of 8 means 4 data bytes.
                    Packet.Length = (uint)ReceiveReader.ReadByte() >> 1;
                    Packet.Data = ReceiveReader.ReadBytes((int)Packet.Length);
                    Packet.Crc = ReceiveReader.ReadUInt16();
                    MemoryStream MS = ReceiveReader.BaseStream as MemoryStream;
                    MS.Seek(0, SeekOrigin.Begin);
                    // The CRC covers the 8 header bytes plus the data, counted from offset 0 of
                    // the buffer. So the packet must start at the beginning of the underlying
                    // MemoryStream.
                    Packet.CalculatedCrc = MathCrc16.Calc(0xFFFF, MS.ToArray(), 8 + Packet.Length);
                }

                catch
                {
                    // Any read past the end, or a base stream that is not a MemoryStream, ends up
                    // here. Different values force IsCrcCorrect to false, so the packet is dropped
                    // rather than delivered.
                    Packet.Crc = 0x00;
                    Packet.CalculatedCrc = 0x01;
                }
                return Packet;
            }
            #endregion
            #region private Methods
            /// <summary>
            /// convert packet to a memory stream
            /// </summary>
            /// <returns>memory stream object</returns>
            public MemoryStream ToStream()
            {
                return DataPacketToStream();
            }
            /// <summary>
            /// combines fields to packet
            /// </summary>
            /// <returns></returns>
            private MemoryStream DataPacketToStream()
            {
                // Packet length is data length and 8 header bytes and 2 bytes CRC
                int PacketSize = 8 + 2;
                PacketSize += (int)Length;
                // create memory stream

                byte[] packetBytes = new byte[PacketSize];
                MemoryStream packetStream = new MemoryStream(packetBytes);
                // open binary writer
                BinaryWriter bw = new BinaryWriter(packetStream);
                // build 2 command bytes from subfields
                uint tmp = ReceiverAdr;
                // This packs the header as receiver << 14 | sender << 4 | type. Each address must
                // fit in 10 bits, or it spills into the neighbouring field. For example, receiver
                // 5, sender 0 and WRITE give 0x14001.
                tmp <<= 10;
                tmp |= SenderAdr;
                tmp <<= 4;
                tmp |= (byte)Type;

                byte b1 = (byte)(tmp & 0xFF);
                // The upper 16 bits go out little-endian after the low byte, which gives the same
                // 3-byte order that FromStream expects.
                UInt16 b2 = (UInt16)(tmp >> 8);
                // write to stream
                bw.Write(b1); bw.Write(b2);// 3
                bw.Write(ParaId); bw.Write(SubId);//7
                //size is the number of data belongs to the packet header, data count and data
                byte size = (byte)(Length * 2u);
                bw.Write(size);
                // Only WRITE carries Length data bytes. Every other type sends exactly 2, which
                // matches the Length of 2 that GenerateTransmitPacket sets for READ.
                if (Type == PacketType.WRITE)
                    bw.Write(Data, 0, (int)Length);
                else
                    bw.Write(Data, 0, 2);//data length is 2 bytes

                // The CRC starts at 0xFFFF and spans everything except the 2 CRC bytes themselves.
                // It is stored in Crc, so the packet's Crc reflects the last serialisation.
                Crc = MathCrc16.Calc(0xFFFF, packetStream.ToArray(), (uint)PacketSize - 2);
                bw.Write(Crc);
                bw.Flush();
                packetStream.Seek(0, SeekOrigin.Begin);

                return packetStream;
            }
            /// <summary>
            /// get only the data portion of the packet
            /// </summary>
            /// <returns>data packet</returns>
            public MemoryStream GetDataAsStream()
            {
                return new MemoryStream(Data);
            }
            #endregion
        }
        internal class HespSerialPort
        {
            #region Members
            private System.Threading.Timer DataRxTimeout;
            public SerialPort SerialPort;
            private bool IsOpen = false;
            private bool RxPacketFault = false;
            private byte[] RxData;
            private uint RxPtr;
            private MemoryStream RxDataStream;
            private object LockObj;
            public AutoResetEvent PacketReceivedEvent;
            public const uint TimeoutDefault = 250;
            private HespPacket ReceivedPacket;
            #endregion
            #region Properties
            public string PortName
            {
                get
                {
                    return this.SerialPort.PortName;
                }
            }
            #endregion
            #region Constructor
            /// <summary>
            /// create a new instance of the port and configures it
            /// com port is open now
            /// </summary>
            /// <param name="port">com port</param>
            public HespSerialPort(string port)
            {
                LockObj = new object();
                PacketReceivedEvent = new AutoResetEvent(false);
                RxData = new byte[128];
                RxPtr = 0;
                IsOpen = false;
                OpenPort(port);
                // This replaces the 1500 ms set in OpenPort. The receive handler reads until
                // ReadByte times out, so 35 ms of line silence is what marks the end of a packet.
                this.SerialPort.ReadTimeout = 35;
            }
            #endregion
            #region public Methods
            #region Handler

            private void SerialPort_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
            {
                if (e.EventType == System.IO.Ports.SerialData.Chars)
                {
                    try
                    {

                        // This loop only ends through an exception, normally the 35 ms read
                        // timeout. Whatever has been buffered by then is parsed as one packet.
                        while (true)
                        {
                            this.RxData[this.RxPtr] = (byte)this.SerialPort.ReadByte();
                            if (this.RxPtr < 128)
                                this.RxPtr++;
                        }
                    }
                    catch (TimeoutException)
                    {

                    }
                    catch
                    { }

                    SerialPort_DataTimeout();
                }
            }
            /// <summary>
            /// Handler that is called after a timeout or from raise of Rxchar event
            /// </summary>
            private void SerialPort_DataTimeout()
            {
                // The stream wraps RxData itself, and parsing always starts at offset 0. The
                // buffer is replaced after parsing, so the next packet starts fresh at index 0.
                using (this.RxDataStream = new MemoryStream(RxData, 0, 128, true))
                {
                    BinaryWriter writer = new BinaryWriter(this.RxDataStream);

                    writer.Write(RxData);
                    BinaryReader reader = new BinaryReader(this.RxDataStream);
                    this.RxDataStream.Seek(0, SeekOrigin.Begin);
                    HespPacket Packet = HespPacket.FromStream(reader);
                    RxPtr = 0;
                    RxData = new byte[128];

                    // Packets with a bad CRC are dropped silently. The waiting exchange then times
                    // out and resends.
                    if (Packet.IsCrcCorrect)
                    {
                        // ReceivedPacket is assigned before Set, so the thread woken in
                        // ExchangeHeSpPacket sees this packet.
                        this.ReceivedPacket = Packet;
                        PacketReceivedEvent.Set();
                    }
                }
            }
            #endregion
            #region telegram generation
            /// <summary>
            /// Writes a HespPacket to device
            /// </summary>
            /// <param name="packet">packet to write</param>
            /// <returns></returns>
            public bool WritePacket(HespPacket packet)
            {
                using (MemoryStream s = packet.ToStream())
                {
                    SerialPort.Write(s.ToArray(), 0, (int)s.Length);
                }
                return true;
            }

            /// <summary>
            /// Exchangs Hesp Packet with device
            /// Tries maximum three times
            /// </summary>
            /// <param name="SendPacket"></param>
            /// <param name="ReceivePacket"></param>
            /// <returns></returns>
            public bool ExchangeHeSpPacket(HespPacket SendPacket, out HespPacket ReceivePacket)
            {
                // This serialises exchanges from all interfaces sharing this port. Only one
                // request can be waiting for ReceivedPacket at a time.
                lock (LockObj)
                {
                    ReceivePacket = null;
                    for (int i = 0; i < 3; i++)
                    {
                        // Reset before sending, so a signal left over from an earlier or late
                        // reply is not taken as the answer to this request.
                        PacketReceivedEvent.Reset();
                        WritePacket(SendPacket);

                        // There are up to 3 attempts of 500 ms each, about 1.5 s in the worst
                        // case.
                        if (PacketReceivedEvent.WaitOne(500) == true)//wait for 0.5 second
                        {
                            ReceivePacket = this.ReceivedPacket;
                            // A reply for another parameter or SubID triggers a resend. NAK
                            // replies and other types also fall through to the next attempt.
                            if (
                                (ReceivePacket.ParaId != SendPacket.ParaId)
                                || (ReceivePacket.SubId != SendPacket.SubId)
                                )
                                continue;
                            if ((SendPacket.Type == HespPacket.PacketType.READ) && (ReceivePacket.Type == HespPacket.PacketType.READ_ACK))
                                return true;
                            if ((SendPacket.Type == HespPacket.PacketType.WRITE) && (ReceivePacket.Type == HespPacket.PacketType.WRITE_ACK))
                                return true;
                        }
                    }
                    // On false, ReceivePacket may still hold the last received, non-matching
                    // packet rather than null.
                    return false;
                }
            }
            /// <summary>
            /// disposes this instance
            /// </summary>
            public void Dispose()
            {
            }
            #endregion
            #region private Methods
            /// <summary>
            /// reads a byte into the stream
            /// </summary>
            /// <param name="ReceiveWriter">stream writer to the packet stream</param>
            /// <returns>always false</returns>
            private bool ReadByteToStream(BinaryWriter ReceiveWriter)
            {
                if (this.SerialPort.BytesToRead == 0)
                {
                    return false;
                }
                int ReadData = this.SerialPort.ReadByte();
                ReceiveWriter.Write((byte)ReadData);
                return false;
            }
            /// <summary>
            /// disconnect device and close port
            /// </summary>
            public void ShutDown()
            {
                this.SerialPort.DtrEnable = false;
                this.SerialPort.Close();
                this.IsOpen = false;
            }
            /// <summary>
            /// open the port
            /// </summary>
            /// <param name="port">name of port</param>
            public void OpenPort(string port)
            {
                // A second call while open does nothing, so the DataReceived handler is never
                // attached twice.
                if (this.IsOpen == false)
                {
                    this.SerialPort = new SerialPort();
                    this.SerialPort.BaudRate = 9600;
                    this.SerialPort.DataBits = 8;
                    this.SerialPort.StopBits = StopBits.One;
                    this.SerialPort.Parity = Parity.None;
                    this.SerialPort.PortName = port;
                    this.SerialPort.ReadTimeout = 1500;
                    this.SerialPort.Open();
                    // DTR is raised only after Open succeeds. ShutDown lowers it again before
                    // closing.
                    this.SerialPort.DtrEnable = true;
                    this.IsOpen = true;
                    this.SerialPort.DataReceived += new SerialDataReceivedEventHandler(this.SerialPort_DataReceived);
                }
            }
            #endregion

            #endregion
        }
        public string Address
        {
            get
            {
                // For example, address 5 gives "Adr: 5".
                return "Adr: " + this.SerialAddress;
            }
        }
        /// <summary>
        /// generates a transmit packet
        /// </summary>
        /// <param name="p">parameter</param>
        /// <param name="SubID">subid (data object)</param>
        /// <param name="type">read or write</param>
        /// <returns>genertated packet</returns>
        HespPacket GenerateTransmitPacket(Parameter p, ushort SubID, HespPacket.PacketType type)
        {
            HespPacket Packet = new HespPacket();
            Packet.Type = type;
            // Requests are always sent with sender address 0.
            Packet.SenderAdr = 0;
            Packet.ReceiverAdr = this.SerialAddress;
            Packet.ParaId = p.ParaID;
            Packet.SubId = SubID;
            Packet.DataType = p.DataType;

            if (type == HespPacket.PacketType.READ)
            {
                Packet.Length = 2;
                using (MemoryStream DataStream = new MemoryStream(Packet.Data))
                {
                    BinaryWriter BW = new BinaryWriter(DataStream);
                    // A READ asks for as many values as fit in 32 bytes. With a 4-byte type that
                    // is 8 values, with a 2-byte type 16.
                    ushort Numbers = (ushort)(32 / Parameter.DataTypeSize(p.DataType));
                    BW.Write(Numbers);
                }
            }
            else
            {
                // A WRITE sends exactly one value of the parameter's type size. String writes
                // overwrite this later.
                Packet.Length = (ushort)Parameter.DataTypeSize(p.DataType);

            }
            return Packet;
        }

        /// <summary>
        /// wites a string to device
        /// </summary>
        /// <param name="p">parameter to write</param>
        /// <param name="SubID">subid (data object)</param>
        /// <param name="value">string value</param>
        /// <returns>is value written</returns>
        private bool WriteStringParameter(Parameter p, ushort SubID, string value)
        {

            // String SubIDs are encoded as SubID * 256 plus a character offset. For example, SubID
            // 2 at offset 0 is 512.
            for (int r = 0; r <= value.Length; r += 63)
            {
                HespPacket Packet = GenerateTransmitPacket(p, (ushort)(SubID * 256 + r), HespPacket.PacketType.WRITE);

                // length byte, text and terminating 0 have to fit into the 64 data bytes
                if (value.Length > 62)
                    value = value.Substring(0, 62);

                // The +2 covers the length prefix and the trailing byte, which is still 0 from the
                // freshly allocated Data array.
                Packet.Length = (uint)value.Length+2;
                using (MemoryStream PayLoadStream = Packet.GetDataAsStream())
                {
                    BinaryWriter PayloadWriter = new BinaryWriter(PayLoadStream);
                    PayloadWriter.Write(value);
                    
                }

                if (SerialPort.ExchangeHeSpPacket(Packet, out Packet) == true)
                    return true;
                else
                    return false;
            }
            return true;
        }
        /// <summary>
        /// reads all values from a string parameter
        /// </summary>
        /// <param name="p">parameter</param>
        private string[] ReadStringParameter(Parameter p)
        {
            for (int i = 0; i < p.SubIDCount; i++)
                ReadStringParameter(p, (ushort)i);
            return p.Values;
        }
        /// <summary>
        /// read a single string value from device
        /// </summary>
        /// <param name="p">parameter</param>
        /// <param name="SubID">SubID to read</param>
        private string ReadStringParameter(Parameter p, ushort SubID)
        {
            ushort subIdBase = (ushort)(SubID*256);
            HespPacket Packet = GenerateTransmitPacket(p, subIdBase, HespPacket.PacketType.READ);

            if (SerialPort.ExchangeHeSpPacket(Packet, out Packet) == true)
            {

                using (MemoryStream s = Packet.GetDataAsStream())
                {

                    BinaryReader streamReader = new BinaryReader(s);
                    // The first data byte is the length prefix and is skipped. The text is then
                    // read from offset 1 up to the end of the received data.
                    byte len = streamReader.ReadByte();
                    s.Seek(1, SeekOrigin.Begin);
                    StreamReader readerString = new StreamReader(s);
                    string returnValue = string.Empty;
                    try
                    {
                        returnValue = readerString.ReadToEnd();
                    }
                    catch (EndOfStreamException) { }
                    // The cache is updated only when the exchange succeeded. On failure null is
                    // returned and _Data keeps its old value.
                    p._Data[SubID] = returnValue;
                    return returnValue;
                }
            }
            return null;
        }
        /// <summary>
        /// reads values from device and stores them in the parameter values array
        /// </summary>
        /// <param name="p">parameter</param>
        /// <param name="SubID">SubID to read</param>
        /// <param name="SubIDCount">number of values received</param>
        private void ReadFromDeviceToDataObject(Parameter p, ushort SubID, out ushort SubIDCount)
        {
            HespPacket Packet = GenerateTransmitPacket(p, SubID, HespPacket.PacketType.READ);
            if (SerialPort.ExchangeHeSpPacket(Packet, out Packet) == true)
            {
                // open stream from datapacket
                using (MemoryStream s = Packet.GetDataAsStream())
                {
                    BinaryReader br = new BinaryReader(s);
                    // The number of values comes from the reply length, not from the request. A
                    // reply of 8 bytes for a 2-byte type gives 4 values.
                    int receiveedValues = (int)Packet.Length / Parameter.DataTypeSize(p.DataType);
                    int availableValues = p.SubIDCount - SubID;
                    // This caps the count so the writes never go past the end of _Data. A reply
                    // for SubID 6 of 8 stores at most 2 values.
                    if (receiveedValues > availableValues)
                        receiveedValues = availableValues > 0 ? availableValues : 0;
                    for (int i = 0; i < receiveedValues; i++)
                        p._Data[SubID + i] = Generic.ReadDataFromStream(p, br);
                    SubIDCount = (UInt16)receiveedValues;
                }
            }
            else
                SubIDCount = 0;
        }
        #endregion
    }
}
