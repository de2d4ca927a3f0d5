/*
 * Reads and writes device parameters over a USB HID handle using 65-byte reports. Each report
 * holds a zero report-ID byte, a run-ID byte, a command byte (0x06 read, 0x07 write), the
 * little-endian UInt16 fields ParaID, SubID and Count, and 56 data bytes. The public
 * ReadFromDevice/WriteToDevice overloads pick a string or numeric helper. Each helper locks
 * syncObject, opens the port on demand and splits values into 56-byte chunks for USB_ReportLesen
 * or USB_ReportSchreiben. Those two match replies by run ID, reopen and retry on failure, and
 * raise DeviceRemoved once retries run out. Read values land in Parameter._Data, and
 * LookForDevices yields candidate paths for Path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;
using System.IO;


namespace TALTEDEX.Interface
{
    class UsbParaInterface : ParaInterface
    {
        USB_hid Usb;
        /// <summary>
        /// DeviceRemoved fires from the report routines when the port can't be reopened or the
        /// retries are used up; ParameterRead and ParameterWritten fire after successful transfers.
        /// </summary>
        public event EventHandler DeviceRemoved,ParameterRead,ParameterWritten;
        /// <summary>
        /// HID device path handed to CT_CreateFile; it must be set before the first transfer.
        /// </summary>
        public string Path;
        enum PARA_CMD : byte
        {
            READ_PARAMETER_DATA = 0x06,
            WRITE_PARAMETER_DATA = 0x07,
        };

        /// <summary>
        /// Its fields mirror the three UInt16 header fields of a report. As a class passed by ref,
        /// the read routine writes the device's reply header back into the caller's instance.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1, Size = 6)]
        private class Parameter_InfoHeader
        {
            public UInt16 ParaID;
            public UInt16 SubID;
            public UInt16 Count;
        };
        /// <summary>
        /// Every private transfer helper locks this object, so one request/reply exchange and its
        /// run-ID counter are never interleaved with another.
        /// </summary>
        object syncObject;
        #region Interface_Implementation
        public string Address
        {
            get { return "USB"; }
        }
        public Device Device;
        #endregion
        public UsbParaInterface()
        {
            Usb = new USB_hid();
            syncObject = new object();
        }
        /// <summary>
        /// Byte counter sent with each request and expected back in byte 1 of the reply;
        /// incrementing past 255 wraps to 0.
        /// </summary>
        byte runID = 0x55;
        bool isOpen = false;
        /// <summary>
        /// Idempotent: returns true at once when already open, otherwise opens Path and treats a
        /// non-zero CT_CreateFile result as success.
        /// </summary>
        private bool OpenPort()
        {
            if (isOpen) return true;
            if (Usb.CT_CreateFile(Path) != 0)
            {
                isOpen = true;
            }
            return isOpen;
        }
        private void ClosePort()
        {
            if (isOpen)
            {
                Usb.CT_CloseHandle();
            }
            isOpen = false;
        }
        /// <summary>
        /// Data bytes per report: 65 minus report ID, run ID, command and the 6 header bytes.
        /// </summary>
        const int USB_DATA_SIZE = 56;
        private bool USB_ReportSchreiben(byte CMD, ref Parameter_InfoHeader header, ref byte[] data)
        {
            // The first attempt plus up to 10 retries after a successful reopen. If the reopen
            // fails, or a failure occurs with tries at 0, DeviceRemoved fires and false is
            // returned.
            int tries = 10;
            while (true)
            {
                // Built outside the try, so data must hold at least 56 bytes or Write throws to
                // the caller instead of retrying.
                byte[] report = new byte[65];
                using (MemoryStream stream = new MemoryStream(report))
                {
                    BinaryWriter writer = new BinaryWriter(stream);
                    // Byte 0 is the HID report ID, left at 0.
                    writer.Write((byte)0);
                    writer.Write(runID);
                    writer.Write(CMD);
                    writer.Write(header.ParaID);
                    writer.Write(header.SubID);
                    writer.Write(header.Count);
                    writer.Write(data, 0, USB_DATA_SIZE);
                }
                try
                {
                    if (Usb.CT_WriteFile(report, 65) != 0)
                    {
                        // Reads up to 10 replies, discarding those whose run ID doesn't match the
                        // request.
                        int retryCount = 10;
                        byte[] inbuffer = new byte[65];
                        do
                        {
                            inbuffer = new byte[65];
                            if (!Usb.CT_ReadFile(inbuffer, 65))
                                throw new Exception();
                            retryCount--;
                        }
                        while (inbuffer[1] != runID && retryCount != 0);
                        if (inbuffer[1] != runID) throw new Exception();
                        // The run ID advances only after a matched reply, so a retried write
                        // resends the same ID.
                        runID++;
                        return true;
                    }
                    else throw new Exception();
                }
                catch
                {
                    ClosePort();
                    // The port is reopened before tries is checked, so it is reopened even on the
                    // attempt that then gives up.
                    if (OpenPort() && tries != 0) { tries--; }
                    else
                    {
                        if (DeviceRemoved != null) DeviceRemoved(this, new DeviceEventArg(Device, 0));
                        return false;
                    }
                }
            }
        }
        /// <summary>
        /// Unlike the write routine, it takes a fresh run ID for every attempt, so a late reply to
        /// an earlier attempt can't be mistaken for the current one. On success it overwrites
        /// header with the reply's header and replaces data with the reply's 56 data bytes; retries
        /// wait 10 ms.
        /// </summary>
        private bool USB_ReportLesen(byte CMD, ref Parameter_InfoHeader header, ref byte[] data)
        {
            int tries = 10;
            while (true)
            {
                byte RId = runID;
                runID++;
                int retryCount = 10;
                byte[] report = new byte[65];
                byte[] inbuffer = new byte[65];
                using (MemoryStream stream = new MemoryStream(report))
                {
                    BinaryWriter writer = new BinaryWriter(stream);
                    writer.Write((byte)0);
                    writer.Write(RId);
                    writer.Write(CMD);
                    writer.Write(header.ParaID);
                    writer.Write(header.SubID);
                    writer.Write(header.Count);
                    writer.Write(data, 0, USB_DATA_SIZE);
                }
                try
                {
                    if (Usb.CT_WriteFile(report, 65) != 0)
                    {
                        do
                        {
                            inbuffer = new byte[65];
                            if (!Usb.CT_ReadFile(inbuffer, 65)) throw new Exception();
                            retryCount--;
                        } while (inbuffer[1] != RId && retryCount != 0);
                        if (inbuffer[1] != RId) throw new Exception();
                        using (MemoryStream stream = new MemoryStream(inbuffer))
                        {
                            BinaryReader reader = new BinaryReader(stream);
                            // Skips report ID, run ID and command byte before the reply header.
                            byte skipped = reader.ReadByte();
                            skipped = reader.ReadByte();
                            skipped = reader.ReadByte();
                            header.ParaID = reader.ReadUInt16();
                            header.SubID = reader.ReadUInt16();
                            header.Count = reader.ReadUInt16();
                            data = reader.ReadBytes(USB_DATA_SIZE);
                            return true;
                        }
                    }
                    else throw new Exception();
                }
                catch
                {
                    ClosePort();
                    if (OpenPort() && tries != 0)
                    {
                        tries--;
                        Thread.Sleep(10);
                    }
                    else
                    {
                        if (DeviceRemoved != null) DeviceRemoved(this, new DeviceEventArg(Device, 0));
                        return false;
                    }
                }
            }
        }
        /// <summary>
        /// Reads all values in chunks. Each request asks from subId onward, and the reply's Count
        /// says how many values came back; a Count of 0 or 0xFFFF ends the loop early, leaving the
        /// rest of the buffer zero. For example, with 4-byte values and AnzahlWerte 20, a reply
        /// with Count 14 copies 56 bytes and moves subId to 14, and the next request at SubID 14
        /// fetches the remaining 6. The buffer is then decoded into _Data and ParameterRead fires;
        /// a failed report returns without decoding.
        /// </summary>
        private void USB_ParameterLesen(Parameter p)
        {
            lock (syncObject)
            {
                if (OpenPort())
                {
                    UInt16 subId = 0;
                    int index = 0;
                    byte[] buffer = new byte[p.AnzahlWerte * Parameter.DataTypeSize(p.DataType)];
                    while (subId < p.AnzahlWerte)
                    {
                        Parameter_InfoHeader header = new Parameter_InfoHeader();
                        byte[] data = new byte[USB_DATA_SIZE];
                        header.ParaID = p.ParaID;
                        // The request's Count carries the total number of values, not the chunk
                        // size.
                        header.Count = p.AnzahlWerte;
                        header.SubID = subId;

                        if (USB_ReportLesen((byte)PARA_CMD.READ_PARAMETER_DATA, ref header, ref data))
                        {
                            if (header.Count == 0xFFFF) { break; }
                            if (header.Count == 0) { break; }
                            int count = header.Count;
                            if (count > p.AnzahlWerte) count = p.AnzahlWerte;
                            if (count > 0)
                            {
                                int length = count * Parameter.DataTypeSize(p.DataType);
                                Array.Copy(data, 0, buffer, index, length);
                                // subId and index advance by the device's Count, while the copy
                                // length above is capped at AnzahlWerte.
                                subId += header.Count;
                                index += header.Count * Parameter.DataTypeSize(p.DataType);
                            }
                            else
                            {
                                break;
                            }
                        }
                        else return;
                    }

                    using (MemoryStream stream = new MemoryStream(buffer, 0, buffer.Length))
                    {
                        BinaryReader reader = new BinaryReader(stream);
                        Parameter.DataTypes dataType = (Parameter.DataTypes)p.DatenTyp;
                        for (UInt16 i = 0; i < p.AnzahlWerte; i++)
                            p._Data[i] = Generic.ReadDataFromStream(p, reader);
                    }
                    if (ParameterRead != null)
                        ParameterRead(this, new ParameterEventArg(p));
                }
            }
        }

        /// <summary>
        /// Reads one value at SubID with Count 1 and decodes it from the start of the reply data.
        /// It returns false when the port won't open, the report fails, or Count is 0 or 0xFFFF. It
        /// raises no ParameterRead.
        /// </summary>
        private bool USB_ParameterLesen(Parameter p, ushort SubID)
        {
            lock (syncObject)
            {
                if (OpenPort())
                {
                    Parameter_InfoHeader header = new Parameter_InfoHeader();
                    byte[] data = new byte[USB_DATA_SIZE];
                    header.ParaID = p.ParaID;
                    header.Count = 1;
                    header.SubID = SubID;

                    if (USB_ReportLesen((byte)PARA_CMD.READ_PARAMETER_DATA, ref header, ref data))
                    {
                        if (header.Count == 0xFFFF) { return false; }
                        if (header.Count > 0)
                        {
                            using (MemoryStream stream = new MemoryStream(data))
                            {
                                BinaryReader reader = new BinaryReader(stream);
                                p._Data[SubID] = Generic.ReadDataFromStream(p, reader);
                            }
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Reads every string sub-index from 0 to SubIDCount-1 one after another, each under its
        /// own lock.
        /// </summary>
        private void USB_StringParameterLesen(Parameter p)
        {
            for (int i = 0; i < p.SubIDCount; i++)
                USB_StringParameterLesen(p, (UInt16)i);
        }
        /// <summary>
        /// String number SubID is addressed as SubID*256 plus a byte offset, and chunks are
        /// appended to a 256-byte buffer until a reply's Count is 0 or less than 56. For example,
        /// for SubID 2, a first request at 512 returning Count 56 leads to a second at 568; a reply
        /// with Count 10 ends the read.
        /// </summary>
        private void USB_StringParameterLesen(Parameter p, ushort SubID)
        {
            lock (syncObject)
            {
                if (OpenPort())
                {
                    int index = 0;
                    Parameter_InfoHeader header = new Parameter_InfoHeader();
                    byte[] data = new byte[USB_DATA_SIZE];
                    byte[] buffer = new byte[256];
                    header.ParaID = p.ParaID;
                    header.Count = 254;
                    header.SubID = (UInt16)(SubID * 256);
                    using (MemoryStream stream = new MemoryStream(buffer, 0, 256, true, true))
                    {
                        while (true)
                        {
                            header.SubID = (UInt16)(SubID * 256 + index);
                            if (USB_ReportLesen((byte)PARA_CMD.READ_PARAMETER_DATA, ref header, ref data))
                            {
                                int count = header.Count;
                                if (count > 0)
                                {
                                    for (int i = 0; i < count; i++)
                                        stream.WriteByte(data[i]);
                                    index += count;
                                }
                                else
                                {
                                    break;
                                }
                                if (count < USB_DATA_SIZE)
                                {
                                    break;
                                }
                            }
                            else return;
                        }
                    }
                    string stringWert;
                    using (MemoryStream stream = new MemoryStream(buffer))
                    {
                        BinaryReader reader = new BinaryReader(stream);
                        // The buffer starts with a length byte (0 to 255) followed by one byte per
                        // character; NUL bytes are dropped and each byte maps directly to a char.
                        int length = reader.ReadByte();
                        stringWert = String.Empty;
                        for (int i = 0; i < length; i++)
                        {
                            char c = (char)reader.ReadByte();
                            if (c != '\0')
                                stringWert += c.ToString();
                        }
                    }
                    p._Data[SubID] = stringWert;
                    if (ParameterRead != null) ParameterRead(this, new ParameterEventArg(p));
                }
            }
        }

        /// <summary>
        /// Packs values into chunks of whole values. With 4-byte values, PackageSize is 14 (56
        /// bytes); for AnzahlWerte 20, packageCount is 2 and data is 112 bytes, with the tail
        /// zero-padded. Encoded bytes beyond data's length are cut off. Chunk i goes to SubID
        /// i*PackageSize, and the first failed chunk returns false without ParameterWritten.
        /// </summary>
        private bool USB_ParameterSchreiben(Parameter p, string[] Value)
        {
            lock (syncObject)
            {
                bool success = true;
                if (OpenPort())
                {
                    int PackageSize = USB_DATA_SIZE / Parameter.DataTypeSize(p.DataType);
                    int lengthPerPackage = PackageSize * Parameter.DataTypeSize(p.DataType);
                    int packageCount = p.AnzahlWerte / PackageSize;
                    if (p.AnzahlWerte % PackageSize != 0) packageCount++;
                    byte[] values = Generic.GetValueData(p, Value);
                    byte[] data = new byte[packageCount * lengthPerPackage];
                    using (MemoryStream stream = new MemoryStream(data, 0, packageCount * lengthPerPackage))
                    {
                        stream.Write(values, 0, Math.Min(values.Length, data.Length));
                        stream.Seek(0, SeekOrigin.Begin);
                        for (int i = 0; i < packageCount; i++)
                        {
                            BinaryReader reader = new BinaryReader(stream);
                            Parameter_InfoHeader header = new Parameter_InfoHeader();
                            header.ParaID = p.ParaID;
                            // Count per chunk is PackageSize, or SubIDCount when that is smaller.
                            header.Count = (UInt16)(PackageSize > p.SubIDCount ? p.SubIDCount : PackageSize);
                            header.SubID = (UInt16)(i * PackageSize);
                            byte[] buffer = reader.ReadBytes(lengthPerPackage);
                            if (!USB_ReportSchreiben((byte)PARA_CMD.WRITE_PARAMETER_DATA, ref header, ref buffer))
                            {
                                success = false;
                                return success;
                            }
                        }
                    }
                }
                else return false;
                if (ParameterWritten != null) ParameterWritten(this, new ParameterEventArg(p));
                return success;
            }
        }

        /// <summary>
        /// Sends one value with Count 1 at SubId, its encoded bytes placed at the start of a single
        /// package, and raises ParameterWritten on success.
        /// </summary>
        private bool USB_ParameterSchreiben(Parameter p, UInt16 SubId, string Value)
        {
            lock (syncObject)
            {
                bool success = true;
                if (OpenPort())
                {
                    int PackageSize = USB_DATA_SIZE / Parameter.DataTypeSize(p.DataType);
                    int lengthPerPackage = PackageSize * Parameter.DataTypeSize(p.DataType);
                    int packageCount = 1;
                    byte[] values = Generic.GetValueData(p, Value);
                    byte[] data = new byte[packageCount * lengthPerPackage];
                    using (MemoryStream stream = new MemoryStream(data, 0, packageCount * lengthPerPackage))
                    {
                        stream.Write(values, 0, values.Length);
                        stream.Seek(0, SeekOrigin.Begin);
                        for (int i = 0; i < packageCount; i++)
                        {
                            BinaryReader reader = new BinaryReader(stream);
                            Parameter_InfoHeader header = new Parameter_InfoHeader();
                            header.ParaID = p.ParaID;
                            header.Count = 1;
                            header.SubID = SubId;
                            byte[] buffer = reader.ReadBytes(lengthPerPackage);
                            if (!USB_ReportSchreiben((byte)PARA_CMD.WRITE_PARAMETER_DATA, ref header, ref buffer))
                            {
                                success = false;
                                return success;
                            }
                        }
                    }
                }
                else return false;
                if (ParameterWritten != null) ParameterWritten(this, new ParameterEventArg(p));
                return success;
            }
        }
        /// <summary>
        /// Writes one string as a length byte followed by one byte per character into a single
        /// 56-byte package at SubID SubId*256. Text is cut to 55 characters so it fits, and
        /// characters above 255 keep only their low byte. For example, "ABC" is sent as 3, 'A',
        /// 'B', 'C' and then zeros. It raises no ParameterWritten.
        /// </summary>
        private bool USB_StringParameterSchreiben(Parameter p, UInt16 SubId, string val)
        {
            lock (syncObject)
            {
                bool success = true;
                if (OpenPort())
                {
                    if (val.Length > (USB_DATA_SIZE - 1)) val = val.Substring(0, USB_DATA_SIZE - 1);
                    int valLength = val.Length + 1;
                    int PackageSize = USB_DATA_SIZE;
                    int lengthPerPackage = PackageSize;
                    int packageCount = valLength / PackageSize;
                    if (valLength % PackageSize != 0) packageCount++;
                    byte[] data = new byte[packageCount * lengthPerPackage];
                    using (MemoryStream stream = new MemoryStream(data, 0, data.Length))
                    {
                        BinaryWriter writer = new BinaryWriter(stream);
                        try
                        {
                            // Throws on a null string; only NotSupportedException is caught here.
                            writer.Write((byte)val.Length);
                            for (int i = 0; i < val.Length; i++)
                                writer.Write((byte)val[i]);
                            writer.Flush();
                            stream.Seek(0, SeekOrigin.Begin);
                        }
                        catch (NotSupportedException)
                        {
                            return false;
                        }
                        // Runs once, since the 55-character limit keeps packageCount at 1.
                        for (int i = 0; i < 1; i++)
                        {
                            Parameter_InfoHeader header = new Parameter_InfoHeader();
                            BinaryReader reader = new BinaryReader(stream);
                            header.ParaID = p.ParaID;
                            header.Count = 1;
                            header.SubID = (UInt16)(SubId * 256);
                            byte[] buffer = new byte[USB_DATA_SIZE];
                            Array.Copy(data, i * lengthPerPackage, buffer, 0, lengthPerPackage);
                            if (!USB_ReportSchreiben((byte)PARA_CMD.WRITE_PARAMETER_DATA, ref header, ref buffer))
                            {
                                success = false;
                            }
                        }
                    }
                }
                else return false;
                return success;
            }
        }

        /// <summary>
        /// Encodes a single typed value with Generic.WriteDataToStream into a zeroed 56-byte buffer
        /// and sends it with Count 1 at SubID.
        /// </summary>
        private bool USB_ParameterSchreiben<T>(Parameter p, UInt16 SubID, T val)
        {
            lock (syncObject)
            {
                bool success = true;
                if (OpenPort())
                {
                    byte[] buffer = new byte[USB_DATA_SIZE];
                    Parameter_InfoHeader header = new Parameter_InfoHeader();
                    using (MemoryStream stream = new MemoryStream(buffer, 0, USB_DATA_SIZE))
                    {
                        BinaryWriter writer = new BinaryWriter(stream);
                        Generic.WriteDataToStream(p, writer, val);
                        writer.Flush();
                        header.ParaID = p.ParaID;
                        header.Count = 1;
                        header.SubID = SubID;
                        if (!USB_ReportSchreiben((byte)PARA_CMD.WRITE_PARAMETER_DATA, ref header, ref buffer))
                        {
                            success = false;
                            return success;
                        }
                    }
                }
                else return false;
                return success;
            }
        }
        /// <summary>
        /// Writes at most AnzahlWerte of the given values, chunked like the string-array write. For
        /// example, with 2-byte values and 30 of them, PackageSize is 28 and packageCount is 2,
        /// with the second chunk zero-padded. Every chunk claims Count = PackageSize, and each is
        /// copied straight from data rather than read through the stream.
        /// </summary>
        private bool USB_ParameterSchreiben<T>(Parameter p, T[] vals)
        {
            lock (syncObject)
            {
                bool success = true;
                if (OpenPort())
                {
                    int valsLength = vals.Length < p.AnzahlWerte ? vals.Length : p.AnzahlWerte;
                    int PackageSize = USB_DATA_SIZE / Parameter.DataTypeSize(p.DataType);
                    int lengthPerPackage = PackageSize * Parameter.DataTypeSize(p.DataType);
                    int packageCount = valsLength / PackageSize;
                    if (valsLength % PackageSize != 0) packageCount++;
                    byte[] data = new byte[packageCount * lengthPerPackage];
                    using (MemoryStream stream = new MemoryStream(data, 0, data.Length))
                    {
                        BinaryWriter writer = new BinaryWriter(stream);
                        for (int i = 0; i < valsLength; i++)
                            Generic.WriteDataToStream(p, writer, vals[i]);
                        writer.Flush();

                        for (int i = 0; i < packageCount; i++)
                        {
                            Parameter_InfoHeader header = new Parameter_InfoHeader();
                            BinaryReader reader = new BinaryReader(stream);
                            header.ParaID = p.ParaID;
                            header.Count = (UInt16)PackageSize;
                            header.SubID = (UInt16)(i * PackageSize);
                            byte[] buffer = new byte[USB_DATA_SIZE];
                            Array.Copy(data, i * lengthPerPackage, buffer, 0, lengthPerPackage);
                            if (!USB_ReportSchreiben((byte)PARA_CMD.WRITE_PARAMETER_DATA, ref header, ref buffer))
                            {
                                success = false;
                                return success;
                            }
                        }
                    }
                }
                else return false;
                return success;
            }
        }

        #region Interface_Implementation
        /// <summary>
        /// Refreshes all values of p from the device and returns p.Values; a failed read leaves
        /// earlier values in place.
        /// </summary>
        public string[] ReadFromDevice(Parameter p)
        {
            if (p.DataType == Parameter.DataTypes.TYPE_string)
                USB_StringParameterLesen(p);
            else
                USB_ParameterLesen(p);
            return p.Values;
        }

        public string ReadFromDevice(Parameter p, ushort SubID)
        {
            if (p.DataType == Parameter.DataTypes.TYPE_string)
                USB_StringParameterLesen(p, SubID);
            else
                USB_ParameterLesen(p, SubID);
            // Values is indexed by SubID, so SubID must be within the parameter's value count.
            return p.Values[SubID];
        }

        public T ReadFromDevice<T>(Parameter p, ushort SubID)
        {
            if (p.DataType == Parameter.DataTypes.TYPE_string)
                USB_StringParameterLesen(p, SubID);
            else
                USB_ParameterLesen(p, SubID);
            // The stored object is cast directly, so T must match the type held in _Data or the
            // cast throws.
            return (T)p._Data[SubID];
        }
        public T[] ReadFromDevice<T>(Parameter p)
        {
            if (p.DataType == Parameter.DataTypes.TYPE_string)
                USB_StringParameterLesen(p);
            else
                USB_ParameterLesen(p);
            // Copies AnzahlWerte entries of _Data, casting each to T.
            T[] a = new T[p.AnzahlWerte];
            for (int i = 0; i < p.AnzahlWerte; i++)
                a[i] = (T)p._Data[i];
            return a;
        }

        /// <summary>
        /// Each string goes to the next SubID starting at 0, and the first failure stops the loop
        /// and returns false.
        /// </summary>
        public bool WriteToDevice(Parameter p, string[] values)
        {
            if (p.DataType == Parameter.DataTypes.TYPE_string)
            {
                UInt16 count = 0;
                foreach (string s in values)
                {
                    if (!USB_StringParameterSchreiben(p, count++, s)) return false;
                }
                return true;
            }
            else
                return USB_ParameterSchreiben(p, values);
        }

        public bool WriteToDevice(Parameter p, ushort SubID, string value)
        {
            if (p.DataType == Parameter.DataTypes.TYPE_string)
                return USB_StringParameterSchreiben(p, SubID, value);
            else
                return USB_ParameterSchreiben(p, SubID, value);
        }

        public bool WriteToDevice<T>(Parameter p, T[] values)
        {
            if (p.DataType == Parameter.DataTypes.TYPE_string)
            {
                UInt16 count = 0;
                foreach (T s in values)
                {
                    if (!USB_StringParameterSchreiben(p, count++, (s as string))) return false;
                }
                return true;
            }
            // Non-string arrays go to the typed chunked write.
            return USB_ParameterSchreiben<T>(p, values);
        }

        public bool WriteToDevice<T>(Parameter p, ushort SubID, T value)
        {
            if (p.DataType == Parameter.DataTypes.TYPE_string)
                return USB_StringParameterSchreiben(p, SubID, (value as string));
            else
                return USB_ParameterSchreiben<T>(p, SubID, value);
        }
        #endregion

        /// <summary>
        /// Enumerates HID interfaces by index until CT_SetupDiEnumDeviceInterfaces returns 0. The
        /// first detail call obtains the required size and the second fetches the path. Each device
        /// is opened briefly to read its HID attributes. A VendorID other than -1 requires the path
        /// to contain e.g. "VID_1234" for 0x1234, case-insensitive. A ProductID other than -1 must
        /// equal the attribute's ProductID, and matching paths are returned.
        /// </summary>
        internal static List<string> LookForDevices(short VendorID, short ProductID)
        {
            List<string> list = new List<string>();
            USB_hid Usb = new USB_hid();
            int found = -1;
            int count = 0;
            Usb.CT_HidGuid();
            Usb.CT_SetupDiGetClassDevs();
            while (found != 0)
            {
                found = Usb.CT_SetupDiEnumDeviceInterfaces(count);
                int result;
                int requiredSize = 0;
                result = Usb.CT_SetupDiGetDeviceInterfaceDetail(ref requiredSize, 0);
                result = Usb.CT_SetupDiGetDeviceInterfaceDetailx(ref requiredSize, requiredSize);
                // Both sides are always evaluated with the non-short-circuit &; a device counts
                // only when a path was produced and enumeration reported 1.
                if (Usb.DevicePathName != "" & found == 1)
                {
                    Usb.CT_CreateFile(Usb.DevicePathName);
                    Usb.CT_HidD_GetAttributes(Usb.HidHandle);
                    Usb.CT_CloseHandle();
                    bool valid = true;
                    if (VendorID != -1)
                    {
                        string vendorIdPart = ("vid_" + VendorID.ToString("x4")).ToUpper();
                        if (!Usb.DevicePathName.ToUpper().Contains(vendorIdPart)) valid = false;
                    }
                    if (ProductID != -1)
                        if (Usb.myHIDD_ATTRIBUTES.ProductID != ProductID) valid = false;
                    if (valid)
                    {
                        list.Add(Usb.DevicePathName);
                    }
                }
                count++;
            }
            return list;
        }
    }
}
