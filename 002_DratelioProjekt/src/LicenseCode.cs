using System;
using System.Xml;
using System.Management;

namespace TALTEDEX.Interface
{
    /// <summary>
    /// LicenseCode 
    /// </summary>
    public class LicenseCode
    {
        /// <summary>
        /// Type
        /// </summary>
        private string _Type; 
        /// <summary>
        /// Device
        /// </summary>
        private string _Device;
        /// <summary>
        /// Version
        /// </summary>
        private string _Version;
        /// <summary>
        /// AccessLevel
        /// </summary>
        private string _AccessLevel;
        /// <summary>
        /// Code
        /// </summary>
        private int _Code;
        /// <summary>
        /// whether license is valid
        /// </summary>
        private bool _valid;
        /// <summary>
        /// access rights
        /// </summary>
        private ushort _Access;
        /// <summary>
        /// whether license is valid
        /// </summary>
        public bool Valid
        {
            get { return _valid; }
        }
        /// <summary>
        /// type of the license to check
        /// </summary>
        public string Type
        {
            get { return _Type; }
            // Any change to a license field clears Valid, so TestLicense has to run again before
            // access checks succeed.
            set { _Type = value; _valid = false; }
        }
        /// <summary>
        /// device type to which the license applies
        /// </summary>
        public string Device
        {
            get { return _Device; }
            set { _Device = value; _valid = false; }
        }
        /// <summary>
        /// version to which the license applies
        /// </summary>
        public string Version
        {
            get { return _Version; }
            set { _Version = value; _valid = false; }
        }
        /// <summary>
        /// level of parameter access the license provides
        /// </summary>
        public string AccessLevel
        {
            get { return _AccessLevel; }
            set { _AccessLevel = value; _valid = false; }
        }
        /// <summary>
        /// code to unlock the license
        /// </summary>
        public int Code
        {
            get { return _Code; }
            set { _Code = value; _valid = false; }
        }
        /// <summary>
        /// constructor
        /// </summary>
        public LicenseCode()
        {
            _valid = false;
        }
        /// <summary>
        /// loads info for license code from license file
        /// </summary>
        /// <param name="path">full path to the license file</param>
        public void ReadLicenseFile(string path)
        {
            // The elements must appear in exactly this order (Type, Device, Version, AccessLevel,
            // LicenseCode inside LicenseFile), or the reader throws. WriteLicenseFile produces the
            // same order, so the two must change together.
            XmlReader reader = XmlReader.Create(path);
            reader.ReadStartElement("LicenseFile");
            reader.ReadStartElement("Type");
            _Type = reader.ReadString();
            reader.ReadEndElement();
            reader.ReadStartElement("Device");
            _Device = reader.ReadString();
            reader.ReadEndElement();
            reader.ReadStartElement("Version");
            _Version = reader.ReadString();
            reader.ReadEndElement();
            reader.ReadStartElement("AccessLevel");
            _AccessLevel = reader.ReadString();
            reader.ReadEndElement();
            reader.ReadStartElement("LicenseCode");
            // The code must parse as an int, or this throws.
            _Code = reader.ReadContentAsInt();
            reader.ReadEndElement();
            reader.ReadEndElement();
            reader.Close();
            // Access bits are derived only here. Setting AccessLevel through the property does not
            // recompute them. Reading does not set Valid, so TestLicense must still be called.
            _Access = GetAccess();
        }
        /// <summary>
        /// writes info of license code to file
        /// </summary>
        /// <param name="path">full path to the license file</param>
        public void WriteLicenseFile(string path)
        {
            XmlWriter File = XmlWriter.Create(path);
            // The element order must stay in step with ReadLicenseFile.
            File.WriteStartDocument();
            File.WriteStartElement("LicenseFile");
            File.WriteStartElement("Type");
            File.WriteString(_Type);
            File.WriteEndElement();
            File.WriteStartElement("Device");
            File.WriteString(_Device);
            File.WriteEndElement();
            File.WriteStartElement("Version");
            File.WriteString(_Version);
            File.WriteEndElement();
            File.WriteStartElement("AccessLevel");
            File.WriteString(_AccessLevel);
            File.WriteEndElement();
            File.WriteStartElement("LicenseCode");
            File.WriteValue(_Code);
            File.WriteEndElement();
            File.WriteEndElement();
            File.WriteEndDocument();
            File.Close();
        }
        /// <summary>
        /// tests a license
        /// </summary>
        /// <returns>result is valid</returns>
        public bool TestLicense()
        {
            int test = 0;
            // This mix must stay identical to the one in GenerateLicense, or generated codes never
            // test valid. XOR is order-independent, but each suffix must match.
            test ^= (_Type + "*#=").GetHashCode();
            test ^= (_Device + "(?)").GetHashCode();
            test ^= (_Version + "\\%$").GetHashCode();
            test ^= (_AccessLevel + "KGA").GetHashCode();
            test ^= ("*+*??µ").GetHashCode();
            // Only "General" licenses are bound to this machine. Other types are bound to device
            // name and version in the access checks instead.
            if (_Type == "General") test ^= GetSystemCode();    //the base for hw security
            if (_Code == test) _valid = true;
            else _valid = false;
            return _valid;
        }
        /// <summary>
        /// generates license code from given info
        /// </summary>
        public void GenerateLicense()
        {
            int test = 0;
            test ^= (_Type + "*#=").GetHashCode();
            test ^= (_Device + "(?)").GetHashCode();
            test ^= (_Version + "\\%$").GetHashCode();
            test ^= (_AccessLevel + "KGA").GetHashCode();
            test ^= ("*+*??µ").GetHashCode();
            // Must match the machine term in TestLicense, so a "General" code generated here only
            // tests valid on a machine with the same system code.
            if (_Type == "General") test ^= GetSystemCode();
            _Code = test;
        }
        /// <summary>
        /// gets the code (derived from CPU & BIOS) to tie the license to
        /// </summary>
        private int GetSystemCode()
        {
            int code = 0;
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * From Win32_Processor");
            ManagementObjectCollection queryCollection = searcher.Get();
            // Every returned instance is XORed in, so the result depends on all processors and
            // BIOS entries. With no instances the term stays 0.
            foreach (ManagementObject m in queryCollection)
            {
                string ss = m.GetPropertyValue("ProcessorID").ToString() + ((char)0xA7) + "'~";
                code ^= ss.GetHashCode();
            }
            searcher = new ManagementObjectSearcher("Select * From Win32_Bios");
            queryCollection = searcher.Get();
            foreach (ManagementObject m in queryCollection)
            {
                string ss = m.GetPropertyValue("SerialNumber").ToString() + "T'²";
                code ^= ss.GetHashCode();
            }
            return code;
        }
        /// <summary>
        /// sets the access bits
        /// </summary>
        /// <returns>access rights</returns>
        private ushort GetAccess()
        {
            ushort acc = 0;
            // Contains is a substring match, so one AccessLevel string such as "VIEWER_READ
            // USER_WRITE" can grant several bits. A null AccessLevel throws here.
            if (_AccessLevel.Contains("VIEWER_READ")) acc |= (ushort)AccessFlags.viewerRead;
            if (_AccessLevel.Contains("VIEWER_WRITE")) acc |= (ushort)AccessFlags.viewerWrite;
            if (_AccessLevel.Contains("USER_READ")) acc |= (ushort)AccessFlags.userRead;
            if (_AccessLevel.Contains("USER_WRITE")) acc |= (ushort)AccessFlags.userWrite;
            if (_AccessLevel.Contains("PROFESSIONAL_READ")) acc |= (ushort)AccessFlags.proRead;
            if (_AccessLevel.Contains("PROFESSIONAL_WRITE")) acc |= (ushort)AccessFlags.proWrite;
            if (_AccessLevel.Contains("DEVELOPER_READ")) acc |= (ushort)AccessFlags.devRead;
            if (_AccessLevel.Contains("DEVELOPER_WRITE")) acc |= (ushort)AccessFlags.devWrite;
            return acc;
        }
        /// <summary>
        /// gives the license info as string
        /// </summary>
        /// <returns>license info as string</returns>
        public override string ToString()
        {
            // A "General" license is shown by its type, any other by its device.
            if (_Type == "General") return _Type;
            else return _Device;
        }
        /// <summary>
        /// checks if user has granted access right to read the parameter
        /// </summary>
        /// <param name="p">parameter to test</param>
        public bool ReadAccessAllowed(Parameter p)
        {
            if (_valid)
            {
                bool retVal = false;
                // Read is granted if the parameter and the license share at least one read bit.
                if ((p.AccessModes & _Access & (ushort)AccessFlags.allRead) != 0) retVal = true;
                // A "General" license skips the device and version match.
                if (_Type == "General") {
                    return retVal;
                }
                // For other types, both device name and version must match exactly. Otherwise the
                // result is false even if the bits match.
                if (_Device == p.Device.Name) {
                    if (_Version == p.Device.Version) {
                        return retVal;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// checks if user has granted access right to write the parameter
        /// </summary>
        /// <param name="p">parameter to test</param>
        public bool WriteAccessAllowed(Parameter p)
        {
            if (_valid)
            {
                bool retVal = false;
                // Write is granted if the parameter and the license share at least one write bit.
                if ((p.AccessModes & _Access & (ushort)AccessFlags.allWrite) != 0) retVal = true;
                if (_Type == "General")
                {
                    return retVal;
                }
                if (_Device == p.Device.Name)
                {
                    if (_Version == p.Device.Version)
                    {
                        return retVal;
                    }
                }
            }
            return false;
        }
    }
}
