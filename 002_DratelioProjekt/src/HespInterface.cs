/*
 * Talks to devices over a serial line using a framed packet protocol. HespInterface builds each
 * request in the port's shared NextTransmitPacket while holding a lock on that object.
 * TransmitPacket then signals the HespSerialPort transmitter worker, and the caller blocks on
 * WaitingForNextPaketEvent until the receiver worker has parsed the reply into LestReceivedPacket.
 * Frames start with EOT and end with ENQ, and any EOT, ENQ or EMPTY byte inside a frame is sent as
 * EMPTY followed by the inverted byte. Numeric values travel in a packet's 4-byte Data field,
 * while strings go one character per packet under sub IDs SubID*256+1 upward.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.ComponentModel;

namespace TALTEDEX.Interface
{
    /// <summary>
    /// Countdown counter: the constructor loads it, each Tick lowers it by one, and isExpired is
    /// true once it reaches zero or below, so Timeout(3) expires on the third Tick and Timeout(0)
    /// starts expired.
    /// </summary>
    class Timeout
    {
        int Timer;
        public Timeout(int ReloadValue)
        {
            Timer = ReloadValue;
        }

        public void Tick()
        {
            Timer--;
        }

        public bool isExpired
        {
            get
            {
                return Timer <= 0;
            }
        }

    }

    /// <summary>
    /// Per-device ParaInterface over a HespSerialPort that several interfaces may share;
    /// SerialAddress goes into ReceiverAdr of every request this instance builds.
    /// </summary>
    class HespInterface : ParaInterface
    {
        /// <summary>
        /// Passed in the DeviceRemoved argument when a request gets no valid reply in three
        /// attempts.
        /// </summary>
        public Device Device;

        public ushort SerialAddress;
        public HespSerialPort SerialPort;

        /// <summary>
        /// Each flag is set while its write or read operation runs under the transmit-packet lock,
        /// and is cleared before that operation returns.
        /// </summary>
        bool writingValue;
        bool writingGenericValue;
        bool writingString;
        bool readingString;
        bool readingValue;


        /// <summary>
        /// Parameter of the latest generic WriteToDevice&lt;T&gt; call, assigned under the lock
        /// before its packet is built.
        /// </summary>
        Parameter genericWriteParameter;


        public event EventHandler DeviceRemoved;
        public event EventHandler ParameterRead;
        public event EventHandler ParameterWritten;


        public string Address
        {
            get
            {
                return "Adr: " + SerialAddress.ToString();
            }
        }


        /// <summary>
        /// Subscribes to the port's packet event, so every HespInterface on the same port receives
        /// every frame and has to filter by sender.
        /// </summary>
        public HespInterface(HespSerialPort port, ushort Address)
        {

            SerialPort = port;
            SerialAddress = Address;

            port.OnPacketReceived += new EventHandler(OnPacketReceived);
        }

        /// <summary>
        /// Forwards to the port, so a change affects every interface sharing that HespSerialPort;
        /// the transmitter's Arbiter reads it on each loop pass.
        /// </summary>
        public bool IsSingleMaster
        {
            get
            {
                return SerialPort.isSingleMaster;
            }

            set
            {
                SerialPort.isSingleMaster = value;
            }
        }

        /// <summary>
        /// Writes values[z] to sub ID z for every element and returns true only if all writes
        /// succeeded; a failed write does not stop the later ones.
        /// </summary>
        public bool WriteToDevice(Parameter p, string[] values)
        {
            bool ret = true;
            for (int z = 0; z < values.Length; z++)
                ret &= WriteToDevice(p, (ushort)z, values[z]);
            return ret;
        }


        /// <summary>
        /// String parameters take the per-character path; other types copy at most the first four
        /// encoded bytes into Data and are sent with up to three attempts.
        /// </summary>
        public bool WriteToDevice(Parameter p, ushort SubID, string value)
        {
            if (p.DataType == Parameter.DataTypes.TYPE_string)
                return WriteStringParameter(p, SubID, value);

            lock (SerialPort.NextTransmitPacket)
            {
                writingValue = true;
                // Daten liegen immer in Little-Endian in der Maschine.

                byte[] data = Generic.GetValueData(p, value);

                // The stream starts out holding the current Data, so an encoded value shorter than
                // four bytes leaves the upper bytes of the previous Data in place; bytes 34 12
                // over a previous Data of 0 give Data = 0x00001234.
                using (MemoryStream stream = SerialPort.NextTransmitPacket.GetDataAsStream())
                {
                    System.IO.BinaryWriter bw = new System.IO.BinaryWriter(stream);
                    System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
                    for (int i = 0; i < (data.Length > 4 ? 4 : data.Length); i++)
                        bw.Write(data[i]);

                    stream.Seek(0, SeekOrigin.Begin);

                    SerialPort.NextTransmitPacket.Data = br.ReadUInt32();

                }

                writingValue = false;

                // SendAndReceiveResponsePacket sets the header through GenerateTransmitPacket but
                // leaves Data untouched for WRITE, so the value set above is the one sent.
                return SendAndReceiveResponsePacket(p, SubID, HespPacket.PacketType.WRITE);
            }
        }


        /// <summary>
        /// Reads every sub ID into p._Data; a sub ID whose read fails keeps its stored entry, and
        /// ParameterRead is raised whether or not the reads succeeded.
        /// </summary>
        public string[] ReadFromDevice(Parameter p)
        {
            if (p.DataType == Parameter.DataTypes.TYPE_string)
            {
                string[] ret = ReadStringParameter(p);
                if (ParameterRead != null)
                    ParameterRead(this, new ParameterEventArg(p));
                return ret;
            }
            for (int SubID = 0; SubID < p.SubIDCount; SubID++)
                _ReadFromDeviceToDataObject(p, (ushort)SubID);

            if (ParameterRead != null)
                ParameterRead(this, new ParameterEventArg(p));

            return p.Values;
        }



        /// <summary>
        /// Single sub ID variant; for string parameters the result is null when the transfer
        /// failed.
        /// </summary>
        public string ReadFromDevice(Parameter p, ushort SubID)
        {
            if (p.DataType == Parameter.DataTypes.TYPE_string)
            {
                string ret = ReadStringParameter(p, SubID);
                if (ParameterRead != null)
                    ParameterRead(this, new ParameterEventArg(p));
                return ret;
            }
            _ReadFromDeviceToDataObject(p, SubID);
            if (ParameterRead != null)
                ParameterRead(this, new ParameterEventArg(p));
            return p.Values[SubID];
        }

        #region Genericity

        /// <summary>
        /// Loops over p.SubIDCount rather than values.Length, so values must hold at least that
        /// many elements or the indexing throws; a failed write does not stop the rest.
        /// </summary>
        public bool WriteToDevice<T>(Parameter p, T[] values)
        {
            bool ret = true;
            for (int z = 0; z < p.SubIDCount; z++)
                if (!WriteToDevice(p, (ushort)z, values[z]))
                    ret = false;
            return ret;
        }



        /// <summary>
        /// Makes one attempt: it builds and sends the packet itself and checks only the CRC and the
        /// WRITE_ACK type, without the retries, the ParaId/SubId echo check or the DeviceRemoved
        /// event of SendAndReceiveResponsePacket.
        /// </summary>
        public bool WriteToDevice<T>(Parameter p, ushort SubID, T value)
        {
            if (p.DataType == Parameter.DataTypes.TYPE_string)
                return WriteStringParameter(p, SubID, value.ToString());
            lock (SerialPort.NextTransmitPacket)
            {
                writingGenericValue = true;
                genericWriteParameter = p;
                // Header first, then Data: GenerateTransmitPacket does not touch Data, so filling
                // Data afterwards keeps both.
                GenerateTransmitPacket(p, SubID, HespPacket.PacketType.WRITE);
                using (MemoryStream stream = SerialPort.NextTransmitPacket.GetDataAsStream())
                {
                    System.IO.BinaryWriter bw = new System.IO.BinaryWriter(stream);
                    System.IO.BinaryReader br = new System.IO.BinaryReader(stream);
                    Generic.WriteDataToStream(p, bw, value);
                    stream.Seek(0, SeekOrigin.Begin);
                    SerialPort.NextTransmitPacket.Data = br.ReadUInt32();

                }
                TransmitPacket();

                bool HasResponded = WaitForNextResponsePacket();
                writingGenericValue = false;
                return EvaluateResponsePacket(HasResponded, HespPacket.PacketType.WRITE_ACK);
            }
        }

        /// <summary>
        /// The stored object is cast to T, so T must match the runtime type placed in p._Data,
        /// otherwise InvalidCastException is thrown; after a failed read the previously stored
        /// object is returned.
        /// </summary>
        public T ReadFromDevice<T>(Parameter p, ushort SubID)
        {
            if (p.DataType == Parameter.DataTypes.TYPE_string)
            {
                ReadStringParameter(p, SubID);
            }
            else
            {
                _ReadFromDeviceToDataObject(p, SubID);

            }
            if (ParameterRead != null)
                ParameterRead(this, new ParameterEventArg(p));

            return (T)p._Data[SubID];
        }

        /// <summary>
        /// Reads each sub ID in turn and copies it out under the same cast rule; ParameterRead is
        /// raised once, after the loop.
        /// </summary>
        public T[] ReadFromDevice<T>(Parameter p)
        {
            T[] ret = new T[p.SubIDCount];

            for (int SubID = 0; SubID < p.SubIDCount; SubID++)
            {
                if (p.DataType == Parameter.DataTypes.TYPE_string)
                {
                    ReadStringParameter(p, (ushort)SubID);
                }
                else
                {
                    _ReadFromDeviceToDataObject(p, (ushort)SubID);
                }

                ret[SubID] = (T)p._Data[SubID];
            }
            if (ParameterRead != null)
                ParameterRead(this, new ParameterEventArg(p));

            return ret;
        }


        #endregion

        #region EventHandler

        /// <summary>
        /// Returns early for frames from other addresses and does nothing further for this device's
        /// frames; replies to requests are taken from LestReceivedPacket by the waiting caller
        /// instead.
        /// </summary>
        public void OnPacketReceived(object sender, EventArgs arg)
        {
            HespEventArg HespArg = arg as HespEventArg;

            if (HespArg.Packet.SenderAdr != this.SerialAddress)
                return;


        }
        #endregion

        /// <summary>
        /// Schreibt einen String char-weise in das Device
        /// </summary>
        /// <returns>true bei erfolgreichem schreiben, false wenn ein Fehler auftritt</returns>
        private bool WriteStringParameter(Parameter p, ushort SubID, String value)
        {
            // Sends value.Length+1 packets under sub IDs SubID*256+1 onward, the last one carrying
            // Data 0 as a terminator: "AB" at SubID 0 goes out as 1='A', 2='B', 3=0. The first
            // missing or wrong acknowledgement returns false with no retry.
            lock (SerialPort.NextTransmitPacket)
            {
                writingString = true;
                for (int c = 0; c <= value.Length; c++)
                {
                    GenerateTransmitPacket(p, (ushort)(SubID * 256 + c + 1), HespPacket.PacketType.WRITE);
                    if (c == value.Length)
                        SerialPort.NextTransmitPacket.Data = 0;
                    else
                        SerialPort.NextTransmitPacket.Data = value[c];
                    TransmitPacket();

                    bool HasResponded = WaitForNextResponsePacket();

                    if (!EvaluateResponsePacket(HasResponded, HespPacket.PacketType.WRITE_ACK))
                    {
                        writingString = false;
                        return false;
                    }
                }
                writingString = false;
                return true;
            }
        }

        /// <summary>
        /// Liest einen String char-weise aus dem Device
        /// </summary>
        private String[] ReadStringParameter(Parameter p)
        {

            // Reads each sub ID's string into p._Data; a sub ID whose transfer fails keeps its old
            // entry.
            for (int z = 0; z < p.SubIDCount; z++)
                ReadStringParameter(p, (ushort)z);

            return p.Values;
        }


        /// <summary>
        /// Up to three attempts, each rebuilding the header, resending and waiting up to 2.5 s. An
        /// attempt counts only if the reply has a correct CRC, the matching acknowledgement type,
        /// and echoes the requested ParaId and SubId, so a reply to a different request is
        /// rejected. After three failures DeviceRemoved is raised and false returned.
        /// </summary>
        private bool SendAndReceiveResponsePacket(Parameter p, ushort SubId, HespPacket.PacketType type)
        {
            int TryCount = 0;
            while (TryCount < 3)
            {
                GenerateTransmitPacket(p, SubId, type);
                if (type == HespPacket.PacketType.READ)
                    SerialPort.NextTransmitPacket.Data = 0;

                TransmitPacket();

                bool Answered = WaitForNextResponsePacket();

                // Any request type other than READ or WRITE keeps READ as the awaited reply type.
                HespPacket.PacketType awaited = HespPacket.PacketType.READ;
                if (type == HespPacket.PacketType.READ)
                    awaited = HespPacket.PacketType.READ_ACK;
                if (type == HespPacket.PacketType.WRITE)
                    awaited = HespPacket.PacketType.WRITE_ACK;

                if (EvaluateResponsePacket(Answered, awaited))
                {
                    if ((SerialPort.LestReceivedPacket.ParaId == p.ParaID)
                        && (SerialPort.LestReceivedPacket.SubId == SubId))
                        return true;
                }
                TryCount++;
            }
            if (DeviceRemoved != null)
                DeviceRemoved(this, new DeviceEventArg(this.Device, 0));

            return false;
        }


        /// <summary>
        /// Liest einen String char-weise aus dem Device
        /// </summary>
        private string ReadStringParameter(Parameter p, ushort SubID)
        {

            // First reads sub ID SubID*256, whose Data holds the length, then one packet per
            // character from SubID*256+1 onward; SubID 1 with length 5 reads 256 first, then 257
            // to 261.
            lock (SerialPort.NextTransmitPacket)
            {
                readingString = true;
                ushort SubIdBase = (ushort)(SubID * 256);
                if (SendAndReceiveResponsePacket(p, SubIdBase, HespPacket.PacketType.READ))
                {
                    uint MaxLength = SerialPort.LestReceivedPacket.Data;
                    // Lengths above 30 are reduced by one before use; lengths of 30 or less are
                    // used as they are.
                    if (MaxLength > 30)
                        MaxLength--;

                    byte[] Buffer = new byte[260];

                    using (MemoryStream s = new MemoryStream(Buffer))
                    {
                        System.IO.BinaryWriter bw = new System.IO.BinaryWriter(s);

                        // The length byte goes in as a prefix so that BinaryReader.ReadString
                        // below can read the buffer back; ReadString decodes it as a 7-bit encoded
                        // length, which one byte holds for lengths 0 to 127, and each character is
                        // the low byte of a reply's Data.
                        bw.Write((byte)MaxLength);

                        for (int i = 0; i < MaxLength; i++)
                        {
                            // If any character read fails, the partial string is dropped and null
                            // is returned without touching p._Data.
                            if (!SendAndReceiveResponsePacket(p, (ushort)(SubIdBase + i + 1), HespPacket.PacketType.READ))
                            {
                                readingString = false;
                                return null;
                            }
                            bw.Write((byte)SerialPort.LestReceivedPacket.Data);
                        }


                        s.Seek(0, SeekOrigin.Begin);
                        BinaryReader br = new BinaryReader(s);

                        String StringValue = br.ReadString();

                        p._Data[SubID] = StringValue;

                        readingString = false;

                        return StringValue;
                    }
                }
            }
            readingString = false;
            return null;
        }


        /// <summary>
        /// Stores the decoded value only when the request succeeds; on failure p._Data[SubID] keeps
        /// its previous content.
        /// </summary>
        private void _ReadFromDeviceToDataObject(Parameter p, ushort SubID)
        {
            lock (SerialPort.NextTransmitPacket)
            {
                readingValue = true;
                if (SendAndReceiveResponsePacket(p, SubID, HespPacket.PacketType.READ))
                {
                    using (MemoryStream stream = SerialPort.LestReceivedPacket.GetDataAsStream())
                    {
                        System.IO.BinaryReader br = new System.IO.BinaryReader(stream);

                        p._Data[SubID] = Generic.ReadDataFromStream(p, br);

                    }
                }

                readingValue = false;
            }

        }

        /// <summary>
        /// Default reply wait of 2500 ms.
        /// </summary>
        private bool WaitForNextResponsePacket()
        {
            return WaitForNextResponsePacket(2500);
        }

        /// <summary>
        /// Returns the NextReceivePacketAvailable flag rather than the wait result, because the
        /// receiver also sets the event on an idle timeout without a packet; only a parsed reply
        /// sets the flag.
        /// </summary>
        private bool WaitForNextResponsePacket(int time)
        {
            SerialPort.WaitingForNextPaketEvent.WaitOne(time);

            return SerialPort.NextReceivePacketAvailable;
        }

        /// <summary>
        /// True only when a reply arrived, its CRC matches and its type equals the awaited one; a
        /// NAK or any other type fails just like a timeout.
        /// </summary>
        private bool EvaluateResponsePacket(bool HasResponded, HespPacket.PacketType AwaitedResponse)
        {

            if ((HasResponded)
                && (SerialPort.LestReceivedPacket.IsCrcCorrect)
                    )
            {

                if (SerialPort.LestReceivedPacket.Type == AwaitedResponse)
                    return true;

            }

            if (!HasResponded)
            {
                // Timeout
            }
            else
            {
                // Falscher Inhalt
            }

            return false;
        }

        /// <summary>
        /// Fills every header field except Data; the sender address is set to 0, and Length is the
        /// size of the data type, of which only the low four bits survive encoding.
        /// </summary>
        private void GenerateTransmitPacket(Parameter p, ushort SubID, HespPacket.PacketType type)
        {
            SerialPort.NextTransmitPacket.Type = type;
            SerialPort.NextTransmitPacket.SenderAdr = 0;
            SerialPort.NextTransmitPacket.ReceiverAdr = this.SerialAddress;
            SerialPort.NextTransmitPacket.ParaId = p.ParaID;
            SerialPort.NextTransmitPacket.SubId = SubID;
            SerialPort.NextTransmitPacket.DataType = p.DataType;
            SerialPort.NextTransmitPacket.Length = (ushort)Parameter.DataTypeSize(p.DataType);
        }

        /// <summary>
        /// Clears stale input, the reply flag and the reply event before signalling the
        /// transmitter, so a signal left over from an earlier exchange cannot be taken for this
        /// reply.
        /// </summary>
        private void TransmitPacket()
        {
            SerialPort.SerialPort.DiscardInBuffer();

            SerialPort.WaitingForNextResponsePacket = true;
            SerialPort.NextReceivePacketAvailable = false;

            SerialPort.WaitingForNextPaketEvent.Reset();

            SerialPort.NextTransmitPacketAvailable = true;
            SerialPort.NextTransmitPacketAvailableEvent.Set();
        }

        /// <summary>
        /// Data packets are 14 bytes: a 3-byte header packing type (4 bits), sender (10 bits) and
        /// receiver (10 bits), then ParaId, SubId, a byte with Length in the high and DataType in
        /// the low nibble, the 4-byte Data and a 2-byte CRC over the first 12 bytes. GRANT packets
        /// are the 3-byte header plus CRC.
        /// </summary>
        internal class HespPacket
        {
            public PacketType Type;
            public ushort SenderAdr;
            public ushort ReceiverAdr;
            public ushort ParaId;
            public ushort SubId;
            public Parameter.DataTypes DataType;
            public ushort Length;
            public uint Data;
            public ushort Crc;

            /// <summary>
            /// Filled only by FromStream with the CRC computed over the received bytes;
            /// IsCrcCorrect compares it with the transmitted Crc.
            /// </summary>
            public ushort CalculatedCrc;

            public bool IsCrcCorrect
            {
                get
                {
                    if (this.CalculatedCrc != this.Crc)
                    {
                    }
                    return (this.CalculatedCrc == this.Crc);
                }
            }

            public enum PacketType : byte
            {
                READ = 0x00,
                WRITE = 0x01,
                READ_ACK = 0x02,
                WRITE_ACK = 0x03,
                READ_NAK = 0x04,
                WRITE_NAK = 0x05,
                GRANT = 0x06,
                CLEAR = 0x07
            }

            /// <summary>
            /// Expects the reader's base stream to be a MemoryStream whose frame starts at offset
            /// 0, because the CRC is computed over that buffer from its beginning after the fields
            /// are read.
            /// </summary>
            public static HespPacket FromStream(BinaryReader ReceiveReader)
            {
                HespPacket Packet = new HespPacket();

                // Header example: bytes 01 C0 00 give packedBits 0xC001, so Type = 1 (WRITE),
                // SenderAdr = (0xC001 & 0x3FF0) >> 4 = 0 and ReceiverAdr = 0xC000 >> 14 = 3.
                int packedBits = ReceiveReader.ReadByte();
                packedBits |= ReceiveReader.ReadUInt16() << 8;

                Packet.Type = (PacketType)(((byte)packedBits) & 0x0F);
                Packet.SenderAdr = (ushort)((packedBits & 0x3FF0) >> 4);
                Packet.ReceiverAdr = (ushort)((packedBits & 0xFFC000) >> 14);

                if (Packet.Type == PacketType.GRANT)
                {
                    Packet.Crc = ReceiveReader.ReadUInt16();
                    
                    MemoryStream ms = ReceiveReader.BaseStream as MemoryStream;
                    ms.Seek(0, SeekOrigin.Begin);
                    // ToArray returns the whole receive buffer; the count of 3 limits the CRC
                    // input to the header.
                    Packet.CalculatedCrc = MathCrc16.Calc(0xFFFF, ms.ToArray(), 3);
                }
                else
                {
                    Packet.ParaId = ReceiveReader.ReadUInt16();
                    Packet.SubId = ReceiveReader.ReadUInt16();
                    packedBits = ReceiveReader.ReadByte();
                    Packet.DataType = (Parameter.DataTypes)(packedBits & 0x0F);
                    // Only 4 bits each remain for DataType and Length.
                    Packet.Length = (ushort)(packedBits >> 4);
                    Packet.Data = ReceiveReader.ReadUInt32();
                    Packet.Crc = ReceiveReader.ReadUInt16();
                    MemoryStream ms = ReceiveReader.BaseStream as MemoryStream;
                    ms.Seek(0, SeekOrigin.Begin);
                    Packet.CalculatedCrc = MathCrc16.Calc(0xFFFF, ms.ToArray(), 12);
                }
                
                return Packet;
            }

            public System.IO.MemoryStream ToStream()
            {
                if (this.Type == PacketType.GRANT)
                    return TokenPacketToStream();
                else
                    return DataPacketToStream();
            }

            private System.IO.MemoryStream DataPacketToStream()
            {
                byte[] Buffer = new byte[8 + 4 + 2];

                MemoryStream m = new System.IO.MemoryStream(Buffer);
                System.IO.BinaryWriter bw = new System.IO.BinaryWriter(m);

                // Packs receiver, sender and type into 24 bits and writes them low byte first:
                // receiver 3, sender 0 and WRITE give 0xC001, sent as 01 and then C0 00.
                uint val = this.ReceiverAdr;
                val <<= 10;
                val |= this.SenderAdr;
                val <<= 4;
                val |= (byte)Type;

                byte b0 = (byte)(val & 0xFF);
                ushort w1 = (ushort)(val >> 8);

                bw.Write(b0);
                bw.Write(w1);

                bw.Write(ParaId);
                bw.Write(SubId);


                // Length is shifted into the high nibble, so Length values above 15 lose their
                // upper bits.
                byte len = (byte)this.Length;
                len <<= 4;
                len |= (byte)DataType;

                bw.Write(len);


                bw.Write(Data);

                // CRC over the 12 bytes written so far, appended little-endian as the final two
                // bytes.
                this.Crc = MathCrc16.Calc(0xFFFF, m.ToArray(), 12);
                bw.Write(Crc);

                bw.Flush();
                m.Seek(0, System.IO.SeekOrigin.Begin);
                return m;
            }

            /// <summary>
            /// 5 bytes: the header and a CRC over it, with no ParaId, SubId or Data.
            /// </summary>
            private System.IO.MemoryStream TokenPacketToStream()
            {
                byte[] Buffer = new byte[5];

                MemoryStream m = new System.IO.MemoryStream(Buffer);
                System.IO.BinaryWriter bw = new System.IO.BinaryWriter(m);

                uint val = this.ReceiverAdr;
                val <<= 10;
                val |= this.SenderAdr;
                val <<= 4;
                val |= (byte)Type;

                byte b0 = (byte)(val & 0xFF);
                ushort w1 = (ushort)(val >> 8);

                bw.Write(b0);
                bw.Write(w1);

                this.Crc = MathCrc16.Calc(0xFFFF, m.ToArray(), 3);
                bw.Write(Crc);

                bw.Flush();
                m.Seek(0, System.IO.SeekOrigin.Begin);
                return m;
            }

            /// <summary>
            /// Copies Data into a fresh 4-byte little-endian stream positioned at 0; callers
            /// overwrite bytes in it and read a UInt32 back to get the new Data.
            /// </summary>
            public MemoryStream GetDataAsStream()
            {
                byte[] Buffer = new byte[4];
                MemoryStream m = new System.IO.MemoryStream(Buffer);
                System.IO.BinaryWriter bw = new System.IO.BinaryWriter(m);

                bw.Write(Data);
                bw.Flush();
                m.Seek(0, System.IO.SeekOrigin.Begin);
                return m;
            }

            /// <summary>
            /// Grant token from address 0 that hands the bus to ReceiverAdr.
            /// </summary>
            public static MemoryStream GrantTokenPacket(ushort ReceiverAdr)
            {
                HespPacket p = new HespPacket();
                p.Type = PacketType.GRANT;
                p.SenderAdr = 0;
                p.ReceiverAdr = ReceiverAdr;
                return p.ToStream();
            }

        }

        internal class HespEventArg : EventArgs
        {
            public HespPacket Packet;

            public HespEventArg()
            {

            }
        }
        /// <summary>
        /// Owns the serial port and two background workers: Transmitter waits for requests and
        /// writes them, and Receiver unstuffs incoming bytes and parses frames. Requests and
        /// replies are handed over through the flag and event pairs below.
        /// </summary>
        internal class HespSerialPort
        {
            /// <summary>
            /// EOT starts a frame, ENQ ends it, and EMPTY escapes the following byte, which is sent
            /// inverted.
            /// </summary>
            public const byte EOT = 0x04;
            public const byte ENQ = 0x05;
            public const byte EMPTY = 0x55;


            /// <summary>
            /// Request handshake: HespInterface sets the flag and the event, and SendPacket clears
            /// both after writing.
            /// </summary>
            public bool NextTransmitPacketAvailable;
            public AutoResetEvent NextTransmitPacketAvailableEvent;

            public bool WaitingForNextResponsePacket;

            /// <summary>
            /// Reply handshake: the receiver sets the flag after parsing a reply, and sets the
            /// event both then and on an idle timeout.
            /// </summary>
            public bool NextReceivePacketAvailable;
            public AutoResetEvent WaitingForNextPaketEvent;


            /// <summary>
            /// Set before a request is written so the receiver parses the next complete frame into
            /// _LastReceivedPacket as the reply; cleared once that is done.
            /// </summary>
            public bool ReceiverCopyNextPacket;

            private AutoResetEvent DataReceivedEvent;
            public SerialPort SerialPort;
            private bool IsOpen;

            private BackgroundWorker Receiver_Worker;
            private BackgroundWorker Transmitter_Worker;

            private HespPacket _LastReceivedPacket;
            private HespPacket _NextTransmitPacket;

            public uint Timeout;
            public const uint TimeoutDefault = 250;


            private uint NumberOfPacketsSent;
            private uint NumberOfPacketsReceived;

            long LastReceiveLength;

            AutoResetEvent PacketReceivedEvent;

            public event EventHandler OnPacketReceived;



            public HespPacket LestReceivedPacket { get { return _LastReceivedPacket; } }

            public HespPacket NextTransmitPacket
            {
                get { return _NextTransmitPacket; }
                set { _NextTransmitPacket = value; }
            }
            public string PortName { get { return SerialPort.PortName; } }
            public bool EnableReceiver = true;
            /// <summary>
            /// Unstuffed bytes of the frame being received; an EOT clears it.
            /// </summary>
            byte[] ReceiveBuffer = new byte[64];



            /// <summary>
            /// Opens the port before the workers start, so a port that cannot open throws from the
            /// constructor and no workers run. The defaults are arbiter, single-master mode and
            /// MaximumAddress 1.
            /// </summary>
            public HespSerialPort(string port)
            {
                this.PacketReceivedEvent = new AutoResetEvent(false);
                this.WaitingForNextPaketEvent = new AutoResetEvent(false);
                this.NextTransmitPacketAvailableEvent = new AutoResetEvent(false);
                this.DataReceivedEvent = new AutoResetEvent(false);
                IsOpen = false;
                OpenPort(port);

                NextTransmitPacket = new HespPacket();
                _LastReceivedPacket = new HespPacket();
                Receiver_Worker = new BackgroundWorker();
                Receiver_Worker.DoWork += new DoWorkEventHandler(Receiver);
                Receiver_Worker.WorkerSupportsCancellation = true;

                Transmitter_Worker = new BackgroundWorker();
                Transmitter_Worker.DoWork += new DoWorkEventHandler(Transmitter);
                Transmitter_Worker.WorkerSupportsCancellation = true;

                Receiver_Worker.RunWorkerAsync();
                Transmitter_Worker.RunWorkerAsync();

                this.isArbiter = true;
                this.isSingleMaster = true;

                this.MaximumAddress = 1;
            }


            /// <summary>
            /// Requests cancellation, which each worker loop notices at its next check; the port
            /// stays open until ShutDown closes it.
            /// </summary>
            public void Dispose()
            {
                Receiver_Worker.CancelAsync();
                Receiver_Worker.Dispose();
                Transmitter_Worker.CancelAsync();
                Transmitter_Worker.Dispose();
            }

            /// <summary>
            /// Runs until cancelled: it waits up to 500 ms on DataReceivedEvent, then drains all
            /// pending bytes through ReadByteToStream, which reports true when an ENQ ends a frame.
            /// </summary>
            private void Receiver(object sender, System.ComponentModel.DoWorkEventArgs e)
            {
                try
                {


                    using (MemoryStream ReceiveStream = new MemoryStream(ReceiveBuffer))
                    {

                        System.IO.BinaryWriter ReceiveWriter = new BinaryWriter(ReceiveStream);
                        System.IO.BinaryReader ReceiveReader = new BinaryReader(ReceiveStream);

                        while (!Receiver_Worker.CancellationPending)
                        {
                            try
                            {
                                // On a quiet line while a reply is awaited, the event is set
                                // without NextReceivePacketAvailable, ending the caller's wait
                                // early as a failed reply; the buffer is then parsed into
                                // _LastReceivedPacket again either way.
                                if (!DataReceivedEvent.WaitOne(500))
                                {
                                    if (this.ReceiverCopyNextPacket && SerialPort.BytesToRead == 0)
                                    {
                                        LastReceiveLength = ReceiveStream.Position;
                                        this.WaitingForNextPaketEvent.Set();
                                    }

                                    ReceiveStream.Seek(0, SeekOrigin.Begin);
                                    _LastReceivedPacket = HespPacket.FromStream(ReceiveReader);
                                }


                                do
                                {
                                    bool HasBytesToRead = ReadByteToStream(ReceiveWriter);

                                    // A complete frame: PacketReceivedEvent releases the
                                    // transmitter, and the frame is parsed and handed to the
                                    // caller only when a reply is awaited.
                                    if (HasBytesToRead)
                                    {
                                        NumberOfPacketsReceived++;
                                        ReceiveStream.Seek(0, SeekOrigin.Begin);
                                        PacketReceivedEvent.Set();
                                        if (this.ReceiverCopyNextPacket)
                                        {
                                            _LastReceivedPacket = HespPacket.FromStream(ReceiveReader);

                                            ReceiverCopyNextPacket = false;
                                            this.NextReceivePacketAvailable = true;
                                            this.WaitingForNextPaketEvent.Set();
                                            last_rx_byte = 777;
                                        }

                                        // The event carries _LastReceivedPacket, which was
                                        // refreshed just above only if a reply was awaited.
                                        if (this.OnPacketReceived != null)
                                        {
                                            this.EnableReceiver = false;
                                            HespEventArg Arg = new HespEventArg();
                                            Arg.Packet = this._LastReceivedPacket;
                                            this.OnPacketReceived(this, Arg);
                                        }
                                    }


                                } while (SerialPort.BytesToRead != 0);
                                DataReceivedEvent.Reset();
                            }
                            catch (TimeoutException) { }
                            catch (Exception)
                            {
                                if (!SerialPort.IsOpen)
                                    return;
                            }
                        }
                    }

                }
                catch (ThreadAbortException)
                {

                }
            }

            /// <summary>
            /// Each pass asks Arbiter whether this side may send. If so, it sends a pending request
            /// and waits up to 500 ms for a complete frame before clearing
            /// WaitingForNextResponsePacket; if not, it waits for incoming frames.
            /// </summary>
            private void Transmitter(object sender, System.ComponentModel.DoWorkEventArgs e)
            {
                while (!Transmitter_Worker.CancellationPending)
                {
                    try
                    {
                        bool DataModeActive = Arbiter();

                        if (DataModeActive)
                        {
                            if (SendPacket())
                            {
                                this.ReceiverCopyNextPacket = true;
                                if (PacketReceivedEvent.WaitOne(500))
                                {

                                }
                                else
                                {

                                }
                                WaitingForNextResponsePacket = false;
                            }
                        }
                        else
                        {
                            if (this.PacketReceivedEvent.WaitOne(500))
                            {
                                if (LestReceivedPacket.IsCrcCorrect)
                                {
                                    if (LestReceivedPacket.Type == HespPacket.PacketType.GRANT)
                                    {
                                    }
                                }
                                PacketReceivedEvent.WaitOne(500);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        if (!SerialPort.IsOpen)
                            return;
                    }
                }
            }

            ushort ActualAddress;
            bool isArbiter;
            public bool isSingleMaster;
            ushort MaximumAddress;

            /// <summary>
            /// True when this side may send now, which single-master mode always allows. Otherwise
            /// ActualAddress cycles through 0 to MaximumAddress, where 0 means this side and any
            /// other value sends a grant token there; with MaximumAddress 1 the passes alternate
            /// between a token to 1 and an own turn.
            /// </summary>
            private bool Arbiter()
            {
                if (!this.isArbiter)
                    return false;

                if (this.isSingleMaster)
                    return true;

                ActualAddress = (ushort)((ActualAddress + 1) % (MaximumAddress + 1));
                if (ActualAddress == 0)
                    return true;

                this.WriteToken(ActualAddress);

                return false;
            }

            /// <summary>
            /// In single-master mode it waits up to 100 ms for a request so the loop does not spin.
            /// ReceiverCopyNextPacket is set before writing so a fast reply is not missed, and the
            /// flag and event are cleared after writing.
            /// </summary>
            private bool SendPacket()
            {
                if (isSingleMaster)
                    NextTransmitPacketAvailableEvent.WaitOne(100);


                if (this.NextTransmitPacketAvailable)
                {
                    ReceiverCopyNextPacket = true;
                    WritePacket(NextTransmitPacket);
                    NextTransmitPacketAvailable = false;
                    NextTransmitPacketAvailableEvent.Reset();
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Only character events wake the receiver; end-of-file events are ignored.
            /// </summary>
            private void SerialPort_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
            {
                if (e.EventType == System.IO.Ports.SerialData.Chars)
                {
                    DataReceivedEvent.Set();
                }
            }

            /// <summary>
            /// Reads one byte and unstuffs it into the receive buffer, returning true only for ENQ,
            /// which is also stored. EOT rewinds and zeroes the buffer for a new frame, and EMPTY
            /// reads the next byte and stores its inverse, so 55 FB yields 04.
            /// </summary>
            private bool ReadByteToStream(BinaryWriter ReceiveWriter)
            {
                if (SerialPort.BytesToRead == 0)
                    return false;
                int Byte;
                last_rx_byte = Byte = SerialPort.ReadByte();

                switch (Byte)
                {
                    case HespSerialPort.EOT:
                        ReceiveWriter.Seek(0, System.IO.SeekOrigin.Begin);
                        for (int z = 0; z < ReceiveBuffer.Length; z++)
                            ReceiveBuffer[z] = 0;
                        break;
                    case HespSerialPort.ENQ:
                        ReceiveWriter.Write((byte)Byte);
                        return true;
                    case HespSerialPort.EMPTY:
                        last_rx_byte = Byte = SerialPort.ReadByte();
                        last_rx_byte += 1000;
                        ReceiveWriter.Write((byte)~Byte);
                        break;
                    default:
                        ReceiveWriter.Write((byte)Byte);
                        break;
                }
                return false;
            }



            int last_rx_byte;

            /// <summary>
            /// Locks the port object so frames from concurrent callers are not interleaved; callers
            /// in this file ignore the return value.
            /// </summary>
            public bool WritePacket(HespPacket packet)
            {
                lock (this)
                {
                    using (System.IO.MemoryStream PacketStream = packet.ToStream())
                    {
                        TransmitStream(PacketStream);
                        NumberOfPacketsSent++;
                    }
                }
                return false;
            }

            /// <summary>
            /// Wraps the packet bytes in EOT and ENQ and escapes framing bytes, so payload 01 04 02
            /// goes out as 04 01 55 FB 02 05.
            /// </summary>
            private void TransmitStream(System.IO.MemoryStream stream)
            {
                byte[] buffer = stream.ToArray();

                byte[] TransmitBuffer = new byte[buffer.Length * 2];
                int BufferIndex = 0;


                TransmitBuffer[BufferIndex++] = EOT;
                foreach (byte b in buffer)
                {
                    switch (b)
                    {
                        case EOT:
                        case ENQ:
                        case EMPTY:
                            TransmitBuffer[BufferIndex++] = EMPTY;
                            TransmitBuffer[BufferIndex++] = (byte)~b;
                            break;
                        default:
                            TransmitBuffer[BufferIndex++] = b;
                            break;
                    }
                }
                TransmitBuffer[BufferIndex++] = ENQ;
                SerialPort.Write(TransmitBuffer, 0, BufferIndex);
            }

            /// <summary>
            /// Sends a 5-byte GRANT frame to ReceiverAdr and returns true.
            /// </summary>
            public bool WriteToken(ushort ReceiverAdr)
            {
                using (MemoryStream TokenPacketStream = HespPacket.GrantTokenPacket(ReceiverAdr))
                {
                    TransmitStream(TokenPacketStream);
                }
                return true;
            }

            /// <summary>
            /// Disposes the workers without requesting cancellation, then closes the port.
            /// </summary>
            public void ShutDown()
            {
                Receiver_Worker.Dispose();
                Transmitter_Worker.Dispose();
                SerialPort.Close();
                IsOpen = false;
            }

            /// <summary>
            /// Opens only when not already open, at 19200 baud, 8N1, with a 500 ms read timeout;
            /// the DataReceived handler is attached after Open succeeds.
            /// </summary>
            public void OpenPort(string port)
            {
                if (!IsOpen)
                {
                    SerialPort = new System.IO.Ports.SerialPort();
                    SerialPort.BaudRate = 19200;
                    SerialPort.DataBits = 8;
                    SerialPort.StopBits = System.IO.Ports.StopBits.One;
                    SerialPort.Parity = System.IO.Ports.Parity.None;
                    SerialPort.PortName = port;
                    SerialPort.ReadTimeout = 500;
                    SerialPort.Open();

                    IsOpen = true;
                    SerialPort.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(SerialPort_DataReceived);
                }
            }
        }
    }
}
