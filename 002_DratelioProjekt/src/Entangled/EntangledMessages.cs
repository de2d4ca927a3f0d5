using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Entangled
{
    /// <summary>
    /// Klasse, um Parameter-Daten via UDP-Tunnel-Nachrichten zu überrtragen.
    /// Enthält u.a. alle Methoden um die Messages VOR DER SEGMENTIERUNG aufzubereiten
    /// und in einen Stream zu schreiben bzw. vom Stream zu lesen.
    /// Das Hauptelement der Message sind die "ParaDataBlock"-Elemente:
    /// Enthalten für einen definierte Parameter-ID (ParaId) mögliche Subindizes (SubIdCount und SubId) 
    /// und den definierten Zahlenbereich für diese Indizes (unsigned short-Werte).
    /// </summary>
    public class ParameterTunnelMessage
    {
        /// <summary>
        /// Only set by FromStream, by the constructor taking a block list, and by GetMessages. The
        /// single-block constructor leaves it at the default.
        /// </summary>
        public Entangled.MessageType Type { get; private set; }

        /// <summary>
        /// BindingId
        /// Die Binding-ID ist eine geräteeindeutige ID während eine Peer-to-Peer-Verbindung besteht.
        /// Das Binding wird vom Server am Beginn beim Verbindungsaufbau ermittelt 
        /// (siehe Binding/Pairing-Mechanismus unter GUIDGEN) und bleibt für die gesamte Dauer der 
        /// Verbindung mit diesem Peer erhalten.
        /// Die BindingId ist eine Nachrichteneigenschaft, die bei jeder Nachricht im Header vorhanden sein muss,
        /// außer wenn die Verbindung noch nicht besteht und die Nachricht zum Verbindungsaufbau benutzt wird  
        /// oder wenn die Nachricht schon über eine andere Nachrichteneigenschaft (FileTransfer-ID) eine BindingID zugewiesen bekommt.
        /// </summary>
        public uint BindingId { get; private set; }
        public List<ParaDataBlock> ParaData { get; private set; }

        /// <summary>
        /// Konstruktor. Private, damit er nur von sich selbst aufgerufen werden kann.
        /// </summary>
        private ParameterTunnelMessage()
        {
            
        }

        /// <summary>
        /// Fügt eine andere ParameterTunnelMessage an dieser an. Blöcke derselben ParaId, deren Subindizes lückenlos anschließen,
        /// werden zusammengelegt, die anderen werden als ({ DataLength, ParaId, SubId, SubIdCount, Data})-Struct-Objekte abgehängt.
        /// </summary>
        /// <param name="Msg">ParameterTunnelMessage die angehängt wird.</param>
        public void AddMessage(ParameterTunnelMessage Msg)
        {
            // A block is merged only if an existing block of the same ParaId ends exactly where it
            // starts. For example, SubId 3 with count 2 covers 3..4, so an incoming SubId 5 is
            // appended to it.
            foreach (var Block in Msg.ParaData)
            {
                // gibt es diesen ParaId mit den vorangehenden Subindizes in der jetzigen Liste schon?
                ParaDataBlock PdBlock = ParaData.FirstOrDefault(x => x.ParaId == Block.ParaId && x.SubId + x.SubIdCount == Block.SubId);

                // ParaID ist schon in dieser Nachricht vorhanden
                if (PdBlock != null)
                {
                    // dann erzeuge einen neuen Block mit zusätzlichen Platz
                    byte[] NewData = new byte[PdBlock.Data.Length + Block.Data.Length];

                    // kopiere die Datenbytes
                    Array.Copy(PdBlock.Data, 0, NewData, 0, PdBlock.Data.Length);
                    Array.Copy(Block.Data, 0, NewData, PdBlock.Data.Length, Block.Data.Length);

                    // schreibe die neuen Variablen
                    PdBlock.Data = NewData;
                    // Merged lengths are cast to u16 and must stay under 65536 bytes.
                    PdBlock.DataLength = (ushort)NewData.Length;
                    PdBlock.SubIdCount += Block.SubIdCount;
                }
                // ParaID kommt zum ersten Mal vor oder mit anderen Subindizes
                else
                {
                    // und hinzufügen
                    this.ParaData.Add(Block);
                }             
            }
        }


        /// <summary>
        /// Konstruktor: Lese/Schreibe-Request für 1 Subindex einer ParaId
        /// </summary>
        public ParameterTunnelMessage(uint BindingId, ushort ParaId, ushort SubId, ushort SubIdCount, byte[] Data)
        {
            // Binding Id setzen
            this.BindingId = BindingId;

            // Parameter setzen
            this.ParaData = new List<ParaDataBlock>();
            // DataLength is taken from the array length, or 0 for null.
            ParaData.Add(new ParaDataBlock(ParaId, SubId, SubIdCount, Data));
        }



        /// <summary>
        /// Teilt die Nachricht in mehrere auf, falls ihre Länger über die Header-Length hinausgeht
        /// </summary>
        /// <param name="MaxMessageLength">Header-Length; Maximale Länge der Netzwerknachricht</param>
        /// <returns>Liste von ParameterTunnelMessage</returns>
        public List<ParameterTunnelMessage> GetMessages(ushort MaxMessageLength)
        {
            // This drains ParaData: blocks are moved or cut out, so afterwards this message has no
            // blocks left.
            List<ParameterTunnelMessage> Result = new List<ParameterTunnelMessage>();

            while (ParaData.Count > 0)
            {
                // Each new message starts with the full budget. Every block costs 8 header bytes
                // plus its data.
                ushort CurrentMsgLength = MaxMessageLength;

                ParameterTunnelMessage Msg = new ParameterTunnelMessage();
                Msg.Type = this.Type;
                Msg.BindingId = this.BindingId;
                Msg.ParaData = new List<ParaDataBlock>();

                // solange es im 1. Datenblock noch etwas zu kopieren gibt
                while (CurrentMsgLength > ParaDataBlock.MinimumDataSize)
                {
                    // wenn Liste leer, Schleife verlassen
                    if (ParaData.Count == 0) break;

                    // Example: with a budget of 100, a 60-byte block fits after its header (100 -
                    // 8 = 92) and leaves 32. A following 40-byte block only gets 32 - 8 = 24 bytes
                    // as a partial block.
                    CurrentMsgLength -= (ushort)ParaDataBlock.MinimumDataSize;

                    // nimm ganzen Block
                    if (CurrentMsgLength >= ParaData[0].DataLength)
                    {
                        // Whole blocks are moved, not copied, so the result shares these objects.
                        Msg.ParaData.Add(ParaData[0]);
                        CurrentMsgLength -= ParaData[0].DataLength;
                        ParaData.RemoveAt(0); // Block wird aus seiner ursprünglichen Position in die neue Message verschoben 
                    }
                    // nimm nur einen Anteil
                    else
                    {
                        // Takes as many whole subindices as fit into the remaining bytes.
                        ParaDataBlock NewBlock = ParaData[0].GetSubBlock(CurrentMsgLength);

                        // passt kein ganzer Subindex mehr hinein, kommt der Block in die nächste Message
                        if (NewBlock.SubIdCount > 0)
                        {
                            // A partial block with zero subindices is left for the next message.
                            Msg.ParaData.Add(NewBlock); // neuer Block wird in neue Message verschoben
                            ParaData[0].RemoveSubBlock(NewBlock); // dieselben Daten werden aus ursprünglichem Block entfernt
                        }
                        // A partial block always ends the current message.
                        CurrentMsgLength = 0;
                    }

                }
                // nichts passt in eine leere Message: die Nachricht lässt sich nicht aufteilen
                if (Msg.ParaData.Count == 0) throw new InvalidCodingException();
                // Throws when not even one subindex fits into an empty message, which would
                // otherwise loop forever.
                Result.Add(Msg);
            }

            return Result;
        }

        public ParameterTunnelMessage(Entangled.MessageType Type, uint BindingId, List<ParaDataBlock> ReqList)
        {
            this.Type = Type;
            this.BindingId = BindingId;
            this.ParaData = ReqList;
        }

        /// <summary>
        /// NumOfBytesAvailable counts from the BindingId on, so it includes the 4 tunnel header
        /// bytes.
        /// </summary>
        public static ParameterTunnelMessage FromStream(Stream stream, Entangled.MessageType Type, int NumOfBytesAvailable, bool OnlyHeaders)
        {
            ParameterTunnelMessage m = new ParameterTunnelMessage();
            BinaryReader r = new BinaryReader(stream);
            List<ParaDataBlock> newParaData = new List<ParaDataBlock>();

            m.BindingId = r.ReadUInt32();
            m.Type = Type;

            NumOfBytesAvailable -= MessageCodingStream.TunnelHeaderLength;

            // Any read error, such as a short stream, ends parsing silently. The blocks read so
            // far are returned.
            try
            {
                // The loop needs at least 8 bytes, so the block readers never return null here.
                while (NumOfBytesAvailable >= ParaDataBlock.MinimumDataSize)
                {
                    ParaDataBlock block;

                    // Block-Header
                    if (OnlyHeaders)
                        block = ParaDataBlock.BlockHeaderFromStream(stream, ref NumOfBytesAvailable);
                    // komplette Message
                    else
                        block = ParaDataBlock.BlockFromStream(stream, ref NumOfBytesAvailable);

                    newParaData.Add(block);
                }
            }
            catch
            {
                // irgendwas ist falsch gelaufen auf dem Weg hierhier...
            }

            m.ParaData = newParaData;

            return m;
        }

        public void ToStream(System.IO.Stream stream)
        {
            // Per block: DataLength, ParaId, SubId, SubIdCount as u16, then the raw data. The
            // writer is left open.
            BinaryWriter w = new BinaryWriter(stream);

            w.Write(this.BindingId);            

            for (int i = 0; i < this.ParaData.Count; i++)
            {
                w.Write(this.ParaData[i].DataLength);
                w.Write(this.ParaData[i].ParaId);
                w.Write(this.ParaData[i].SubId);
                w.Write(this.ParaData[i].SubIdCount);
                // Data bytes are written only when both a length and an array are present.
                if ((this.ParaData[i].DataLength > 0) && (this.ParaData[i].Data != null))
                    w.Write(this.ParaData[i].Data);
            }
        }

        public override string ToString()
        {
            return "ParameterTunnelMessage";
        }



        public class ParaDataBlock
        {
            public UInt16 DataLength { get; internal set; }
            public UInt16 ParaId { get; private set; }
            public UInt16 SubId { get; private set; }
            public UInt16 SubIdCount { get; internal set; }
            public byte[] Data { get; internal set; }
            // nullterminierte Strings verschiedener Länge (nicht je Subindex gleich groß)
            private bool Strings;

            private ParaDataBlock()
            {                
            }

            /// <summary>
            /// DataLength is taken from the array so the two cannot disagree. A null array gives
            /// length 0.
            /// </summary>
            public ParaDataBlock(ushort ParaId, ushort SubId, ushort SubIdCount, byte[] Data)
            {
                this.ParaId = ParaId;
                this.SubId = SubId;
                this.SubIdCount = SubIdCount;
                if (Data != null)
                    this.DataLength = (UInt16)Data.Length;
                else
                    this.DataLength = 0;
                this.Data = Data;
            }

            public ParaDataBlock(ushort ParaId, ushort SubId, ushort SubIdCount, TALTEDEX.Interface.Parameter.DataTypes DataType, object[] Data)
            {
                this.ParaId = ParaId;
                this.SubId = SubId;
                this.SubIdCount = SubIdCount;
                if (Data != null)
                {
                    // Strings werden nullterminiert übertragen
                    if (DataType == TALTEDEX.Interface.Parameter.DataTypes.TYPE_string)
                    {
                        // Marks the block so GetSubBlock splits only at zero terminators.
                        this.Strings = true;
                        this.DataLength = 0;
                        for (int i = 0; i < SubIdCount; i++)
                        {
                            string s = (string)Data[i];
                            // One extra byte per string for its terminator. For example, "ab" and
                            // "c" give 3 + 2 = 5.
                            this.DataLength += (ushort)(s.Length + 1);
                        }
                    }
                    else
                        this.DataLength = (UInt16)(Data.Length * TALTEDEX.Interface.Parameter.DataTypeSize(DataType));
                }
                else
                    this.DataLength = 0;

                // The buffer is fixed-size. A MemoryStream over it cannot grow, so the writes
                // below must fit into DataLength.
                this.Data = new byte[this.DataLength];

                using (MemoryStream ms = new MemoryStream(this.Data))
                {
                    using (BinaryWriter w = new BinaryWriter(ms))
                    {
                        for (int i = 0; Data != null && i < SubIdCount; i++)
                            TALTEDEX.Interface.Parameter.WriteDataToStream(w, DataType, Data[i]);
                    }
                }
            }

            /// <summary>
            /// Returns the leading part of the block that fits into MaxLength, made of whole
            /// subindices only.
            /// </summary>
            public ParaDataBlock GetSubBlock(UInt16 MaxLength)
            {
                // Wenn der ganze Block in MaxLength passt, wird er selbst zurückgegeben
                if (DataLength <= MaxLength) return this;

                if (SubIdCount == 0) throw new InvalidCodingException();
                // Fixed-size values split evenly. For example, 40 bytes over 10 subindices is 4
                // each, so MaxLength 18 gives 4 subindices and 16 bytes.
                uint DataSizePerIndex = (uint)DataLength / SubIdCount;
                if (DataSizePerIndex == 0) throw new InvalidCodingException();
                ushort MaxSubIds = (ushort)(MaxLength / DataSizePerIndex);
                uint SubBlockLength = MaxSubIds * DataSizePerIndex;
                // Strings nur ganz übernehmen: bis zur letzten Null, die in MaxLength passt
                if (Strings)
                {
                    // For strings, counts the terminators within the first MaxLength bytes. The
                    // cut goes just after the last one. For example, "ab\0cde\0" with MaxLength 5
                    // gives 1 string of 3 bytes.
                    MaxSubIds = (ushort)Data.Take(MaxLength).Count(b => b == 0);
                    // With no terminator in range, LastIndexOf returns -1, giving 0 bytes and 0
                    // subindices.
                    SubBlockLength = (uint)(Array.LastIndexOf(Data, (byte)0, MaxLength - 1) + 1);
                }
                // Created with null data and filled below, so the sub-block shares no array with
                // this block.
                ParaDataBlock NewBlock = new ParaDataBlock(ParaId, SubId, MaxSubIds, null);
                NewBlock.Data = new byte[SubBlockLength];
                Array.Copy(Data, 0, NewBlock.Data, 0, SubBlockLength);
                NewBlock.DataLength = (ushort)SubBlockLength;

                return NewBlock;
             }

            /// <summary>
            /// Block must be a leading part of this one, as returned by GetSubBlock.
            /// </summary>
            public void RemoveSubBlock(ParaDataBlock Block)
            {
                byte[] NewData = new byte[DataLength - Block.DataLength];
                Array.Copy(Data, Block.DataLength, NewData, 0, DataLength - Block.DataLength);
                Data = NewData;
                DataLength -= Block.DataLength;
                // Example: SubId 0 with count 10, after removing 4 subindices, becomes SubId 4
                // with count 6.
                SubId += Block.SubIdCount;
                SubIdCount -= Block.SubIdCount;
            }

            public static ParaDataBlock BlockHeaderFromStream(Stream stream, ref int NumOfBytesAvailable)
            {
                ParaDataBlock ParaDataBlock = new ParaDataBlock();
                BinaryReader r = new BinaryReader(stream);

                // wenn weniger als 8 Bytes zu lesen sind, müssen wir ab hier gar nicht erst weitermachen
                if (NumOfBytesAvailable < MinimumDataSize) return null;
                ParaDataBlock.DataLength = r.ReadUInt16();
                ParaDataBlock.ParaId = r.ReadUInt16();
                ParaDataBlock.SubId = r.ReadUInt16();
                ParaDataBlock.SubIdCount = r.ReadUInt16();
                ParaDataBlock.Data = null;
                // Only the 8 header bytes are counted, and Data stays null.
                NumOfBytesAvailable -= MinimumDataSize;

                return ParaDataBlock;
            }

            public static ParaDataBlock BlockFromStream(Stream stream, ref int NumOfBytesAvailable)
            {
                ParaDataBlock ParaDataBlock = new ParaDataBlock();
                BinaryReader r = new BinaryReader(stream);

                // wenn weniger als 8 Bytes zu lesen sind, müssen wir ab hier gar nicht erst weitermachen
                if (NumOfBytesAvailable < MinimumDataSize) return null; 

                ParaDataBlock.DataLength = r.ReadUInt16();
                ParaDataBlock.ParaId = r.ReadUInt16();
                ParaDataBlock.SubId = r.ReadUInt16();
                ParaDataBlock.SubIdCount = r.ReadUInt16();
                NumOfBytesAvailable -= MinimumDataSize;

                if (ParaDataBlock.DataLength > 0)
                {
                    // ReadBytes may return fewer bytes on a short stream. The counter is still
                    // reduced by the declared length.
                    ParaDataBlock.Data = r.ReadBytes(ParaDataBlock.DataLength);
                    NumOfBytesAvailable -= ParaDataBlock.DataLength;
                }
                else
                {
                    ParaDataBlock.Data = null;
                }

                return ParaDataBlock;
            }

            public uint Size
            {
                get
                {
                    uint s = 0;
                    s += 2;
                    s += 2;
                    s += 2;
                    s += 2;
                    // Data bytes are only counted when an array is present. Header-only blocks
                    // report 8.
                    if (Data != null) s += DataLength;
                    return s;
                }
            }

            /// <summary>
            /// Size of the fixed block header: four u16 fields.
            /// </summary>
            public static int MinimumDataSize
            {
                get
                {
                    return 2 +  // Länge
                           2 +  // ParaID
                           2 +  // SubID
                           2;   // Anzahl SubID
                }
            }

            /// <summary>
            /// An access result is one u16, so exactly 2 data bytes are required. Any other length
            /// throws InvalidCodingException.
            /// </summary>
            public Entangled.ParameterAccessResult GetParameterAccessResult()
            {
                //wenn die Daten länge nicht stimmt, gibt's Ärger!
                if (this.DataLength != 2) throw new InvalidCodingException();

                using( MemoryStream ms = new MemoryStream(this.Data))
                {
                    using(BinaryReader r = new BinaryReader(ms))
                    {
               
                            return (Entangled.ParameterAccessResult)r.ReadUInt16();
                    }

                }



            }

        }

    }



    /// <summary>
    /// Message zur Übertragung eines Files
    /// </summary>
    public class FileTransferMessage
    {
        public Entangled.FileOperation FileOperationCmd { get; set; }

        /// <summary>
        /// Eine Datei-Übertragung zwischen zwei Geräten laeuft unter einer eindeutigen BindingId 
        /// </summary>
        public uint BindingId { get; set; }

        /// <summary>
        /// Datenteil
        /// </summary>
        public byte[] Data { get; set; }
    }

    /// <summary>
    /// Message zur Abfrage der Geräteinformation
    /// </summary>
    public class DiscoverMessage
    {
        /// <summary>
        /// Durch den Server auszulesen, um die Maximale Nachrichtenlänge zu bestimmen
        /// </summary>
        public ushort MaxPacketLength { get; set; }
        /// <summary>
        /// Teil der Device Identification nach Entangled-Konformität
        /// siehe [Entangled BT IF]
        /// </summary>
        public ushort ProductId { get; set; }
        /// <summary>
        /// Teil der Device Identification nach Entangled-Konformität
        /// siehe [Entangled BT IF]
        /// </summary>
        public ushort HardwareId { get; set; }
        /// <summary>
        /// Teil der Device Identification nach Entangled-Konformität
        /// siehe [Entangled BT IF]
        /// </summary>
        public byte VersionHigh { get; set; }
        /// <summary>
        /// Teil der Device Identification nach Entangled-Konformität
        /// siehe [Entangled BT IF]
        /// </summary>
        public byte VersionLow { get; set; }
        /// <summary>
        /// Teil der Device Identification nach Entangled-Konformität
        /// siehe [Entangled BT IF]
        /// </summary>
        public string DeviceSerialNumber { get; set; }
        /// <summary>
        /// Teil der Device Identification nach Entangled-Konformität
        /// siehe [Entangled BT IF]
        /// </summary>
        public string FirmwareIdentification { get; set; }

        public override string ToString()
        {
            return "MaxPacketLength = " + this.MaxPacketLength.ToString() + Environment.NewLine +
                this.FirmwareIdentification  + Environment.NewLine +
                this.DeviceSerialNumber;
        }
    }


    /// <summary>
    /// Message zur Übertragung von Text
    /// </summary>
    public class EventMessage
    {
        public UInt16 Type { get; set; }
        public UInt16 SubType { get; set; }
        public String Text { get; set; }

        public override string ToString()
        {
            // Produces "Type-SubType Text", for example "3-1 text".
            return Type.ToString() + '-' + SubType.ToString() + ' ' + Text;
        }
    }

}
