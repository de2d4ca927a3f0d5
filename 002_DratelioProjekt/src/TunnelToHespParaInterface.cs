/*
 * Forwards parameter reads and writes to a device behind a tunnel by driving two parameters on an
 * inner ParaInterface: a six-word command parameter and a data parameter. Every transfer goes
 * through Tunnel_DatenSchreiben or Tunnel_DatenLesen. They write the payload (for writes), then
 * the command, then poll the command's status word until the far side reports done or an error.
 * The higher methods split values into chunks of at most 16 bytes: numeric values are addressed by
 * SubID offset, strings by a byte address of 256 per SubID. A single lock object serialises
 * transfers, and since C# locks are reentrant, the outer methods can hold it while calling the
 * inner ones.
 */
using System;
using System.IO.Ports;
using System.IO;
using System.Text;

namespace TALTEDEX.Interface
{
    internal class TunnelToHespParaInterface : ParaInterface
    {
        #region Konstanten
        /// <summary>
        /// Byte size of one tunnel transfer; every chunk size, value-per-chunk count and string
        /// block size below is derived from this value.
        /// </summary>
        private const int MAX_TUNNEL_PACKET_SIZE = 16;

        internal const UInt16 PARA_ID_TunnelCmd = 3500;
        internal const UInt16 PARA_ID_TunnelData = 3501;
        #endregion

        #region Felder
        /// <summary>
        /// Inner interface through which the command and data parameters are actually read and
        /// written.
        /// </summary>
        ParaInterface TunnelInterface;
        /// <summary>
        /// Guards each command/poll/data sequence so that two calls on the same instance cannot
        /// interleave their use of the shared command and data parameters.
        /// </summary>
        object syncObject;
        /// <summary>
        /// Fixed to 2 by both constructors and sent as the fifth word of every tunnel command.
        /// </summary>
        UInt16 TunnelAdr;
        Parameter pData;
        Parameter pCmd;
        #endregion

        #region Events
        public event EventHandler DeviceRemoved;

        public event EventHandler ParameterRead;
        public event EventHandler ParameterWritten;
        #endregion

        #region Properties
        public string Address
        {
            // Wraps the inner interface's address, e.g. an inner "X" becomes "T(X)".
            get { return "T(" + TunnelInterface.Address + ")"; }
        }
        #endregion

        /// <summary>
        /// Uses an EthernetParaInterface as the inner interface and leaves pData and pCmd at their
        /// default of null.
        /// </summary>
        public TunnelToHespParaInterface()
            : base()
        {
            syncObject = new object();
            TunnelAdr = 2;
            TunnelInterface = new EthernetParaInterface();
        }

        public TunnelToHespParaInterface(ParaInterface ifc, Parameter data, Parameter cmd)
            : base()
        {
            syncObject = new object();
            TunnelAdr = 2;
            TunnelInterface = ifc;
            pData = data;
            pCmd = cmd;
        }


        #region Private
        /// <summary>
        /// Sends one chunk: the payload goes to the data parameter first, so it is in place before
        /// the command is written.
        /// </summary>
        private bool Tunnel_DatenSchreiben(Parameter p, UInt16 SubId, UInt16 SubIdCount, UInt16 length, byte[] data)
        {
            lock (syncObject)
            {
                // The command words are ParaID, first SubID, number of values, byte length, tunnel
                // address and a status word; here the status word is 2 for a write request.
                UInt16[] cmd = { p.ParaID, SubId, SubIdCount, length, TunnelAdr, 2 };

                TunnelInterface.WriteToDevice(this.pData, data);
                TunnelInterface.WriteToDevice(this.pCmd, cmd);
                bool OK = false;
                // Polls the status word up to 50 times with a 10 ms pause: 4 means done, anything
                // above 4 ends the wait as an error, and lower values keep waiting. Without a 4
                // the result stays false.
                for (int i = 0; i < 50; i++)
                {
                    cmd = TunnelInterface.ReadFromDevice<UInt16>(pCmd);
                    if (cmd[5] == 4)
                    {
                        OK = true;
                        break;
                    }
                    else if (cmd[5] > 4)    //Fehler
                        break;
                    System.Threading.Thread.Sleep(10);
                }
                return OK;
            }
        }

        /// <summary>
        /// Requests one chunk and copies at most length bytes of the data parameter into a buffer
        /// of exactly length bytes. If the device returns fewer bytes, the rest stays zero.
        /// </summary>
        private bool Tunnel_DatenLesen(Parameter p, UInt16 SubId, UInt16 SubIdCount, UInt16 length, out byte[] data)
        {
            data = null;

            // Status word 1 marks a read request.
            UInt16[] cmd = { p.ParaID, SubId, SubIdCount, length, TunnelAdr, 1/*CMD lesen*/ };
            data = new byte[length];
            lock (syncObject)
            {
                TunnelInterface.WriteToDevice(pCmd, cmd);
                bool OK = false;

                for (int i = 0; i < 50; i++)
                {
                    cmd = TunnelInterface.ReadFromDevice<UInt16>(pCmd);
                    if (cmd[5] == 4)
                    {
                        OK = true;
                        break;
                    }
                    else if (cmd[5] > 4)    //Fehler
                        break;
                    System.Threading.Thread.Sleep(10);
                }

                if (OK == true)
                {
                    byte[] tData = TunnelInterface.ReadFromDevice<byte>(this.pData);
                    // Caps the copy at the returned size so a short data parameter cannot cause an
                    // out-of-range read.
                    if (length > tData.Length)
                        length = (UInt16)tData.Length;
                    for (int i = 0; i < length; i++)
                        data[i] = tData[i];
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads all values of a numeric parameter in chunks and decodes them in order. Example
        /// with a value size of 4 and 10 values: n = 4 values and nb = 16 bytes per chunk, c = 3
        /// chunks, and the last chunk copies 2 * 4 = 8 bytes into the 40-byte buffer.
        /// </summary>
        private bool Tunnel_ParameterLesen(Parameter p)
        {
            lock (syncObject)
            {
                int pc = 0;
                byte[] paraData = new byte[p.AnzahlWerte * Parameter.DataTypeSize(p.DataType)];

                int n = MAX_TUNNEL_PACKET_SIZE / Parameter.DataTypeSize(p.DataType);
                int nb = n * Parameter.DataTypeSize(p.DataType);

                // Rounds the chunk count up so that a partial last chunk is still requested.
                int c = p.AnzahlWerte / n;
                if (p.AnzahlWerte % n != 0)
                    c++;

                for (int i = 0; i < c; i++)
                {
                    byte[] SubData;

                    if (!Tunnel_DatenLesen(p, (UInt16)(n * i), (UInt16)n, (UInt16)nb, out SubData))
                        return false;

                    int countBytes = nb;
                    // Only the last chunk may be partial; copying a full nb bytes there would run
                    // past the end of paraData.
                    if (i == c - 1 && p.AnzahlWerte % n != 0)
                    {
                        countBytes = (p.AnzahlWerte % n) * Parameter.DataTypeSize(p.DataType);
                    }
                    Array.Copy(SubData, 0, paraData, pc, countBytes);
                    pc += countBytes;
                }
                using (MemoryStream stream = new MemoryStream(paraData, 0, paraData.Length))
                {
                    BinaryReader _br = new BinaryReader(stream);

                    for (UInt16 i = 0; i < p.AnzahlWerte; i++)
                        p._Data[i] = Generic.ReadDataFromStream(p, _br);
                }

                if (ParameterRead != null)
                    ParameterRead(this, new ParameterEventArg(p));
                return true;
            }
        }

        private bool Tunnel_ParameterLesen(Parameter p, UInt16 SubID)
        {
            lock (syncObject)
            {
                byte[] Data;


                // Reads a single value by requesting one value of DataTypeSize bytes at SubID.
                if (Tunnel_DatenLesen(p, SubID, 1, (UInt16)Parameter.DataTypeSize(p.DataType), out Data))
                {
                    using (MemoryStream stream = new MemoryStream(Data))
                    {
                        BinaryReader _br = new BinaryReader(stream);
                        p._Data[SubID] = Generic.ReadDataFromStream(p, _br);
                    }
                    return true;
                }
             }

            return false;
        }

        /// <summary>
        /// Stops at the first SubID that fails and returns false; earlier SubIDs keep the values
        /// already stored.
        /// </summary>
        private bool Tunnel_StringParameterLesen(Parameter p)
        {
            for (int i = 0; i < p.SubIDCount; i++)
                if (!Tunnel_StringParameterLesen(p, (UInt16)i))
                    return false;

            return true;
        }

        /// <summary>
        /// Reads a string in 16-byte blocks from byte address 256 * SubID + offset. The first byte
        /// is the length prefix. Example with length 20: after the first block i = 16, which is not
        /// greater than 20; after the second block i = 32, so the loop stops.
        /// </summary>
        private bool Tunnel_StringParameterLesen(Parameter p, UInt16 SubID)
        {
            lock (syncObject)
            {
                int i = 0;
                string Text;
                byte[] LoadedData;
                byte[] Data = new byte[256];

                while (true)
                {
                    if (!Tunnel_DatenLesen(p, (UInt16)(256 * SubID + i), MAX_TUNNEL_PACKET_SIZE, MAX_TUNNEL_PACKET_SIZE, out LoadedData))
                    {
                        return false;
                    }

                    Array.Copy(LoadedData, 0, Data, i, MAX_TUNNEL_PACKET_SIZE);
                    i += MAX_TUNNEL_PACKET_SIZE;
                    // Data[0] is at most 255, so the loop ends at the latest when i = 256, after
                    // the block at offset 240 has filled the 256-byte buffer exactly.
                    if (i > Data[0])
                        break;
                }

                using (MemoryStream stream = new MemoryStream(Data))
                {
                    // ReadString reads the leading length prefix and then that many bytes decoded
                    // as UTF-7, matching how Tunnel_StringParameterSchreiben encodes.
                    BinaryReader _br = new BinaryReader(stream, Encoding.UTF7);
                    Text = _br.ReadString();

                }

                p._Data[SubID] = Text;

                if (ParameterRead != null)
                    ParameterRead(this, new ParameterEventArg(p));

                return true;
            }
        }

        /// <summary>
        /// Encodes all values with Generic.GetValueData into a zero-filled buffer sized to whole
        /// chunks. It then sends nb bytes per chunk, with each chunk starting at SubID i * n.
        /// </summary>
        private bool Tunnel_ParameterSchreiben(Parameter p, string[] Value)
        {
            lock (syncObject)
            {
                bool OK = true;
                int n = MAX_TUNNEL_PACKET_SIZE / Parameter.DataTypeSize(p.DataType);
                int nb = n * Parameter.DataTypeSize(p.DataType);

                int c = p.AnzahlWerte / n;
                if (p.AnzahlWerte % n != 0)
                    c++;

                byte[] ParaData = Generic.GetValueData(p, Value);
                byte[] Data = new byte[c * nb];
                using (MemoryStream stream = new MemoryStream(Data, 0, c * nb))
                {
                    stream.Write(ParaData, 0, ParaData.Length);
                    stream.Seek(0, SeekOrigin.Begin);
                    for (int i = 0; i < c; i++)
                    {
                        BinaryReader _br = new BinaryReader(stream);
                        byte[] SubData = _br.ReadBytes(nb);
                        // A failed chunk clears OK, but the remaining chunks are still sent.
                        if (!Tunnel_DatenSchreiben(p, (UInt16)(i * n), (UInt16)n, (UInt16)nb, SubData))
                        {
                            OK = false;
                        }
                    }
                }

                // ParameterWritten is raised after the loop whatever OK is.
                if (ParameterWritten != null)
                    ParameterWritten(this, new ParameterEventArg(p));

                return OK;
            }
        }

        /// <summary>
        /// Encodes the string as UTF-7 behind BinaryWriter's length prefix and adds a zero byte. It
        /// then sends the bytes in 16-byte blocks at address 256 * SubId + offset, stopping at the
        /// first failed block.
        /// </summary>
        private bool Tunnel_StringParameterSchreiben(Parameter p, UInt16 SubId, string val)
        {
            lock (syncObject)
            {
                bool OK = true;
                byte[] Data;
                using (MemoryStream stream = new MemoryStream())
                {
                    BinaryWriter _bw = new BinaryWriter(stream, Encoding.UTF7);
                    _bw.Write(val);
                    _bw.Write((byte)0);     // Ende des Strings
                    _bw.Flush();
                    Data = stream.ToArray();
                }

                for (int i = 0; i < Data.Length; i += MAX_TUNNEL_PACKET_SIZE)
                {
                    // A fresh zero-filled block for each pass, so the unused tail of the last
                    // block is sent as zeros.
                    byte[] SubData = new byte[MAX_TUNNEL_PACKET_SIZE];
                    Array.Copy(Data, i, SubData, 0, Math.Min(MAX_TUNNEL_PACKET_SIZE, Data.Length - i));
                    if (!Tunnel_DatenSchreiben(p, (UInt16)(256 * SubId + i), MAX_TUNNEL_PACKET_SIZE, MAX_TUNNEL_PACKET_SIZE, SubData))
                    {
                        OK = false;
                        break;
                    }
                }

                if (ParameterWritten != null)
                    ParameterWritten(this, new ParameterEventArg(p));

                return OK;
            }
        }

        /// <summary>
        /// Covers every entry of Value, not only SubIDCount entries. The non-short-circuiting
        /// &amp;= writes every entry even after a failure.
        /// </summary>
        private bool Tunnel_StringParameterSchreiben(Parameter p, string[] Value)
        {
            bool Res = true;
            for (int i = 0; i < Value.Length; i++)
                Res &= Tunnel_StringParameterSchreiben(p, (UInt16)i, Value[i]);
            return Res;
        }

        #endregion

        #region Allgemeine Schnittstellenfunktionen


        /// <summary>
        /// Schreibt den angeforderten Wert in das angeschlossene Gerät.
        /// <para>
        /// Im falle von Stringparametern rückt die Funktion ab wenn alle 
        /// Parameter des Speichers geschrieben wurden. Sie schreibt immer 
        /// den ganzen Parameter.
        /// </para>
        /// </summary>
        /// <param name="p">Anzuforderndem Parameter.</param>
        /// <param name="values">Einzutragene Werte.</param>
        /// <returns>True wenn kein Fehler auftrat.</returns>
        /// <exception cref="System.IO.IOException">Fehler beim schreiben der Parameter.</exception>
        public bool WriteToDevice(Parameter p, string[] values)
        {
            if (p.DataType == Parameter.DataTypes.TYPE_string)
                return Tunnel_StringParameterSchreiben(p, values);
            else
                return Tunnel_ParameterSchreiben(p, values);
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
            // Takes the current values, replaces the one at SubID and writes the whole parameter,
            // so the other entries are sent with whatever p.Values holds.
            string[] s = p.Values;
            s[SubID] = value;
            if (p.DataType == Parameter.DataTypes.TYPE_string)
                return Tunnel_StringParameterSchreiben(p, s);  // ACHTUNG !!!
            else
                return Tunnel_ParameterSchreiben(p, s);

        }


        /// <summary>
        /// Paramterwert aus einem angeschlossenen Gerät auslesen.
        /// </summary>
        /// <param name="p">Parameter der ausgelesen werden soll.</param>
        /// <returns>string[] mit allen Ausgelesenen Werten.</returns>
        /// <exception cref="System.IO.IOException">Fehler beim letzen Auslesen.</exception>
        public string[] ReadFromDevice(Parameter p)
        {
            bool OK;
            if (p.DataType == Parameter.DataTypes.TYPE_string)
                OK = Tunnel_StringParameterLesen(p);
            else
                OK = Tunnel_ParameterLesen(p);
            // Unlike the write methods, the read methods turn a failed transfer into an
            // IOException that names the parameter ID.
            if (!OK)
                throw new IOException("Fehler beim Lesen von Parameter " + p.ParaID.ToString());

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
            bool OK;
            if (p.DataType == Parameter.DataTypes.TYPE_string)
                OK = Tunnel_StringParameterLesen(p, SubID);
            else
                OK = Tunnel_ParameterLesen(p, SubID);
            if (!OK)
                throw new IOException("Fehler beim Lesen von Parameter " + p.ParaID.ToString());

            return p.Values[SubID];

        }

        /// <summary>
        /// Schreibt die angeforderten Werte in das angeschlossene Gerät.
        /// </summary>      
        /// <typeparam name="T">Datentyp der angeforderten Werte.</typeparam>
        /// <param name="p">Parameter mit Angabe des Datentyps.</param>
        /// <param name="values">Array mit einzutragenen Werten.</param>
        /// <returns>True wenn Werte gesendet werden konnten, sonst False.</returns>
        public bool WriteToDevice<T>(Parameter p, T[] values)
        {
            lock (syncObject)
            {
                bool OK = true;
                // Writes no more values than the parameter holds, and no more than were given.
                int loopLength = values.Length < p.AnzahlWerte ? values.Length : p.AnzahlWerte;

                int n = MAX_TUNNEL_PACKET_SIZE / Parameter.DataTypeSize(p.DataType);
                int nb = n * Parameter.DataTypeSize(p.DataType);

                int c = loopLength / n;
                if (loopLength % n != 0)
                    c++;

                // Sized to whole chunks and zero-filled, so a partial last chunk is padded with
                // zeros.
                byte[] ParaData = new byte[c * nb];
                byte[] Data = new byte[MAX_TUNNEL_PACKET_SIZE];

                using (MemoryStream stream = new MemoryStream(ParaData, 0, ParaData.Length))
                {
                    BinaryWriter _bw = new BinaryWriter(stream);

                    for (int i = 0; i < loopLength; i++)
                        Generic.WriteDataToStream(p, _bw, values[i]);
                    _bw.Flush();
                    // Rewinds so the serialised values can be read back chunk by chunk into the
                    // reused Data buffer.
                    stream.Seek(0, SeekOrigin.Begin);
                    BinaryReader _br = new BinaryReader(stream);
                    for (int i = 0; i < c; i++)
                    {

                        // Copies MAX_TUNNEL_PACKET_SIZE bytes per chunk, while the command
                        // announces nb bytes.
                        for (int j = 0; j < Data.Length; j++)
                            Data[j] = _br.ReadByte();
                        if (!Tunnel_DatenSchreiben(p, (UInt16)(i * n), (UInt16)n, (UInt16)nb, Data))
                        {
                            OK = false;
                        }
                    }
                }

                return OK;
            }
        }



        /// <summary>
        /// Schreibe Parameter im angeschlossenen Gerät.
        /// </summary>
        /// <typeparam name="T">Datentyp der zu schreibenden Daten.</typeparam>
        /// <param name="p">Parameter mit Angabe des Datentyps.</param>
        /// <param name="SubID">Untertel des Parameters.</param>
        /// <param name="value">Einzutragenener Wert.</param>
        /// <returns>True wenn Wert gesendet werden konnte, sonst False.</returns>
        public bool WriteToDevice<T>(Parameter p, UInt16 SubID, T value)
        {
            lock (syncObject)
            {
                // The value is serialised at the start of a zero-filled 16-byte block, and only
                // DataTypeSize bytes of it are announced in the command.
                byte[] Data = new byte[MAX_TUNNEL_PACKET_SIZE];

                using (MemoryStream stream = new MemoryStream(Data, 0, MAX_TUNNEL_PACKET_SIZE))
                {
                    BinaryWriter _bw = new BinaryWriter(stream);

                    Generic.WriteDataToStream(p, _bw, value);

                    _bw.Flush();
                }

                return Tunnel_DatenSchreiben(p, SubID, 1, (UInt16)Parameter.DataTypeSize(p.DataType), Data);
            }
        }

        /// <summary>
        /// Liest den Wert eines Teils des Parameters aus dem angeschlossenen Gerät aus.
        /// </summary>
        /// <typeparam name="T">Datentyp des angeforderten Wertes.</typeparam>
        /// <param name="p">Angeforderter Parameter.</param>
        /// <param name="SubID">Subid (Teil) des angeforderten Parameters.</param>
        /// <returns>Gibt ein Wert im angegebenen Datentyp zurück.</returns>
        public T ReadFromDevice<T>(Parameter p, UInt16 SubID)
        {
            bool OK;
            if (p.DataType == Parameter.DataTypes.TYPE_string)
                OK = Tunnel_StringParameterLesen(p, SubID);
            else
                OK = Tunnel_ParameterLesen(p, SubID);
            if (!OK)
                throw new IOException("Fehler beim Lesen von Parameter " + p.ParaID.ToString());
            // A null entry yields default(T) instead of being cast.
            if (p._Data[SubID] != null)
                return (T)p._Data[SubID];
            else
                return default(T);
        }

        /// <summary>
        /// Liest alle Werte des angeforderten Parameters aus dem angeschlossenen Gerät aus.
        /// </summary>
        /// <typeparam name="T">Datentyp des Rückgabewerts.</typeparam>
        /// <param name="p">Angeforderter Parameter.</param>
        /// <returns>Gibt wie Datentyp Werte aus dem Gerät zurück.</returns>
        public T[] ReadFromDevice<T>(Parameter p)
        {
            bool OK;
            if (p.DataType == Parameter.DataTypes.TYPE_string)
                OK = Tunnel_StringParameterLesen(p);
            else
                OK = Tunnel_ParameterLesen(p);
            if (!OK)
                throw new IOException("Fehler beim Lesen von Parameter " + p.ParaID.ToString());

            // Each stored entry is cast to T, with one result for each of the parameter's
            // AnzahlWerte values.
            T[] values = new T[p.AnzahlWerte];
            for (int i = 0; i < p.AnzahlWerte; i++)
            {
                values[i] = (T)p._Data[i];
            }
            return values;

        }
        #endregion
    }
}
