/*
 * Parses Intel HEX records into address-resolved lines and loads XML firmware documents into a
 * dictionary of byte blocks keyed by address. HexFileLine decodes one record, verifies its
 * checksum and applies the extended linear base address from type 04 records. HexFileCollection
 * gathers lines and assembles a zero-filled byte range from the data records (type 00). Both load
 * methods deserialize a FirmwareFile with DTDs prohibited, copy its header, fill firmware from the
 * first PacketCount blocks and store the EndAdr-StartAdr span. A bit-serial reflected CRC-32
 * helper folds 32-bit words into a running value.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace TALTEDEX.Bootloader
{
    public class Bootloader
    {
        private HexFileCollection HexFile;
        /// <summary>
        /// Maps a block's start address to its bytes; a later block with the same address replaces
        /// an earlier one.
        /// </summary>
        public Dictionary<uint, byte[]> firmware;
        public FirmwareHeader FwHeader;
        private bool ValidFileLoaded;
        private uint DataTotal;
        private uint DataWritten;

        // fuer die Hex-Datei
        private class HexFileLine
        {
            public uint StartAdr;
            public uint Length;
            public uint CMD;
            public byte[] data;
            private string line;
            private byte Chksum;

            /// <summary>
            /// Expects one leading character, then 2 hex digits length, 4 address, 2 type, Length*2
            /// data digits and 2 checksum digits. For example ":02001000ABCD76" gives Length 2,
            /// StartAdr 0x0010, CMD 0 and data AB CD. A short line makes Substring throw, and
            /// non-hex digits make Convert throw.
            /// </summary>
            public HexFileLine(string line, uint BaseAdr)
            {
                this.line = line;

                string l = line.Substring(1, 2);
                string a = line.Substring(3, 4);
                string c = line.Substring(7, 2);

                Length = Convert.ToUInt32(l, 16);
                StartAdr = Convert.ToUInt32(a, 16);
                CMD = Convert.ToUInt32(c, 16);
                string d = line.Substring(9, (int)Length * 2);
                string chk = line.Substring(9 + (int)Length * 2, 2);

                Chksum = Convert.ToByte(chk, 16);

                /* Daten einlesen */
                data = new byte[Length];
                // Pruefsumme: Zweierkomplement der Bytesumme von Laenge, Adresse, Typ und Daten
                byte CalcChksum = (byte)(Length + (StartAdr >> 8) + StartAdr + CMD);
                for (var i = 0; i < Length; i++)
                {
                    string tempstr = d.Substring(2 * i, 2);
                    data[i] = Convert.ToByte(tempstr, 16);
                    CalcChksum += data[i];
                }
                // The record is valid when both sums add to 0 modulo 256, e.g. 0x8A + 0x76 =
                // 0x100.
                if ((byte)(CalcChksum + Chksum) != 0)
                    throw new FormatException("Pruefsummenfehler in Zeile " + line);
                // Type 04 data bytes give the upper 16 address bits; data 08 00 yields StartAdr
                // 0x08000000, the form that BaseAdr takes.
                if (CMD == 0x04)
                {
                    uint ExtendetAdr;
                    ExtendetAdr = data[0];
                    ExtendetAdr <<= 8;
                    ExtendetAdr |= data[1];
                    ExtendetAdr <<= 16;
                    StartAdr = ExtendetAdr;
                }
                else
                {
                    // OR works because a type-04 base has zero low bits, so 0x08000000 | 0x0010
                    // gives 0x08000010.
                    StartAdr |= BaseAdr;
                }
            }
        }

        private class HexFileCollection : List<HexFileLine>
        {
            /// <summary>
            /// One past the end of the highest record of any type, type 04 included; an empty
            /// collection gives 0.
            /// </summary>
            public uint HighestAdr
            {
                get
                {
                    uint adr = 0;
                    foreach (HexFileLine Dataset in this)
                    {
                        if (Dataset.StartAdr + Dataset.Length > adr)
                            adr = Dataset.StartAdr + Dataset.Length;
                    }
                    return adr;
                }
            }
            /// <summary>
            /// Gaps stay zero and only type 00 records are copied, with later overlapping records
            /// overwriting earlier ones. For range 0x100 length 0x20, a 16-byte record at 0xF8
            /// copies its last 8 bytes to offset 0, and one at 0x118 copies its first 8 bytes to
            /// offset 0x18.
            /// </summary>
            public byte[] GetMemoryBlock(uint StartAdr, uint Length)
            {
                uint copied = Length;
                byte[] bytes = new byte[Length];
                foreach (HexFileLine Dataset in this)
                {
                    if (Dataset.CMD == 0x00)
                    {
                        if (Dataset.StartAdr + Dataset.Length >= StartAdr && Dataset.StartAdr < StartAdr + Length)
                        {
                            uint CopyLen = Dataset.Length;
                            uint CopySourceOffset = 0;
                            uint CopyTargetOffset = 0;

                            // Clips a record that runs past the end of the requested range.
                            if (Dataset.StartAdr + CopyLen > StartAdr + Length)
                                CopyLen = StartAdr + Length - Dataset.StartAdr;

                            CopyTargetOffset = Dataset.StartAdr - StartAdr;

                            // Clips a record that starts before the range, skipping its leading
                            // bytes.
                            if (Dataset.StartAdr < StartAdr)
                            {
                                CopyLen -= StartAdr - Dataset.StartAdr;
                                CopySourceOffset = StartAdr - Dataset.StartAdr;
                                CopyTargetOffset = 0;
                            }

                            Array.Copy(Dataset.data, CopySourceOffset, bytes, CopyTargetOffset, CopyLen);
                        }
                    }
                }
                return bytes;
            }
            public bool Valid
            {
                // True once at least one record ends above address 0.
                get { return HighestAdr == 0 ? false : true; }
            }
        }

        /// <summary>
        /// Root type for XmlSerializer; the public fields map to XML elements of the same name.
        /// </summary>
        public class FirmwareFile
        {
            public FirmwareHeader Header;
            public DataBlock[] Data;
        }

        /// <summary>
        /// PacketCount sets how many Data entries a load reads, and StartAdr and EndAdr give
        /// DataTotal.
        /// </summary>
        public class FirmwareHeader
        {
            public uint FirmwareFileFormatVersion;
            public DateTime CreationDate;
            public string DeviceIdentifikation;
            public byte VersionHigh;
            public byte VersionLow;
            public Int32 PacketCount;
            public uint StartAdr;
            public uint EndAdr;
            public uint FirmwareSize;
            public uint FirmwareCrc;
            public uint DeviceProductIdBegin;
            public uint DeviceProductIdEnd;
            public uint DeviceHardwareVersionBegin;
            public uint DeviceHardwareVersionEnd;
            public string DeviceSerialNumber;
            public string SerialNumber;
            // crc des DataSets zur Kontrolle beim Updaten
            public ulong DeviceCRC;
        }

        public class DataBlock
        {
            public uint Address;
            public byte[] Data;
        }

        /// <summary>
        /// Parsing throws on a DOCTYPE, and the null resolver stops external resources from being
        /// fetched.
        /// </summary>
        private static XmlReaderSettings CreateReaderSettings()
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.DtdProcessing = DtdProcessing.Prohibit;
            settings.XmlResolver = null;
            return settings;
        }

        public bool HexFileValidForDevice()
        {
            return true;
        }
        /// <summary>
        /// Returns false on any exception, such as a missing file, malformed XML or a PacketCount
        /// above the Data length. Because firmware is reset first and FwHeader may already be
        /// replaced, state after a failure is partial.
        /// </summary>
        public bool LoadFirmwareFile(string path)
        {
            firmware = new Dictionary<uint, byte[]>();
            // Firmware Dokument in Dictionary laden
            try
            {
                XmlSerializer serializer =
                     new XmlSerializer(typeof(FirmwareFile));
                FirmwareFile FirmwareDocument;
                using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read))
                    FirmwareDocument = (FirmwareFile)serializer.Deserialize(XmlReader.Create(input, CreateReaderSettings()));

                /* Header kopieren */
                FwHeader = FirmwareDocument.Header;

                // Data entries beyond PacketCount are ignored.
                for (var i = 0; i < FwHeader.PacketCount; i++)
                    firmware[FirmwareDocument.Data[i].Address] = FirmwareDocument.Data[i].Data;

                DataTotal = FwHeader.EndAdr - FwHeader.StartAdr;
                ValidFileLoaded = true;
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }
        
        /// <summary>
        /// Closing the StreamReader after a successful deserialize also closes myStream.
        /// </summary>
        public bool LoadFirmwareStream(Stream myStream)
        {
            firmware = new Dictionary<uint, byte[]>();
            // Firmware Dokument in Dictionary laden
            try
            {
                StreamReader input = new StreamReader(myStream);
                XmlSerializer serializer =
                     new XmlSerializer(typeof(FirmwareFile));
                FirmwareFile FirmwareDocument = (FirmwareFile)serializer.Deserialize(XmlReader.Create(input, CreateReaderSettings()));
                input.Close();

                /* Header kopieren */
                FwHeader = FirmwareDocument.Header;

                for (var i = 0; i < FwHeader.PacketCount; i++)
                    firmware[FirmwareDocument.Data[i].Address] = FirmwareDocument.Data[i].Data;

                DataTotal = FwHeader.EndAdr - FwHeader.StartAdr;
                ValidFileLoaded = true;
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Bit-reversed form of the standard CRC-32 polynomial.
        /// </summary>
        const uint CRC32POLYREV = 0xedb88320;
        /// <summary>
        /// Processes data least significant bit first; XOR-ing the polynomial when the low bits
        /// differ equals XOR-ing the data bit in, then shifting. No inversion is applied, so the
        /// caller supplies the start value.
        /// </summary>
        private uint CRC32AddInt(uint crc, uint data)
        {
            for (uint j = 0; j < 32; j++)
            {
                uint bv = data & 0x01;
                uint cv = crc & 0x01;
                if (cv != bv)
                    crc = (crc >> 1) ^ CRC32POLYREV;
                else
                    crc = (crc >> 1);
                data >>= 1;
            }
            return crc;
        }
        /// <summary>
        /// length is an exclusive end index, so StartIndex 2 and length 5 fold Adr[2] to Adr[4].
        /// </summary>
        private uint CalcCRC32(uint StartValue, UInt32[] Adr, uint length, uint StartIndex)
        {
            for (uint i = StartIndex; i < length; i++)
            {
                uint data = Adr[i];
                StartValue = CRC32AddInt(StartValue, data);
            }
            return StartValue;
        }

    }
}
