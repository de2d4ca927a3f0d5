using System;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;

namespace Entangled
{
    /// <summary>
    /// Klasse, um Entangled-Nachrichten zu kapseln.
    /// Enthält u.a. alle Methoden um die Messages VOR DER SEGMENTIERUNG aufzubereiten
    /// und in einen Stream zu schreiben bzw. vom Stream zu lesen.
    /// </summary>
    class MessageCodingStream
    {
        /// <summary>
        /// Dekodiert die Header-Werte einer Nachricht. Der Header ist der Anfang jeder Entangled-Message.
        /// Es wird die Gesamtlänge der Message in Bytes, die Binding-Guid, ob es sich um eine segmentierte
        /// Nachricht handelt, sowie welcher Teil an den Methodenaufrufer zurückgegeben.
        /// </summary>
        /// <param name="stream">DEKODIERUNG: Stream enthält Bytes inklusive Header</param>
        /// <param name="Guid">Binding-GUID</param>
        /// <param name="MessageLength">Länge der gesamten Nachricht ohne Header (in Bytes)</param>
        /// <param name="SegmentedMessage">Ist die Nachricht segmentiert?</param>
        /// <param name="SegmentNumber">Segmentnummer</param>
        public static void DecodeMessageHeader(Stream stream, out UInt64 Guid, out ushort MessageLength, out bool SegmentedMessage, out ushort SegmentNumber)
        {
            // The reader is not disposed so the caller's stream stays open. All values are
            // little-endian.
            BinaryReader readerstream = new BinaryReader(stream);

            Guid = readerstream.ReadUInt64();

            // Protocol version field. EncodeMessageHeader writes 1 here, and it is not checked
            // when reading.
            readerstream.ReadUInt16();

            // The field is taken to include the 16 header bytes. For example, 40 becomes 24 after
            // the subtraction below, and a value under 16 throws InvalidCodingException.
            MessageLength = readerstream.ReadUInt16();

            SegmentNumber = readerstream.ReadUInt16();

            // Any nonzero segment count marks the message as segmented.
            UInt16 segmentCount = readerstream.ReadUInt16();

            if (segmentCount > 0) SegmentedMessage = true;
            else
                SegmentedMessage = false;

            //Header abziehen
            if (MessageLength < MessageHeaderLength) throw new InvalidCodingException();
            // Header fields total 8 + 2 + 2 + 2 + 2 = 16 bytes, matching MessageHeaderLength.
            MessageLength = (ushort)(MessageLength - MessageHeaderLength);
        }
        /// <summary>
        /// Dekodiert die Art der Nachricht (Type), sowie ein Ergebniscode desselben.
        /// </summary>
        /// <param name="stream">DEKODIERUNG: Stream enthält Bytes inklusive Header</param>
        /// <param name="MsgType">Message Type</param>
        /// <param name="ResultCode">bei Response ist dieser ungleich null. Identifiziert den Fehlercode.</param>
        /// <param name="MessageLength">Länge der Message abzüglich Header wird vermindert um die Länge des TypeFeldes.</param>
        public static void DecodeMessageType(Stream stream, out MessageType MsgType, out ResultCode ResultCode, ref ushort MessageLength)
        {
            // Reads 1 + 2 = 3 bytes, matching MessageTypeLength.
            BinaryReader readerstream = new BinaryReader(stream);

            MsgType = (MessageType)readerstream.ReadByte();

            // Any u16 is cast, so values outside the ResultCode members pass through unchanged.
            ResultCode = (ResultCode)readerstream.ReadUInt16();

            //Typenfeld abziehen
            if (MessageLength < MessageTypeLength) throw new InvalidCodingException();
            // A remaining length under 3 throws InvalidCodingException.
            MessageLength = (ushort)(MessageLength - MessageTypeLength);
        }
        /// <summary>
        /// Dekodiert die Daten einer Discover Nachricht, indem der Stream gelesen wird.
        /// </summary>
        /// <param name="stream">DEKODIERUNG: Stream enthält Nachricht inklusive Header und Type</param>
        /// <returns>DiscoverMessage</returns>
        public static DiscoverMessage DecodeDiscoverMessage(Stream stream)
        {
            // Fixed layout of 2 + 2 + 2 + 1 + 1 + 20 + 32 = 60 bytes after header and type.
            DiscoverMessage m = new DiscoverMessage();
            BinaryReader readerstream = new BinaryReader(stream);

            m.MaxPacketLength = readerstream.ReadUInt16();
            m.ProductId = readerstream.ReadUInt16();
            m.HardwareId = readerstream.ReadUInt16();
            m.VersionHigh = readerstream.ReadByte();
            m.VersionLow = readerstream.ReadByte();

            // ReadBytes returns fewer bytes at end of stream. The loops below use the actual
            // lengths.
            byte[] ByteSerialNo = readerstream.ReadBytes(20);
            byte[] ByteIdentification = readerstream.ReadBytes(32);

            string sSerialNo = "";
            string sIdentification = "";

            // Text ends at the first zero byte or at the field end. Each byte becomes one char
            // with no decoding, so only single-byte characters come through as sent.
            for (int i = 0; i < ByteSerialNo.Length; i++)
            {
                if (ByteSerialNo[i] == 0x00) break;
                sSerialNo += (char)ByteSerialNo[i];
            }

            for (int i = 0; i < ByteIdentification.Length; i++)
            {
                if (ByteIdentification[i] == 0x00) break;
                sIdentification += (char)ByteIdentification[i];
            }
           
            m.DeviceSerialNumber = sSerialNo;
            m.FirmwareIdentification = sIdentification;

            return m;
        }

        /// <summary>
        /// Dekodiert die Daten einer ParameterTunnel-Nachricht
        /// </summary>
        /// <param name="stream">DEKODIERUNG: Stream enthält Nachricht inklusive Header und Type</param>
        /// <param name="Type">Message Type</param>
        /// <param name="NumOfBytesAvailable">Anzahl der noch lesbaren Bytes</param>
        /// <param name="ContainsHeaderOnly">Nur Block-Header ohne Daten lesen?</param>
        /// <returns>ParameterTunnelMessage</returns>
        public static ParameterTunnelMessage DecodeTunnelMessage(Stream stream, Entangled.MessageType Type, int NumOfBytesAvailable, bool ContainsHeaderOnly)
        {
            return ParameterTunnelMessage.FromStream(stream, Type, NumOfBytesAvailable, ContainsHeaderOnly);
        }

        /// <summary>
        /// Dekodiert die Daten einer File Transfer Nachricht.
        /// Die Rest-MessageLength wird errechnet und mit der Länge, die übergeben wird verglichen.
        /// Nachricht wird nicht ausgewertet, wenn stimmt die rechnung nicht.
        /// </summary>
        /// <param name="stream">DEKODIERUNG: Stream enthält Nachricht inklusive Header und Type</param>
        /// <param name="MessageLength">Länge der gesamten Nachricht</param>
        /// <returns>FileTransferMessage</returns>
        public static FileTransferMessage DecodeFileTransferMessage(Stream stream, ushort MessageLength)
        {
            FileTransferMessage m = new FileTransferMessage();
            BinaryReader readerstream = new BinaryReader(stream);

            // Needs at least 6 bytes (4 BindingId + 2 operation), otherwise null is returned.
            if (MessageLength < (sizeof(UInt32) + sizeof(UInt16)))
                return null;

            // Data bytes after the 6-byte header are not read here.
            m.BindingId = readerstream.ReadUInt32();
            MessageLength = (ushort)(MessageLength - 4);

            m.FileOperationCmd = (FileOperation)readerstream.ReadUInt16();
            MessageLength = (ushort)(MessageLength - 2);

            return m;
        }
        /// <summary>
        /// Dekodiert die Daten einer Binding/Pairing Request-Nachricht im Stream nach BindingId und ClientGUID
        /// </summary>
        /// <param name="stream">DEKODIERUNG: Stream enthält Nachricht inklusive Header und Type</param>
        /// <param name="Guid">ClientGuid, die der Server zurückgeben soll...</param>
        /// <param name="BindingId">BindingId übergegeben vom Client</param>
        public static void DecodeBindingMessage(Stream stream, out UInt64 Guid, out uint BindingId)
        {
            // Reads 8 + 4 = 12 bytes, the same layout EncodeBindingMessage writes.
            BinaryReader readerstream = new BinaryReader(stream);

            Guid = readerstream.ReadUInt64();

            BindingId = readerstream.ReadUInt32();

        }
        /// <summary>
        /// Decodiert einen UInt32-Wert aus einem Stream.
        /// Funktion dient dazu, möglichst alle UInt32-Byteumwandlungen in der MessageCodingStream-Klasse unterzubringen.
        /// </summary>
        /// <param name="stream">DEKODIERUNG: Stream enthält Nachricht inklusive Header und Type</param>
        /// <returns>UInt32</returns>
        public static UInt32 DecodeUInt32(Stream stream)
        {
            BinaryReader readerstream = new BinaryReader(stream);
            return readerstream.ReadUInt32();
        }
        /// <summary>
        /// Helferfunktion zur Dekodierung einer Status-Message, siehe Entangled Dokumentation
        /// </summary>
        /// <param name="stream">DEKODIERUNG: Stream enthält Nachricht inklusive Header und Type</param>
        /// <param name="MessageLength"></param>
        /// <param name="status"></param>
        public static void DecodeStatusMessage(Stream stream, uint MessageLength, out string status)
        {
            // ReadString expects a 7-bit-encoded length prefix before the text.
            BinaryReader readerstream = new BinaryReader(stream, Encoding.UTF7);
            status = readerstream.ReadString();
        }
        
        /// <summary>
        /// Kodiert die Kopfdaten einer Entangled-Nachricht.
        /// </summary>
        /// <param name="stream">KODIERUNG: Stream enthält Nachricht mit Header</param>
        /// <param name="Guid">Binding-GUID</param>
        /// <param name="MessageLength">Länge der Message OHNE Header in Bytes (restliche Länge in Bytes)</param>
        public static void EncodeMessageHeader(Stream stream, UInt64 Guid, ushort MessageLength)
        {
            // Entangled Header: 64bit Guid,  u16 Protocol Version(1), xx16 Länge(ohne Header!), u16 Segmentnummer (momentan nicht genutzt), u16 Segmentanzahl (momentan nicht genutzt)         
            BinaryWriter headerstream = new BinaryWriter(stream);
            // Writes 8 + 2 + 2 + 4 = 16 bytes, matching MessageHeaderLength. The writer is not
            // disposed so the stream stays open.
            headerstream.Write(Guid);
            // Protocol version. DecodeMessageHeader skips this field when reading.
            headerstream.Write((UInt16)1);
            // DecodeMessageHeader subtracts 16 from this field. The value written here and the
            // value expected there must use the same convention.
            headerstream.Write(MessageLength);
            // A single u32 zero fills both u16 fields, segment number and segment count, so the
            // message counts as unsegmented.
            headerstream.Write((UInt32)0);
        }
        /// <summary>
        /// returns Entangled Header Länge in Byte
        /// </summary>
        public static UInt16 MessageHeaderLength
        {
            // Must equal the bytes written by EncodeMessageHeader and read by DecodeMessageHeader.
            get { return 16; }
        }

        /// <summary>
        /// Writes 1 byte of type plus a u16 result code, 3 bytes in total.
        /// </summary>
        public static void EncodeMessageType(Stream stream, MessageType Type, ResultCode ResultCode)
        {
            // Entangled Nachricht Type muss mit dem MessageTyp-Entanglekonstrukt geföllt sein
            BinaryWriter typestream = new BinaryWriter(stream);

            typestream.Write((byte)Type);

            typestream.Write((UInt16)ResultCode);

            // 3 Byte
        }
        public static UInt16 MessageTypeLength
        {
            // Must match the 3 bytes written by EncodeMessageType and read by DecodeMessageType.
            get { return 3; }
        }

        /// <summary>
        /// Kodiert das Körperteil der ParameterTunnel Entangled Message: Subindex- und ParameterID-Reader und?Writer.
        /// </summary>
        /// <param name="stream">KODIERUNG: Stream enthält Nachricht mit Header</param>
        /// <param name="Msg">Parameter-Tunnel-Nachricht mit vorgegebenen Daten und Methodencalls</param>
        public static void EncodeTunnelMessage(Stream stream, ParameterTunnelMessage Msg)
        {
            Msg.ToStream(stream);
        }
        public static UInt16 TunnelHeaderLength
        {
            // FromStream subtracts this from the bytes available before reading blocks.
            get { return 4; } //BindingId
        }

        public static void EncodeBindingMessage(Stream stream,  ulong Guid, uint BindingId)
        {
            BinaryWriter messagestream = new BinaryWriter(stream);
            messagestream.Write(Guid);

            messagestream.Write(BindingId);

        }

        /// <summary>
        /// Writes 4 + 2 = 6 bytes, the minimum DecodeFileTransferMessage accepts.
        /// </summary>
        public static void EncodeFileTransferHeader(Stream stream, uint BindingId, FileOperation Type)
        {
            BinaryWriter messagestream = new BinaryWriter(stream);
            messagestream.Write(BindingId);

            messagestream.Write((ushort)Type);
        }

        public static void EncodeFileTransferMessage(Stream stream, FileTransferMessage Msg)
        {
            MessageCodingStream.EncodeFileTransferHeader(stream, Msg.BindingId, Msg.FileOperationCmd);

            if (Msg.Data != null && Msg.Data.Length > 0)
            {
                BinaryWriter bw = new BinaryWriter(stream);

                // Data is written raw with no length prefix. The receiver finds its size from the
                // message length.
                bw.Write(Msg.Data);
            }
        }

    }
}
