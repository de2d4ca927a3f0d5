using System;
using Peak.Can.Basic;
using System.IO;

namespace TALTEDEX.Interface
{
    /// <summary>
    /// Parameterzugriff über einen CAN-Tunnel.
    /// </summary>
    /// 
    public class TunnelToCanParaInterface : ParaInterface
    {
        #region Felder
        /// <summary>
        /// Parameter access to one device through a CAN tunnel. Each request is one 8-byte extended
        /// frame whose ID is a base ID plus the low 5 bits of the device address.
        /// </summary>
        private CanTunnelPort CAN;
        private uint _DevAdr;
        /// <summary>
        /// Device erbt das uU als Eigenschaft
        /// </summary>
        public Device Device;

        #endregion

        #region ES
        /// <summary>
        /// Feuert wenn das Device nicht mehr antwortet
        /// </summary>
        public event EventHandler DeviceRemoved;

        /// <summary>
        /// Feuert wenn ein Parameter gelesen wurde
        /// </summary>
        public event EventHandler ParameterRead;
        /// <summary>
        /// Feuert wenn ein Parameter geschrieben wurde
        /// </summary>
        public event EventHandler ParameterWritten;
        #endregion

        #region Eigenschaften
        /// <summary>
        /// Adresse des physikalischen Geräts
        /// </summary>
        public UInt32 DeviceAddress { get { return _DevAdr; } }

        /// <summary>
        /// Adresse des Busadapters an welchem das physikalische Gerät angeschlossen ist.
        /// </summary>
        public UInt32 CanAdapterIndex { get { return 0; } }

        /// <summary>
        /// IP-Adresse des CAN-Tunnels, über den das physikalische Gerät erreicht wird.
        /// </summary>
        public System.Net.IPAddress DeviceIpAdr { get { return CAN.DeviceIpAdr; } }

        #endregion

        /// <summary>
        /// Neue Can Schnittstelle, um zu einer Instanz des Sampos zu verbinden
        /// </summary>
        /// <param name="Port">CAN-Port der verwendet werden soll.</param>
        /// <param name="Address">Adresse des Geräts</param>
        public TunnelToCanParaInterface(CanTunnelPort Port, UInt32 Address)
            : base()
        {
            this.CAN = Port;
            this._DevAdr = Address;
        }

        #region Properties
        public string Address
        {
            // Display text only. Frames use just the low 5 bits of this address.
            get { return " TCAN: " + _DevAdr.ToString(); }
        }
        #endregion


        #region Public
        /// <summary>
        /// Paramterwert aus einem angeschlossenen Gerät auslesen.
        /// </summary>
        /// <param name="p">Parameter der ausgelesen werden soll.</param>
        /// <returns>Datenfeld mit allen Ausgelesenen Werten.</returns>
        /// <exception cref="System.IO.IOException">Fehler beim letzen Auslesen.</exception>
        public string[] ReadFromDevice(Parameter p)
        {
            // String parameters are sent one byte per frame. All other types send one frame per
            // SubID.
            if (p.DataType == Parameter.DataTypes.TYPE_string)
                CAN_StringParameterLesen(p);
            else
                CAN_ParameterLesen(p);
            // A SubID that got no answer keeps its previous value in Values.
            return p.Values;
        }

        /// <summary>
        /// Liest den angeforderten Parameter aus dem angeschlossenen Gerät aus.
        /// </summary>
        /// <param name="p">Angeforderter Parameter.</param>
        /// <param name="SubID">Teil des Parameters der ausgelesen werden soll.</param>
        /// <returns>Gibt den aktuellen Wert aus genanntem Teil des Parameters zurück.</returns>
        /// <exception cref="System.IO.IOException">Fehler beim letzen Auslesen.</exception>
        public string ReadFromDevice(Parameter p, UInt16 SubID)
        {
            if (p.DataType == Parameter.DataTypes.TYPE_string)
                CAN_StringParameterLesen(p, SubID);
            else
                CAN_ParameterLesen(p, SubID);
            return p.Values[SubID];
        }

        /// <summary>
        /// Liest den Wert eines Datenteils aus dem angeschlossenen Gerät aus.
        /// </summary>
        /// <param name="p">Angeforderter Parameter.</param>
        /// <param name="SubID">Teil des Parameters der ausgelesen werden soll.</param>
        /// <returns>Gibt den aktuellen Wert aus genanntem Teil des Parameters zurück.</returns>
        /// <exception cref="System.IO.IOException">Fehler beim letzen Auslesen.</exception>
        public T ReadFromDevice<T>(Parameter p, UInt16 SubID)
        {
            if (p.DataType == Parameter.DataTypes.TYPE_string)
                CAN_StringParameterLesen(p, SubID);
            else
                CAN_ParameterLesen(p, SubID);
            // No data stored for this SubID gives default(T). A stored value of another type fails
            // the unboxing cast.
            if (p._Data[SubID] != null)
            {
                return (T)p._Data[SubID];
            }
            else
                return default(T);
        }

        /// <summary>
        /// Liest alle Werte des angeforderten Parameters aus dem angeschlossenen Gerät aus.
        /// </summary>
        /// <param name="p">Angeforderter Parameter.</param>
        /// <returns>Gibt wie Datentyp Werte aus dem Gerät zurück.</returns>
        /// <exception cref="System.IO.IOException">Fehler beim letzen Auslesen.</exception>
        public T[] ReadFromDevice<T>(Parameter p)
        {
            if (p.DataType == Parameter.DataTypes.TYPE_string)
                CAN_StringParameterLesen(p);
            else
                CAN_ParameterLesen(p);

            // The result has AnzahlWerte entries. Entries without data stay default(T).
            T[] d = new T[p.AnzahlWerte];
            for (int ar = 0; ar < p.AnzahlWerte; ar++)
                if (p._Data[ar] != null)
                    d[ar] = (T)p._Data[ar];
            return d;
        }

        /// <summary>
        /// Schreibt den angeforderten Wert in das angeschlossene Gerät.
        /// <para>
        /// Im falle von Stringparametern rückt die Funktion ab wenn alle Parameter des Speichers
        /// geschrieben wurden. Sie schreibt immer den ganzen Parameter.
        /// </para>
        /// </summary>
        /// <param name="p">Anzuforderndem Parameter.</param>
        /// <param name="values">Einzutragene Werte.</param>
        /// <returns>True wenn kein Fehler auftrat.</returns>
        /// <exception cref="System.IO.IOException">Fehler beim schreiben der Parameter.</exception>
        public bool WriteToDevice(Parameter p, string[] values)
        {
            if (p.DataType == Parameter.DataTypes.TYPE_string)
                return CAN_StringParameterSchreiben(p, values);
            else
                return CAN_ParameterSchreiben(p, values);
        }

        /// <summary>
        /// Schreibt den angeforderten Wert in das angeschlossene Gerät.
        /// </summary>
        /// <param name="p">Anzuforderndem Parameter.</param>
        /// <param name="SubID">Datenteil welcher geschrieben werden soll.</param>
        /// <param name="value">Einzutragener Wert.</param>
        /// <returns>True wenn kein Fehler auftrat.</returns>
        /// <exception cref="System.IO.IOException">Fehler beim schreiben der Parameter.</exception>
        public bool WriteToDevice(Parameter p, UInt16 SubID, string value)
        {
            string[] d = p.Values;
            d[SubID] = value;
            if (p.DataType == Parameter.DataTypes.TYPE_string)
                return CAN_StringParameterSchreiben(p, d); // Achtung
            else
                return this.CAN_ParameterSchreiben(p, SubID, value);
        }

        /// <summary>
        /// Schreibe Parameter im angeschlossenen Gerät.
        /// </summary>
        /// <param name="p">Parameter mit passendem Datentyp.</param>
        /// <param name="values">Array mit einzutragenen Werten.</param>
        /// <typeparam name="T">Datentyp der zu schreibenden Daten.</typeparam>
        /// <returns>True wenn Werte gesendet werden konnten, sonst False.</returns>
        public bool WriteToDevice<T>(Parameter p, T[] values)
        {
            if (p.DataType == Parameter.DataTypes.TYPE_string)
                return CAN_StringParameterSchreiben(p, Array.ConvertAll(values, v => v.ToString()));
            else
                return this.CAN_ParameterSchreiben(p, values);
        }

        /// <summary>
        /// Schreibe Parameter im angeschlossenen Gerät.
        /// </summary>
        /// <param name="p">Parameter mit Angabe des Datentyps.</param>
        /// <param name="SubID">Untertel des Parameters.</param>
        /// <param name="value">Einzutragenener Wert.</param>
        /// <typeparam name="T">Datentyp der zu schreibenden Daten.</typeparam>
        /// <returns>True wenn Wert gesendet werden konnte, sonst False.</returns>
        public bool WriteToDevice<T>(Parameter p, UInt16 SubID, T value)
        {
            if (p.DataType == Parameter.DataTypes.TYPE_string)
                return CAN_StringParameterSchreiben(p, SubID, value.ToString());
            else
                return this.CAN_ParameterSchreiben<T>(p, SubID, value);
        }

        #endregion

        #region Private

        private void CAN_ParameterLesen(Parameter p)
        {
            // ParameterRead fires once after all SubIDs, even when some reads got no answer.
            for (UInt16 i = 0; i < p.SubIDCount; i++)
                CAN_ParameterLesen(p, i);

            if (ParameterRead != null)
                ParameterRead(this, new ParameterEventArg(p));

        }

        private void CAN_ParameterLesen(Parameter p, UInt16 SubID)
        {
            TPCANMsg Msg;
            UInt16 Versuche = 0;

            // TPCANMsg-Struktur aufbauen...
            Msg = new TPCANMsg();
            // Only the low 5 bits of the address go into the ID, so addresses 0–31 are distinct.
            // For example, 35 addresses the same device as 3.
            Msg.ID = (uint)CanTunnelPort.CanParaAccessMsgIds.PARA_READ + (this._DevAdr & 0x1f);
            Msg.LEN = 8;
            Msg.MSGTYPE = TPCANMessageType.PCAN_MESSAGE_EXTENDED;
            Msg.DATA = new byte[8];
            // .. Anforderung schreiben...
            using (MemoryStream ms = new MemoryStream(Msg.DATA, 0, 8))
            {
                BinaryWriter _bw = new BinaryWriter(ms);
                // Payload layout, little endian: data type (4 bytes), SubID (2 bytes), then
                // ParaID. The stream is fixed at 8 bytes, so the ParaID must fit in the last 2.
                _bw.Write((uint)p.DataType);
                _bw.Write(SubID);
                _bw.Write(p.ParaID);
                _bw.Flush();
            }

            // The loop sends up to AnzahlAbfrageVersuche + 1 times, e.g. 4 sends for a limit of 3.
            do
            {
                Versuche++;

                // Msg is overwritten with the reply. Any matching reply ends the read. A reply
                // that is not a read ACK leaves _Data unchanged, and no retry or removal follows.
                if (CAN.WaitForParaAccessMessage(() => { CAN.SendMessage(Msg); }, this._DevAdr, p.ParaID, SubID, ref Msg))
                {
                    if (IsParaReadAccessAckMsg(Msg.ID))
                    {
                        using (MemoryStream ms = new MemoryStream(Msg.DATA))
                        {
                            BinaryReader _br = new BinaryReader(ms);
                            // The value is decoded from the reply's data bytes according to
                            // p.DataType.
                            p._Data[SubID] = Generic.ReadDataFromStream(p, _br);
                        }

                    }
                    return;
                }

            } while (Versuche <= CanTunnelPort.AnzahlAbfrageVersuche);

            //Das Device nicht antwortet: mit Device.OnRemoved signal melden!
            if (DeviceRemoved != null && CanTunnelPort.VerbindungTrennenBeiFehler == true)
                DeviceRemoved(this, new DeviceEventArg(this.Device, 0));
        }

        /// <summary>
        /// Liest String-Parameter byte-weise aus
        /// </summary>
        private void CAN_StringParameterLesen(Parameter p)
        {
            for (int i = 0; i < p.SubIDCount; i++)
                CAN_StringParameterLesen(p, (UInt16)i);
        }

        private void CAN_StringParameterLesen(Parameter p, UInt16 SubID)
        {
            TPCANMsg Msg;
            string _Data = string.Empty;
            // Holds the length byte plus up to 255 characters, at most 256 bytes.
            byte[] CachedData = new byte[260];

            UInt16 BytePointer = 0;
            // Laenge starts at 1 so the loop runs at least once. It is replaced by byte 0 of the
            // reply. Indices 0..Laenge are read: the length byte plus Laenge characters. "AB"
            // needs 3 requests.
            UInt32 Laenge = 1;

            for (int i = 0; i <= Laenge; i++)
            {
                // TPCANMsg-Struktur aufbauen...
                Msg = new TPCANMsg();
                Msg.ID = (uint)CanTunnelPort.CanParaAccessMsgIds.PARA_READ + (this._DevAdr & 0x1f);
                Msg.LEN = 8;
                Msg.MSGTYPE = TPCANMessageType.PCAN_MESSAGE_EXTENDED;
                Msg.DATA = new byte[8];
                //  ... Anforderung schreiben...
                UInt16 Subaddress = (UInt16)(SubID * 256 + BytePointer);
                using (MemoryStream ms = new MemoryStream(Msg.DATA, 0, 8))
                {
                    BinaryWriter _bw = new BinaryWriter(ms);
                    _bw.Write((uint)p.DataType);
                    _bw.Write(Subaddress);
                    _bw.Write(p.ParaID);
                    _bw.Flush();
                }

                int Versuche;
                // Here exactly AnzahlAbfrageVersuche attempts are made, one fewer than in the
                // other loops.
                for (Versuche = 0; Versuche < CanTunnelPort.AnzahlAbfrageVersuche; Versuche++)
                {
                    CAN.RxBuffer.Clear();   // Empfangsspeicher muss geleert werden, sonst holt sich das Programm verzögerte...
                    if (CAN.WaitForParaAccessMessage(() => { CAN.SendMessage(Msg); }, this._DevAdr, p.ParaID, Subaddress, ref Msg))
                    {
                        if (IsParaReadAccessAckMsg(Msg.ID))
                        {

                            // Only DATA[0] is used: one string byte per frame.
                            CachedData[BytePointer] = Msg.DATA[0];
                            if (BytePointer == 0)
                            {
                                Laenge = Msg.DATA[0];
                            }
                            BytePointer++;
                            break;
                        }

                    }

                }

                //Das Gerät antwortet nach X Versuchen nicht
                if (Versuche == CanTunnelPort.AnzahlAbfrageVersuche)
                {
                    // Running out of attempts abandons the whole string. _Data keeps its old value
                    // and ParameterRead does not fire.
                    if (DeviceRemoved != null && CanTunnelPort.VerbindungTrennenBeiFehler == true)
                        DeviceRemoved(this, new DeviceEventArg(this.Device, 0));
                    return;
                }

            }
            using (MemoryStream ms = new MemoryStream(CachedData))
            {
                BinaryReader _br = new BinaryReader(ms);
                // The first cached byte is the character count. Each following byte becomes the
                // char with the same code, 0–255, with no text encoding applied.
                int _Count = _br.ReadByte();

                _Data = string.Empty;
                for (int i = 0; i < _Count; i++)
                {
                    try
                    {
                        _Data += ((char)_br.ReadByte()).ToString();
                    }
                    catch
                    {
                        CAN.Disconnect();
                    }
                }
                p._Data[SubID] = _Data;

                // On this path ParameterRead fires once per SubID, not once per parameter.
                if (ParameterRead != null)
                    ParameterRead(this, new ParameterEventArg(p));
            }

        }

        /// <summary>
        /// Values beyond SubIDCount are ignored, and a shorter array writes only the leading
        /// SubIDs. The first failure stops the write and suppresses ParameterWritten.
        /// </summary>
        private bool CAN_ParameterSchreiben(Parameter p, string[] Value)
        {
            for (UInt16 i = 0; i < p.SubIDCount; i++)
            {
                if (i >= Value.Length) break;
                if (!CAN_ParameterSchreiben(p, i, Value[i])) return false;
            }

            if (ParameterWritten != null)
                ParameterWritten(this, new ParameterEventArg(p));

            return true;
        }

        private bool CAN_ParameterSchreiben(Parameter p, UInt16 SubID, string Value)
        {

            TPCANMsg Msg;
            byte[] cValue = Generic.GetValueData(p, Value);

            // A frame carries 4 value bytes. Longer encodings are rejected without sending
            // anything.
            if (cValue.Length > 4)
                return false;
            UInt16 Versuche = 0;

            Msg = new TPCANMsg();
            // The frame ID encodes the data type. Types without their own ID are sent as I32.
            Msg.ID = (uint)GetParaWriteAccessMsgIdFromDataType(p.DataType) + (this._DevAdr & 0x1f);
            Msg.LEN = 8;
            Msg.MSGTYPE = TPCANMessageType.PCAN_MESSAGE_EXTENDED;
            Msg.DATA = new byte[8];
            using (MemoryStream ms = new MemoryStream(Msg.DATA, 0, 8))
            {
                BinaryWriter _bw = new BinaryWriter(ms);

                // Payload layout: value zero-padded to 4 bytes, SubID (2 bytes), ParaID.
                for (int i = 0; i < cValue.Length; i++)
                    _bw.Write(cValue[i]);

                for (int i = cValue.Length; i < 4; i++)
                    _bw.Write((byte)0);

                _bw.Write(SubID);
                _bw.Write(p.ParaID);

                _bw.Flush();
            }

            do
            {
                Versuche++;

                if (CAN.WaitForParaAccessMessage(() => { CAN.SendMessage(Msg); }, this._DevAdr, p.ParaID, SubID, ref Msg))
                {
                    // An ACK or a NAK ends the write at once. Any other reply is retried.
                    if (GetParaAccessMsgId(Msg.ID) == CanTunnelPort.CanParaAccessMsgIds.PARA_WRITE_ACK)
                    {

                        return true;

                    }
                    if (GetParaAccessMsgId(Msg.ID) == CanTunnelPort.CanParaAccessMsgIds.PARA_WRITE_NAK)
                    {

                        return false;

                    }
                }

            } while (Versuche <= CanTunnelPort.AnzahlAbfrageVersuche);

            //Das Device nicht antwortet: mit Device.OnRemoved signal melden!
            if (DeviceRemoved != null && CanTunnelPort.VerbindungTrennenBeiFehler == true)
                DeviceRemoved(this, new DeviceEventArg(this.Device, 0));
            return false;
        }

        /// <summary>
        /// Sends Length + 2 frames: the length byte, each character's low byte, and a closing 0.
        /// "AB" with SubID 1 sends 2, 'A', 'B', 0 at subaddresses 256 to 259.
        /// </summary>
        private bool CAN_StringParameterSchreiben(Parameter p, UInt16 SubID, string Value)
        {
            int i = 0;
            for (; i < Value.Length + 2; )
            {
                TPCANMsg Msg;

                UInt16 Versuche = 0;
                bool Bestaetigt = false;

                // TPCANMsg-Struktur aufbauen...
                Msg = new TPCANMsg();
                // Every string byte is written with the uint8 write ID, whatever the parameter
                // type.
                Msg.ID = (uint)GetParaWriteAccessMsgIdFromDataType(Parameter.DataTypes.TYPE_uint8) + (this._DevAdr & 0x1f);
                Msg.LEN = 8;
                Msg.MSGTYPE = TPCANMessageType.PCAN_MESSAGE_EXTENDED;
                Msg.DATA = new byte[8];
                // .. Byte in TPCANMsg-Puffer kopieren..
                UInt16 Subaddress = (UInt16)(SubID * 256 + i);
                using (MemoryStream ms = new MemoryStream(Msg.DATA, 0, 8))
                {
                    BinaryWriter _bw = new BinaryWriter(ms);

                    if (i == 0)
                        _bw.Write((byte)Value.Length);
                    else if (i == Value.Length + 1)
                        _bw.Write((byte)0);
                    else
                        _bw.Write((byte)Value[i - 1]);

                    // Pads the single value byte to the 4-byte value field.
                    _bw.Write((byte)0);
                    _bw.Write((byte)0);
                    _bw.Write((byte)0);

                    _bw.Write(Subaddress);
                    _bw.Write(p.ParaID);

                    _bw.Flush();
                }

                // Senden
                do
                {
                    Versuche++;

                    if (CAN.WaitForParaAccessMessage(() => { CAN.SendMessage(Msg); }, this._DevAdr, p.ParaID, Subaddress, ref Msg))
                    {
                        if (GetParaAccessMsgId(Msg.ID) == CanTunnelPort.CanParaAccessMsgIds.PARA_WRITE_ACK)
                        {
                            Bestaetigt = true;
                            break;

                        }
                        if (GetParaAccessMsgId(Msg.ID) == CanTunnelPort.CanParaAccessMsgIds.PARA_WRITE_NAK)
                        {

                            return false;

                        }
                    }

                } while (Versuche <= CanTunnelPort.AnzahlAbfrageVersuche);

                // If no ACK arrives, the remaining bytes are not sent. i then stays at or below
                // Length + 1, which is reported as a failure below.
                if (!Bestaetigt)
                    break;

                i++; // Das Byte geht normal weiter
            }

            // i exceeds Length + 1 only after every frame was acknowledged.
            if (i > Value.Length + 1)
                return true;

            //Das Device nicht antwortet: mit Device.OnRemoved signal melden!
            if (DeviceRemoved != null && CanTunnelPort.VerbindungTrennenBeiFehler == true)
                DeviceRemoved(this, new DeviceEventArg(this.Device, 0));
            return false;

        }

        /// <summary>
        /// Unlike the numeric path, a failed SubID does not stop the others. The result is false if
        /// any failed, and ParameterWritten never fires here.
        /// </summary>
        private bool CAN_StringParameterSchreiben(Parameter p, string[] Values)
        {
            bool Res = true;
            for (UInt16 i = 0; i < p.SubIDCount; i++)
            {
                if (i >= Values.Length) break;
                if (!CAN_StringParameterSchreiben(p, i, Values[i])) Res = false;
            }

            return Res;
        }


        private bool CAN_ParameterSchreiben<T>(Parameter p, UInt16 SubID, T val)
        {

            TPCANMsg Msg;

            UInt16 Versuche = 0;

            Msg = new TPCANMsg();
            Msg.ID = (uint)GetParaWriteAccessMsgIdFromDataType(p.DataType) + (this._DevAdr & 0x1f);
            Msg.LEN = 8;
            Msg.MSGTYPE = TPCANMessageType.PCAN_MESSAGE_EXTENDED;
            Msg.DATA = new byte[8];
            using (MemoryStream ms = new MemoryStream(Msg.DATA, 0, 8))
            {
                BinaryWriter _bw = new BinaryWriter(ms);
                Generic.WriteDataToStream(p, _bw, val);
                // Padding assumes WriteDataToStream wrote exactly DataTypeSize bytes, so SubID
                // lands at offset 4.
                int rBytes = Parameter.DataTypeSize(p.DataType);
                for (int i = rBytes; i < 4; i++)
                    _bw.Write((byte)0);

                _bw.Write(SubID);
                _bw.Write(p.ParaID);

                _bw.Flush();
            }

            do
            {
                Versuche++;

                if (CAN.WaitForParaAccessMessage(() => { CAN.SendMessage(Msg); }, this._DevAdr, p.ParaID, SubID, ref Msg))
                {
                    if (GetParaAccessMsgId(Msg.ID) == CanTunnelPort.CanParaAccessMsgIds.PARA_WRITE_ACK)
                    {

                        return true;

                    }
                    if (GetParaAccessMsgId(Msg.ID) == CanTunnelPort.CanParaAccessMsgIds.PARA_WRITE_NAK)
                    {

                        return false;

                    }
                }

            } while (Versuche <= CanTunnelPort.AnzahlAbfrageVersuche);

            //Das Device nicht antwortet: mit Device.OnRemoved signal melden!
            if (DeviceRemoved != null && CanTunnelPort.VerbindungTrennenBeiFehler == true)
                DeviceRemoved(this, new DeviceEventArg(this.Device, 0));

            return false;



        }

        /// <summary>
        /// Stops at the first failure. This path never fires ParameterWritten.
        /// </summary>
        private bool CAN_ParameterSchreiben<T>(Parameter p, T[] vals)
        {
            for (UInt16 i = 0; i < p.SubIDCount; i++)
            {
                if (i >= vals.Length) break;
                if (!this.CAN_ParameterSchreiben<T>(p, i, vals[i])) return false;
            }
            return true;
        }

        private CanTunnelPort.CanParaAccessMsgIds GetParaAccessMsgId(uint Message)
        {

            // Clears the low 10 bits, which hold the device address added when sending. The
            // comparison works only for base IDs whose low 10 bits are zero.
            return (CanTunnelPort.CanParaAccessMsgIds)(Message & 0xfffffc00);
        }

        private CanTunnelPort.CanParaAccessMsgIds GetParaWriteAccessMsgIdFromDataType(Parameter.DataTypes DataType)
        {
            switch (DataType)
            {
                case Parameter.DataTypes.TYPE_int8:
                    return CanTunnelPort.CanParaAccessMsgIds.PARA_WRITE_I8;

                case Parameter.DataTypes.TYPE_uint8:
                    return CanTunnelPort.CanParaAccessMsgIds.PARA_WRITE_U8;

                case Parameter.DataTypes.TYPE_int16:
                    return CanTunnelPort.CanParaAccessMsgIds.PARA_WRITE_I16;

                case Parameter.DataTypes.TYPE_uint16:
                    return CanTunnelPort.CanParaAccessMsgIds.PARA_WRITE_U16;

                case Parameter.DataTypes.TYPE_int32:
                    return CanTunnelPort.CanParaAccessMsgIds.PARA_WRITE_I32;

                case Parameter.DataTypes.TYPE_uint32:
                    return CanTunnelPort.CanParaAccessMsgIds.PARA_WRITE_U32;

                case Parameter.DataTypes.TYPE_boolean:
                    return CanTunnelPort.CanParaAccessMsgIds.PARA_WRITE_BOOL;

                case Parameter.DataTypes.TYPE_float32:
                    return CanTunnelPort.CanParaAccessMsgIds.PARA_WRITE_FLOAT32;

                default:
                    return CanTunnelPort.CanParaAccessMsgIds.PARA_WRITE_I32;
            }
        }

        /// <summary>
        /// Any typed read ACK is accepted. Its type is not checked against the parameter's data
        /// type.
        /// </summary>
        private bool IsParaReadAccessAckMsg(uint Message)
        {
            CanTunnelPort.CanParaAccessMsgIds MsgID = GetParaAccessMsgId(Message);
            if (MsgID == CanTunnelPort.CanParaAccessMsgIds.PARA_READ_ACK_U8)
                return true;
            else if (MsgID == CanTunnelPort.CanParaAccessMsgIds.PARA_READ_ACK_I8)
                return true;
            else if (MsgID == CanTunnelPort.CanParaAccessMsgIds.PARA_READ_ACK_U16)
                return true;
            else if (MsgID == CanTunnelPort.CanParaAccessMsgIds.PARA_READ_ACK_I16)
                return true;
            else if (MsgID == CanTunnelPort.CanParaAccessMsgIds.PARA_READ_ACK_U32)
                return true;
            else if (MsgID == CanTunnelPort.CanParaAccessMsgIds.PARA_READ_ACK_I32)
                return true;
            else if (MsgID == CanTunnelPort.CanParaAccessMsgIds.PARA_READ_ACK_BOOL)
                return true;
            else if (MsgID == CanTunnelPort.CanParaAccessMsgIds.PARA_READ_ACK_FLOAT32)
                return true;
            else
                return false;
        }

        #endregion
    }
}
