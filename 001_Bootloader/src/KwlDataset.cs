/*
 * Holds device datasets, each with identifying strings and a list of parameter ids with values,
 * loaded from an AES-encrypted XML file. ReadDatasetFromFile replaces Data with the deserialized
 * content. Lookups by serial compare the part number that KwlSerial extracts from the serial with
 * ArtikelnummerAlsTeilDerSeriennummer. CheckSerialForKnownDataset reports a status, and
 * GetDatasetFromSerial returns the matching entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace KwlInbetriebnahme.Generic
{ 
    public class KwlDataset
    {
        public ExportDataset Data;
        
        /// <summary>
        /// Root type for XmlSerializer, which needs public fields and a parameterless constructor.
        /// The list starts empty, so Clear and the lookups work before any load.
        /// </summary>
        public class ExportDataset
        {
            public List<ExportDataStructure> Datensatz;

            public ExportDataset()
            {
                Datensatz = new List<ExportDataStructure>();
            }
        }

        public class ExportDataStructure
        {
            public string GeraeteName;
            public string ArtikelNummer;
            public string ArtikelnummerAlsTeilDerSeriennummer;
            public string SeriennummerPraefix;
            public List<ExportParameterData> ParameterData;

            public ExportDataStructure()
            {
                GeraeteName = "";
                ArtikelNummer = "";
                ArtikelnummerAlsTeilDerSeriennummer = "";
                ParameterData = new List<ExportParameterData>();
            }
        };
        public class ExportParameterData
        {
            public UInt16 ParameterId;
            public UInt16 ParameterSubId;
            public UInt32 Werkseinstellungen;

            public ExportParameterData()
            {

            }
        };

        public KwlDataset()
        {
            Data = new ExportDataset();
        }

        /// <summary>
        /// Returns true only after the whole file decrypts and deserializes. A missing file or any
        /// exception returns false. Because Datensatz is cleared first, a failed read leaves the
        /// earlier list empty.
        /// </summary>
        public bool ReadDatasetFromFile(string Path)
        {
            FileInfo fi = new FileInfo(Path);
            if (fi != null)
            {
                if (fi.Exists)
                {
                    try
                    {
                        Data.Datensatz.Clear();
                        using (FileStream fs = new FileStream(Path, FileMode.Open, FileAccess.Read))
                        {
                            using (HashAlgorithm hash = new SHA256CryptoServiceProvider())
                            {
                                // SHA-256 yields 32 bytes, which fits KeySize 256. The IV takes
                                // the first 16 bytes of that hash, matching the 128-bit block
                                // size.
                                byte[] key = hash.ComputeHash(Encoding.ASCII.GetBytes("DATASET_KEY_PLACEHOLDER"));
                                byte[] iv = new byte[key.Length / 2];
                                Array.ConstrainedCopy(key, 0, iv, 0, iv.Length);

                                // Create an AesCryptoServiceProvider object
                                // with the specified key and IV.
                                AesCryptoServiceProvider myAes = new AesCryptoServiceProvider();
                                myAes.BlockSize = 128;
                                myAes.KeySize = 256;
                                myAes.Key = key;
                                myAes.IV = iv;

                                // Decrypts as XmlSerializer pulls bytes. A wrong key or a damaged
                                // file throws, for example on padding, and ends in the catch.
                                CryptoStream cs = new CryptoStream(fs, myAes.CreateDecryptor(), CryptoStreamMode.Read);

                                XmlSerializer xml = new XmlSerializer(typeof(ExportDataset));
                                // Replaces the whole Data object rather than filling the cleared
                                // list.
                                Data = (ExportDataset)xml.Deserialize(cs);

                                cs.Flush();
                                fs.Flush();

                                return true;
                            }

                        }
                    }catch (Exception)
                    {
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// ERROR_SERIAL when KwlSerial rejects the serial. ERROR_NONE on the first exact,
        /// case-sensitive string match. Otherwise, including an empty dataset list,
        /// ERROR_DATASET_NOT_FOUND.
        /// </summary>
        public KwlDatasetError_e CheckSerialForKnownDataset(string Serial)
        {
            KwlSerial ks = new KwlSerial(Serial);

            if (!ks.IsSerialValid)
                return KwlDatasetError_e.ERROR_SERIAL;

            foreach (ExportDataStructure ep in Data.Datensatz)
            {
                if (ep.ArtikelnummerAlsTeilDerSeriennummer == ks.PartNumberFromSerial)
                    return KwlDatasetError_e.ERROR_NONE;
            }

            return KwlDatasetError_e.ERROR_DATASET_NOT_FOUND;
        }

        /// <summary>
        /// Returns the first entry in list order whose part-number field matches, so later
        /// duplicates are never returned. Returns null for an invalid or unknown serial.
        /// </summary>
        public ExportDataStructure GetDatasetFromSerial(string Serial)
        {
            KwlSerial ks = new KwlSerial(Serial);

            if(ks.IsSerialValid)
                if (CheckSerialForKnownDataset(Serial) == KwlDatasetError_e.ERROR_NONE)
                {
                    foreach (ExportDataStructure ep in Data.Datensatz)
                        if (ep.ArtikelnummerAlsTeilDerSeriennummer == ks.PartNumberFromSerial)
                            return ep;
                }

            return null;
        }
    }
}
