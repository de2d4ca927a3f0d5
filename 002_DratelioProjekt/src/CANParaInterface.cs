/*
 * Reads and writes device parameters over a CAN bus for one device address, using 8-byte PCAN
 * extended frames. Each request's ID is an access code plus the low 5 bits of the address. Its
 * payload holds the data type or the value, then a SubID and the ParaID. Every request goes
 * through CAN.WaitForParaAccessMessage, which gets a send callback and the fields to match; on
 * success the code reads the reply back from the same Msg variable. Most requests get four tries
 * before DeviceRemoved is raised. String parameters move one byte per frame, with the SubID in the
 * high byte and a byte index in the low byte of the 16-bit SubID field.
 */
using System;
using System.IO;

namespace TALTEDEX.Interface
{
    public class CANParaInterface : ParaInterface
    {
        /// <summary>
        /// Bussystem an dem die Gegenstelle hängt
        /// </summary>
        CanNetworkPort CAN;
        /// <summary>
        /// Adresse des Gerätes am CAN-Bus
        /// </summary>
        uint _DevAdr;
        /// <summary>
        /// Zugehöriges Geräteobjekt
        /// </summary>
        public Device Device;
        /// <summary>
        /// Wird ausgelöst wenn das Gerät nicht mehr Reagiert
        /// </summary>
        public event EventHandler DeviceRemoved;
        /// <summary>
        /// Wird ausgelöst wenn Parameter gelesen wurden
        /// </summary>
        public event EventHandler ParameterRead;
        /// <summary>
        /// Wird ausgelöst wenn Parameter geschrieben wurden
        /// </summary>
        public event EventHandler ParameterWritten;

        /// <summary>
        /// Adresse des Gerätes am CAN-Bus
        /// </summary>
        public uint DeviceAddress
        {
            // Only the low 5 bits of this value reach the bus, since every message ID adds _DevAdr
            // & 0x1F; address 0x25 is sent as 0x05.
            get { return _DevAdr; }
        }

        /// <summary>
        /// PCAN-Adapterindex des CAN-Netzwerkes
        /// </summary>
        public uint CanAdapterIndex
        {
            get { return CAN.AdapterIndex; }
        }

        /// <summary>
        /// Erstellt eine neue CAN-Schnittstelle
        /// </summary>
        /// <param name="Port">Port über den kommuniziert werden soll</param>
        /// <param name="Address">Adresse des Gerätes am Bus</param>
        public CANParaInterface(CanNetworkPort Port, uint Address)
        {
            // Nothing is sent here; the port and address are only stored, and the Device field
            // stays unset until a caller assigns it.
            CAN = Port;
            _DevAdr = Address;
        }

        #region Interfacefunktionen

        /// <summary>
        /// Gibt wieder um welche Schnittstelle es sich handelt
        /// </summary>
        public string Address
        {
            get
            {
                // Gives text such as " CAN1: 5", with a leading space, built from the adapter
                // index and the full stored address.
                return " CAN" + CAN.AdapterIndex.ToString() + ": " + _DevAdr.ToString();
            }
        }

        /// <summary>
        /// Lesen eines Parameters über CAN
        /// </summary>
        /// <param name="p">Parameter den man lesen will</param>
        /// <returns>Parameterwerte als String</returns>
        public string[] ReadFromDevice(Parameter p)
        {
            // String parameters need the multi-frame protocol, so the data type picks the transfer
            // routine.
            if (p.DataType == Parameter.DataTypes.TYPE_string)
                CAN_StringParameterLesen(p);
            else
                CAN_ParameterLesen(p);

            // The read stores into p._Data and the result is taken from p afterwards, so a SubID
            // that timed out keeps its earlier content.
            return p.Values;
        }

        /// <summary>
        /// Reads a single SubID; for non-string types no ParameterRead event is raised on this
        /// path.
        /// </summary>
        public string ReadFromDevice(Parameter p, ushort SubID)
        {
            if (p.DataType == Parameter.DataTypes.TYPE_string)
                CAN_StringParameterLesen(p, SubID);
            else
                CAN_ParameterLesen(p, SubID);

            return p.Values[SubID];
        }

        public T ReadFromDevice<T>(Parameter p, ushort SubID)
        {
            if (p.DataType == Parameter.DataTypes.TYPE_string)
                CAN_StringParameterLesen(p, SubID);
            else
                CAN_ParameterLesen(p, SubID);

            // The cast unboxes the stored object, so T must match the runtime type that was
            // stored, or an InvalidCastException follows; a null entry gives default(T).
            if (p._Data[SubID] != null)
                return (T)p._Data[SubID];
            else
                return default(T);
        }

        public T[] ReadFromDevice<T>(Parameter p)
        {
            if (p.DataType == Parameter.DataTypes.TYPE_string)
                CAN_StringParameterLesen(p);
            else
                CAN_ParameterLesen(p);

            // The result is sized by AnzahlWerte while the read loops over SubIDCount; entries
            // that are still null stay at default(T).
            T[] Data = new T[p.AnzahlWerte];
            
            for (int i = 0; i < p.AnzahlWerte; i++)
                if (p._Data[i] != null)
                    Data[i] = (T)p._Data[i];

            return Data;
        }


        public bool WriteToDevice(Parameter p, string[] values)
        {
            if (p.DataType == Parameter.DataTypes.TYPE_string)
                return CAN_StringParameterSchreiben(p, values);
            else
                return CAN_ParameterSchreiben(p, values);
        }


        /// <summary>
        /// For string parameters the whole Values array, with this one entry replaced, is sent, so
        /// every SubID is rewritten; other types send only this SubID.
        /// </summary>
        public bool WriteToDevice(Parameter p, ushort SubID, string value)
        {
            string[] v = p.Values;
            v[SubID] = value;
            if (p.DataType == Parameter.DataTypes.TYPE_string)
                return CAN_StringParameterSchreiben(p, v);
            else
                return CAN_ParameterSchreiben(p, SubID, value);
        }

        public bool WriteToDevice<T>(Parameter p, T[] values)
        {
            if (p.DataType == Parameter.DataTypes.TYPE_string)
                return CAN_StringParameterSchreiben(p, Array.ConvertAll(values, v => v.ToString()));
            else
                return CAN_ParameterSchreiben<T>(p, values);
        }

        public bool WriteToDevice<T>(Parameter p, ushort SubID, T value)
        {
            if (p.DataType == Parameter.DataTypes.TYPE_string)
                return CAN_StringParameterSchreiben(p, SubID, value.ToString());
            else
                return CAN_ParameterSchreiben<T>(p, SubID, value);
        }


        #endregion

        #region CAN-Kommunikationsfunktionen

        #region Lesen

        /// <summary>
        /// Lesen eines Parameters mit allen möglichen SubIDs
        /// </summary>
        private void CAN_ParameterLesen(Parameter p)
        {
            // Each SubID gets its own request, in ascending order; a timeout on one raises
            // DeviceRemoved, and the loop still goes on to the next SubID.
            for (ushort i = 0; i < p.SubIDCount; i++)
                CAN_ParameterLesen(p, i);

            // Raised once after all SubIDs, even if some of them timed out.
            if (ParameterRead != null) ParameterRead(this, new ParameterEventArg(p));
        }

        /// <summary>
        /// Lesen eines Parameters mit einer bestimmten SubID
        /// </summary>
        private void CAN_ParameterLesen(Parameter p, ushort SubID)
        {
            Peak.Can.Basic.TPCANMsg Msg;
            ushort Retries = 0;

            // Den Sendepuffer Vorbereiten
            Msg = new Peak.Can.Basic.TPCANMsg();
            // The request ID is the PARA_READ code plus the 5-bit device address.
            Msg.ID = (uint)CanNetworkPort.CanParaAccessMsgIds.PARA_READ + (_DevAdr & 0x1F);
            Msg.LEN = 8;
            Msg.MSGTYPE = Peak.Can.Basic.TPCANMessageType.PCAN_MESSAGE_EXTENDED;
            Msg.DATA = new byte[8];
            // The stream has a fixed size over Msg.DATA, so the data type as a 4-byte uint, the
            // 2-byte SubID and the ParaID have to fit into the 8 bytes, written little-endian.
            using (MemoryStream MS = new MemoryStream(Msg.DATA, 0, 8))
            {
                BinaryWriter BW = new BinaryWriter(MS);
                BW.Write((uint)p.DataType);
                BW.Write(SubID);
                BW.Write(p.ParaID);
                BW.Flush();
            }
            // Eine CAN-Nachricht senden und die Antwort dazu lesen
            do
            {
                // Retries goes 1, 2, 3, 4 before the loop ends, so there are four tries in all.
                Retries++;
                // The callback sends the request; when a matching reply arrives, Msg holds that
                // reply.
                if (CAN.WaitForParaAccessMessage(() =>
                {
                    CAN.SendMessage(Msg);
                }, _DevAdr, p.ParaID, SubID, ref Msg))
                {
                    // A reply with any other ID still ends the method at the return below, without
                    // storing data and without retrying.
                    if (IsParaReadAccessAckMsg(Msg.ID))
                    {
                        // Gerätedaten auswerten
                        using (MemoryStream MS = new MemoryStream(Msg.DATA))
                        {
                            BinaryReader BR = new BinaryReader(MS);
                            // Generic.ReadDataFromStream decodes the reply payload from its first
                            // byte according to the parameter's type.
                            p._Data[SubID] = Generic.ReadDataFromStream(p, BR);
                        }
                    }
                    return;
                }
            } while (Retries <= 3);
            // Keine Antwort vom Gerät
            if (DeviceRemoved != null) DeviceRemoved(this, new DeviceEventArg(Device, 0));
        }

        /// <summary>
        /// Lesen eines Stringparameters mit allen möglichen SubIDs
        /// </summary>
        private void CAN_StringParameterLesen(Parameter p)
        {
            for (int i = 0; i < p.SubIDCount; i++)
                CAN_StringParameterLesen(p, (ushort)i);
        }

        /// <summary>
        /// Lesen eines Stringparameters mit bestimmter SubID
        /// </summary>
        private void CAN_StringParameterLesen(Parameter p, ushort SubID)
        {
            // String reads fetch one byte per request, and the device is asked for byte index
            // SigByteCounter each time.
            Peak.Can.Basic.TPCANMsg Msg;
            string Data = string.Empty;
            uint Size = 0;
            ushort Retries;
            // The reply at index 0 is the length byte and at most 255 characters follow, so 260
            // bytes is enough.
            byte[] RData = new byte[260];
            ushort SigByteCounter = 0;

            do
            {
                // Den Sendepuffer Vorbereiten
                Msg = new Peak.Can.Basic.TPCANMsg();
                Msg.ID = (uint)CanNetworkPort.CanParaAccessMsgIds.PARA_READ + (_DevAdr & 0x1F);
                Msg.LEN = 8;
                Msg.MSGTYPE = Peak.Can.Basic.TPCANMessageType.PCAN_MESSAGE_EXTENDED;
                Msg.DATA = new byte[8];
                // SubID goes in the high byte and the byte index in the low byte; SubID 2, index 3
                // gives 0x0203, and only the low 8 bits of SubID survive the cast.
                ushort SubIDLength = (ushort)((SubID << 8) + SigByteCounter);
                using (MemoryStream MS = new MemoryStream(Msg.DATA, 0, 8))
                {
                    BinaryWriter BW = new BinaryWriter(MS);
                    BW.Write((uint)p.DataType);
                    BW.Write(SubIDLength);
                    BW.Write(p.ParaID);
                    BW.Flush();
                }
                // Eine CAN-Nachricht senden und die Antwort dazu lesen
                Retries = 0;
                do
                {
                    Retries++;
                    if (CAN.WaitForParaAccessMessage(() =>
                    {
                        CAN.SendMessage(Msg);
                    }, _DevAdr, p.ParaID, SubIDLength, ref Msg))
                    {
                        // A reply that is not a read ACK counts as a failed try, and the same byte
                        // is requested again.
                        if (IsParaReadAccessAckMsg(Msg.ID))
                        {
                            // Gerätedaten auswerten
                            RData[SigByteCounter] = Msg.DATA[0];
                            if (SigByteCounter == 0)
                                Size = Msg.DATA[0];
                            SigByteCounter++;
                            // The transfer is done after Size + 1 replies; for "AB", Size is 2 and
                            // indexes 0, 1 and 2 are fetched before the counter (3) exceeds 2. An
                            // empty string ends after the first reply.
                            if (SigByteCounter > Size)
                            {
                                using (MemoryStream MS = new MemoryStream(RData))
                                {
                                    BinaryReader BR = new BinaryReader(MS);
                                    int DataSize = BR.ReadByte();
                                    Data = string.Empty;
                                    for (int j = 0; j < DataSize; j++)
                                    {
                                        try
                                        {
                                            // Each byte becomes a char directly, so only codes 0
                                            // to 255 can come back.
                                            Data += ((char)BR.ReadByte()).ToString();
                                        }
                                        catch { }
                                    }
                                    p._Data[SubID] = Data;
                                    // Unlike numeric reads, the event is raised for each SubID
                                    // that finishes.
                                    if (ParameterRead != null) ParameterRead(this, new ParameterEventArg(p));
                                }
                                return;
                            }
                            else
                            {
                                // The byte was accepted: the inner loop ends, and the outer loop
                                // asks for the next index with a fresh retry count.
                                Retries = 0;
                                break;
                            }
                        }
                    }
                } while (Retries <= 3);
                // After four failed tries for one byte, the read stops and falls through to
                // DeviceRemoved, and p._Data keeps its old value.
                if (Retries > 3)
                {
                    // Keine Antwort vom Gerät
                    break;
                }
            } while (true);
            if (DeviceRemoved != null) DeviceRemoved(this, new DeviceEventArg(Device, 0));
        }

        #endregion

        #region Schreiben

        /// <summary>
        /// Schreiben eines Parameters von allen SubIDs
        /// </summary>
        private bool CAN_ParameterSchreiben(Parameter p, string[] Value)
        {
            // Writes min(SubIDCount, Value.Length) SubIDs in order and stops at the first failure.
            for (ushort i = 0; i < p.SubIDCount; i++)
            {
                if (i >= Value.Length)
                    break;
                if (!CAN_ParameterSchreiben(p, i, Value[i])) return false;
            }

            // Raised only when every SubID that was tried succeeded.
            if (ParameterWritten != null) ParameterWritten(this, new ParameterEventArg(p));
            return true;
        }

        /// <summary>
        /// Schreiben eines Parameter mit bestimmter SubID
        /// </summary>
        private bool CAN_ParameterSchreiben(Parameter p, ushort SubID, string Value)
        {
            Peak.Can.Basic.TPCANMsg Msg;
            // A value that encodes to more than 4 bytes is refused before anything is sent.
            byte[] Data = Generic.GetValueData(p, Value);
            if (Data.Length > 4) return false;
            ushort Retries = 0;

            // Den Sendepuffer Vorbereiten
            Msg = new Peak.Can.Basic.TPCANMsg();
            // The write code depends on the data type, so the device learns the value's type from
            // the message ID.
            Msg.ID = (uint)GetParaWriteAccessMsgIdFromDataType(p.DataType) + (_DevAdr & 0x1F);
            Msg.LEN = 8;
            Msg.MSGTYPE = Peak.Can.Basic.TPCANMessageType.PCAN_MESSAGE_EXTENDED;
            Msg.DATA = new byte[8];
            using (MemoryStream MS = new MemoryStream(Msg.DATA, 0, 8))
            {
                BinaryWriter BW = new BinaryWriter(MS);
                int i = 0;
                // The value bytes are padded with zeros to 4 bytes, so SubID always starts at byte
                // 4; a 2-byte value 34 12 becomes 34 12 00 00.
                for (; i < Data.Length; i++)
                    BW.Write(Data[i]);
                for (; i < 4; i++)
                    BW.Write((byte)0);
                BW.Write(SubID);
                BW.Write(p.ParaID);
                BW.Flush();
            }
            // Eine CAN-Nachricht senden und die Antwort dazu lesen
            Retries = 0;
            do
            {
                Retries++;
                if (CAN.WaitForParaAccessMessage(() =>
                {
                    CAN.SendMessage(Msg);
                }, _DevAdr, p.ParaID, SubID, ref Msg))
                {
                    // ACK gives true and NAK gives false at once; any other reply uses up a try.
                    if (GetParaAccessMsgId(Msg.ID) == CanNetworkPort.CanParaAccessMsgIds.PARA_WRITE_ACK)
                        return true;
                    else if (GetParaAccessMsgId(Msg.ID) == CanNetworkPort.CanParaAccessMsgIds.PARA_WRITE_NAK)
                        return false;
                }
            } while (Retries <= 3);
            // Keine Antwort vom Gerät
            if (DeviceRemoved != null) DeviceRemoved(this, new DeviceEventArg(Device, 0));
            return false;
        }

        /// <summary>
        /// Schreiben eines Stringparameters beim CAN
        /// </summary>
        private bool CAN_StringParameterSchreiben(Parameter p, ushort SubID, string Value)
        {
            Peak.Can.Basic.TPCANMsg Msg;
            int ByteCount = 0;
            ushort Retries;
            // Value.Length + 2 frames are sent: the length byte, each character, and a closing
            // zero. For "Hi" these are 2, 'H', 'i', 0 at byte indexes 0 to 3.
            while (ByteCount < (Value.Length + 2))
            {
                // Den Sendepuffer Vorbereiten
                Retries = 0;
                Msg = new Peak.Can.Basic.TPCANMsg();
                // Each frame carries a single byte, so the uint8 write code is used whatever the
                // parameter's type.
                Msg.ID = (uint)GetParaWriteAccessMsgIdFromDataType(Parameter.DataTypes.TYPE_uint8) + (_DevAdr & 0x1F);
                Msg.LEN = 8;
                Msg.MSGTYPE = Peak.Can.Basic.TPCANMessageType.PCAN_MESSAGE_EXTENDED;
                Msg.DATA = new byte[8];
                // Same layout as in string reads: SubID in the high byte, the frame's byte index
                // in the low byte.
                ushort SubIDLength = (ushort)((SubID * 0x100) + ByteCount);
                using (MemoryStream MS = new MemoryStream(Msg.DATA, 0, 8))
                {
                    BinaryWriter BW = new BinaryWriter(MS);
                    // The length and each character are sent as one byte, so only their low 8 bits
                    // go out.
                    if (ByteCount == 0)
                        BW.Write((byte)Value.Length);
                    else if (ByteCount == (Value.Length + 1))
                        BW.Write((byte)0);
                    else
                        BW.Write((byte)Value[ByteCount - 1]);
                    // Three zero bytes fill the 4-byte value field ahead of SubIDLength.
                    BW.Write((byte)0);
                    BW.Write((byte)0);
                    BW.Write((byte)0);
                    BW.Write(SubIDLength);
                    BW.Write(p.ParaID);
                    BW.Flush();
                }
                // Eine CAN-Nachricht senden und die Antwort dazu lesen
                do
                {
                    Retries++;
                    if (CAN.WaitForParaAccessMessage(() =>
                    {
                        CAN.SendMessage(Msg);
                    }, _DevAdr, p.ParaID, SubIDLength, ref Msg))
                    {
                        if (GetParaAccessMsgId(Msg.ID) == CanNetworkPort.CanParaAccessMsgIds.PARA_WRITE_ACK)
                        {
                            // An ACK resets the count so that the next byte gets four tries of its
                            // own.
                            Retries = 0;
                            break;
                        }
                        else if (GetParaAccessMsgId(Msg.ID) == CanNetworkPort.CanParaAccessMsgIds.PARA_WRITE_NAK)
                            return false;
                    }
                } while (Retries <= 3);
                // A timeout ends the frame loop early, which leaves ByteCount at or below
                // Value.Length + 1.
                if (Retries > 3)
                    break;
                ByteCount++;
            }
            // ByteCount goes past Value.Length + 1 only when every frame was acknowledged. A NAK
            // returns false earlier without raising DeviceRemoved, and frames already sent stay
            // written.
            if (ByteCount > (Value.Length + 1))
                return true;
            else
            {
                // Keine Antwort vom Gerät
                if (DeviceRemoved != null) DeviceRemoved(this, new DeviceEventArg(Device, 0));
                return false;
            }
        }

        private bool CAN_StringParameterSchreiben(Parameter p, string[] Values)
        {
            bool AllOk = true;
            // Unlike the numeric array write, this goes on after a failed SubID, reports false if
            // any one failed, and raises no ParameterWritten.
            for (ushort i = 0; i < p.SubIDCount; i++)
            {
                if (i >= Values.Length)
                    break;
                if (!CAN_StringParameterSchreiben(p, i, Values[i])) AllOk = false;
            }
            return AllOk;
        }

        /// <summary>
        /// Schreiben eines Parameters beim CAN
        /// </summary>
        private bool CAN_ParameterSchreiben<T>(Parameter p, ushort SubID, T val)
        {
            Peak.Can.Basic.TPCANMsg Msg;
            ushort Retries = 0;

            // Den Sendepuffer Vorbereiten
            Msg = new Peak.Can.Basic.TPCANMsg();
            Msg.ID = (uint)GetParaWriteAccessMsgIdFromDataType(p.DataType) + (_DevAdr & 0x1F);
            Msg.LEN = 8;
            Msg.MSGTYPE = Peak.Can.Basic.TPCANMessageType.PCAN_MESSAGE_EXTENDED;
            Msg.DATA = new byte[8];
            using (MemoryStream MS = new MemoryStream(Msg.DATA, 0, 8))
            {
                BinaryWriter BW = new BinaryWriter(MS);
                // Generic.WriteDataToStream puts the typed value at the start of the payload.
                Generic.WriteDataToStream(p, BW, val);

                // The padding counts up from the declared type size; a 2-byte type gets two zero
                // bytes, so SubID lands at byte 4.
                int s = Parameter.DataTypeSize(p.DataType);
                for (; s < 4; s++)
                    BW.Write((byte)0);
                BW.Write(SubID);
                BW.Write(p.ParaID);
                BW.Flush();
            }
            // Eine CAN-Nachricht senden und die Antwort dazu lesen
            Retries = 0;
            do
            {
                Retries++;
                if (CAN.WaitForParaAccessMessage(() =>
                {
                    CAN.SendMessage(Msg);
                }, _DevAdr, p.ParaID, SubID, ref Msg))
                {
                    // The reply handling matches the string-valued write: ACK true, NAK false,
                    // anything else uses up one of the four tries.
                    if (GetParaAccessMsgId(Msg.ID) == CanNetworkPort.CanParaAccessMsgIds.PARA_WRITE_ACK)
                        return true;
                    else if (GetParaAccessMsgId(Msg.ID) == CanNetworkPort.CanParaAccessMsgIds.PARA_WRITE_NAK)
                        return false;
                }
            } while (Retries <= 3);
            // Keine Antwort vom Gerät
            if (DeviceRemoved != null) DeviceRemoved(this, new DeviceEventArg(Device, 0));
            return false;
        }

        private bool CAN_ParameterSchreiben<T>(Parameter p, T[] vals)
        {
            // Stops at the first failed SubID; unlike the string-array overload, it raises no
            // ParameterWritten.
            for (ushort i = 0; i < p.SubIDCount; i++)
            {
                if (i >= vals.Length)
                    break;
                if (!CAN_ParameterSchreiben<T>(p, i, vals[i])) return false;
            }
            return true;
        }

        #endregion

        #region Kommunikationshilfsfunktionen
        /// <summary>
        /// Ermittelt den ParaAccessMsgID aus einer empfangenen CAN-Nachricht
        /// </summary>
        private CanNetworkPort.CanParaAccessMsgIds GetParaAccessMsgId(uint Message)
        {
            // Clears the low 10 bits, where requests carry the address (at most 0x1F), so a reply
            // ID with an address added can be compared to a bare access code whose low 10 bits are
            // zero.
            return (CanNetworkPort.CanParaAccessMsgIds)(Message & 0xFFFFFC00);
        }


        private CanNetworkPort.CanParaAccessMsgIds GetParaWriteAccessMsgIdFromDataType(Parameter.DataTypes DataType)
        {
            switch (DataType)
            {
                case TALTEDEX.Interface.Parameter.DataTypes.TYPE_int8:
                    return CanNetworkPort.CanParaAccessMsgIds.PARA_WRITE_I8;
                case TALTEDEX.Interface.Parameter.DataTypes.TYPE_uint8:
                    return CanNetworkPort.CanParaAccessMsgIds.PARA_WRITE_U8;
                case TALTEDEX.Interface.Parameter.DataTypes.TYPE_int16:
                    return CanNetworkPort.CanParaAccessMsgIds.PARA_WRITE_I16;
                case TALTEDEX.Interface.Parameter.DataTypes.TYPE_uint16:
                    return CanNetworkPort.CanParaAccessMsgIds.PARA_WRITE_U16;
                case TALTEDEX.Interface.Parameter.DataTypes.TYPE_int32:
                    return CanNetworkPort.CanParaAccessMsgIds.PARA_WRITE_I32;
                case TALTEDEX.Interface.Parameter.DataTypes.TYPE_uint32:
                    return CanNetworkPort.CanParaAccessMsgIds.PARA_WRITE_U32;
                case TALTEDEX.Interface.Parameter.DataTypes.TYPE_boolean:
                    return CanNetworkPort.CanParaAccessMsgIds.PARA_WRITE_BOOL;
                case TALTEDEX.Interface.Parameter.DataTypes.TYPE_float32:
                    return CanNetworkPort.CanParaAccessMsgIds.PARA_WRITE_FLOAT32;
            }
            // Types with no case of their own, string among them, fall back to the int32 write
            // code.
            return CanNetworkPort.CanParaAccessMsgIds.PARA_WRITE_I32;
        }

        /// <summary>
        /// Reads accept only these eight typed ACK codes, so a string read moves on only when the
        /// device answers each byte with one of them.
        /// </summary>
        private bool IsParaReadAccessAckMsg(uint Message)
        {
            CanNetworkPort.CanParaAccessMsgIds ID = GetParaAccessMsgId(Message);

            if (ID == CanNetworkPort.CanParaAccessMsgIds.PARA_READ_ACK_U8)
                return true;
            else if (ID == CanNetworkPort.CanParaAccessMsgIds.PARA_READ_ACK_I8)
                return true;
            else if (ID == CanNetworkPort.CanParaAccessMsgIds.PARA_READ_ACK_U16)
                return true;
            else if (ID == CanNetworkPort.CanParaAccessMsgIds.PARA_READ_ACK_I16)
                return true;
            else if (ID == CanNetworkPort.CanParaAccessMsgIds.PARA_READ_ACK_U32)
                return true;
            else if (ID == CanNetworkPort.CanParaAccessMsgIds.PARA_READ_ACK_I32)
                return true;
            else if (ID == CanNetworkPort.CanParaAccessMsgIds.PARA_READ_ACK_BOOL)
                return true;
            else if (ID == CanNetworkPort.CanParaAccessMsgIds.PARA_READ_ACK_FLOAT32)
                return true;
            return false;

        }
        #endregion

        #endregion
    }
}
