/*
 * Reads and writes device parameters over a shared serial bus using CR-terminated ASCII telegrams.
 * Each public read or write goes through Lesen or Schreiben, then WertLesen or WertSchreiben, and
 * finally Anfrage, which sends one request and waits for the matching reply. A successful transfer
 * stores the converted value in the parameter's _Data slot and then raises ParameterRead or
 * ParameterWritten. Because every request locks SPort, instances that share one port take turns on
 * it.
 */
using System;
using System.IO.Ports;
using System.Text;

namespace TALTEDEX.Interface
{
    /// <summary>
    /// Parameterzugriff über den seriellen Bus (9600 7E1) mit ASCII-Telegrammen, je mit CR abgeschlossen:
    /// Lesen "AAM?" → "AAM=Wert", Schreiben "AAM=Wert" → "AAM=Wert", Fehler → "AAM!";
    /// AA = Busadresse zweistellig dezimal, M = Mnemonic ("II" Kennung/Seriennummer, "V0"/"V1" Version,
    /// "P&lt;ParaID&gt;.&lt;SubID&gt;" Parameterwert).
    /// </summary>
    class SerialParaInterface : ParaInterface
    {
        /// <summary>
        /// ParameterRead and ParameterWritten fire once per transferred sub-value, so reading a
        /// whole array raises ParameterRead AnzahlWerte times.
        /// </summary>
        public event EventHandler DeviceRemoved, ParameterRead, ParameterWritten;

        /// <summary>Geöffnete Schnittstelle des Busses.</summary>
        public SerialPort SPort;
        /// <summary>Busadresse des Gerätes.</summary>
        public byte SerialAddress;
        public Device Device;

        /// <summary>Wartezeit auf eine Antwort in ms.</summary>
        const int ANTWORT_ZEIT = 200;

        public string Address
        {
            // The address is not zero-padded here; for example, address 5 on COM3 gives "COM3:5".
            get { return SPort.PortName + ":" + SerialAddress.ToString(); }
        }

        /// <summary>
        /// Sendet ein Telegramm und liefert den Wert der Antwort, null bei Fehler oder ohne Antwort.
        /// </summary>
        private string Anfrage(string mnemonic, string zeichen)
        {
            // For example, address 7 and mnemonic "P12.0" give the header "07P12.0". D2 pads only
            // up to two digits, so addresses of 100 or more use three.
            string kopf = SerialAddress.ToString("D2") + mnemonic;
            // Holding the lock for the whole send-and-wait cycle keeps the replies of different
            // devices on the same port from interleaving.
            lock (SPort)
            {
                try
                {
                    // Discarding stale input stops a late reply to an earlier request from being
                    // taken as this one's answer.
                    SPort.DiscardInBuffer();
                    SPort.Write(kopf + zeichen + "\r");
                    StringBuilder antwort = new StringBuilder();
                    DateTime ende = DateTime.Now.AddMilliseconds(ANTWORT_ZEIT);
                    // The 200 ms deadline covers the whole reply. Read timeouts are swallowed and
                    // the loop retries until the deadline passes.
                    while (DateTime.Now < ende)
                    {
                        try
                        {
                            char c = (char)SPort.ReadChar();
                            if (c != '\r')
                            {
                                antwort.Append(c);
                                continue;
                            }
                            string s = antwort.ToString();
                            // For "07P12.0=42" this returns "42". A line with the header but no
                            // "=" (the "!" error reply) yields null. Lines for other headers are
                            // dropped and reading continues.
                            if (s.StartsWith(kopf + "="))
                                return s.Substring(kopf.Length + 1);
                            if (s.StartsWith(kopf))
                                return null;
                            antwort.Length = 0;
                        }
                        catch (TimeoutException)
                        {
                        }
                    }
                }
                catch (Exception)
                {
                    // Only exceptions other than read timeouts reach this handler, for example a
                    // closed port. The event fires and the call then returns null.
                    if (DeviceRemoved != null) DeviceRemoved(this, new DeviceEventArg(Device, 0));
                }
                return null;
            }
        }

        /// <summary>
        /// Liest den Wert eines Mnemonic.
        /// </summary>
        public bool WertLesen(string mnemonic, ref string wert)
        {
            string s = Anfrage(mnemonic, "?");
            if (s == null) return false;
            // On failure wert is left unchanged.
            wert = s;
            return true;
        }

        /// <summary>
        /// Schreibt den Wert eines Mnemonic.
        /// </summary>
        public bool WertSchreiben(string mnemonic, string wert)
        {
            return Anfrage(mnemonic, "=" + wert) != null;
        }

        private static string ParameterMnemonic(Parameter p, ushort SubID)
        {
            return "P" + p.ParaID.ToString() + "." + SubID.ToString();
        }

        private bool Lesen(Parameter p, ushort SubID)
        {
            string wert = null;
            if (!WertLesen(ParameterMnemonic(p, SubID), ref wert)) return false;
            // The reply text is converted to the parameter's DataType before it is stored, so
            // _Data holds typed values.
            p._Data[SubID] = Generic.ConvertToType(p.DataType, wert);
            if (ParameterRead != null) ParameterRead(this, new ParameterEventArg(p));
            return true;
        }

        private bool Schreiben(Parameter p, ushort SubID, object wert)
        {
            object v = Generic.ConvertToType(p.DataType, wert);
            // The value is converted to DataType first and formatted with the invariant culture,
            // so the device always receives "." as the decimal separator. _Data is updated only
            // after the device confirms the write.
            if (!WertSchreiben(ParameterMnemonic(p, SubID), Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture))) return false;
            p._Data[SubID] = v;
            if (ParameterWritten != null) ParameterWritten(this, new ParameterEventArg(p));
            return true;
        }

        #region Interface_Implementation
        public string[] ReadFromDevice(Parameter p)
        {
            // Reading stops at the first failing sub-value; values read before it stay in _Data.
            for (ushort i = 0; i < p.AnzahlWerte; i++)
                if (!Lesen(p, i)) return null;
            return p.Values;
        }

        public string ReadFromDevice(Parameter p, ushort SubID)
        {
            return Lesen(p, SubID) ? p.Values[SubID] : null;
        }

        public T ReadFromDevice<T>(Parameter p, ushort SubID)
        {
            if (!Lesen(p, SubID)) throw new ParameterTransferException(0, p.ParaID, SubID);
            // This unboxes the stored value, so T must match the exact type that ConvertToType
            // produced.
            return (T)p._Data[SubID];
        }

        public T[] ReadFromDevice<T>(Parameter p)
        {
            if (ReadFromDevice(p) == null) return null;
            T[] werte = new T[p.AnzahlWerte];
            for (int i = 0; i < werte.Length; i++)
                werte[i] = (T)p._Data[i];
            return werte;
        }

        public bool WriteToDevice(Parameter p, string[] values)
        {
            // The number of writes follows values.Length. Writing stops at the first failure, and
            // earlier sub-values stay written.
            for (ushort i = 0; i < values.Length; i++)
                if (!Schreiben(p, i, values[i])) return false;
            return true;
        }

        public bool WriteToDevice(Parameter p, ushort SubID, string value)
        {
            return Schreiben(p, SubID, value);
        }

        public bool WriteToDevice<T>(Parameter p, T[] values)
        {
            for (ushort i = 0; i < values.Length; i++)
                if (!Schreiben(p, i, values[i])) return false;
            return true;
        }

        public bool WriteToDevice<T>(Parameter p, ushort SubID, T value)
        {
            return Schreiben(p, SubID, value);
        }
        #endregion
    }
}
