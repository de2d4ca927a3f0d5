/*
 * Keeps one registry of devices and finds them over several transports: USB, Ethernet, a polled
 * serial bus, two HESP serial variants, CAN adapters, a CAN tunnel over IP, a tunnel through an
 * existing device, and an Entangled connection by GUID. Each discovery path builds a
 * transport-specific parameter interface, hooks its read, written and removed events to private
 * relays, adds a Device to _Devices and raises DeviceFound. The CAN, HESP and CAN-tunnel searches
 * run their probe loop on a BackgroundWorker while the caller may show a modal progress InfoBox,
 * then block on an AutoResetEvent and return the count the worker left in a shared field. Ports
 * opened by searches are cached per transport so later searches reuse them, and ShutDown closes
 * and clears those caches. A device whose interface reports removal is switched to an offline
 * interface and dropped from the registry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using TALTEDEX.Interface.Forms;
using System.Net;
using System.IO.Ports;
using System.ComponentModel;
using Entangled;

namespace TALTEDEX.Interface
{
    /// <summary>
    /// The search methods of one transport share single fields for their worker, dialog, wait event
    /// and result count, and each search replaces all of them, so two overlapping searches of the
    /// same kind on one instance would overwrite each other's state.
    /// </summary>
    public class TALTEDEXParaInterface
    {
        #region members
        /// <summary>
        /// Filled by ReadLicenseFiles with only licenses that passed TestLicense; the constructor
        /// replaces this initial list with another empty one.
        /// </summary>
        public List<LicenseCode> Licenses = new List<LicenseCode>();
        /// <summary>
        /// Static, so it is shared by every instance; within this class it is only ever set, to 0,
        /// by the constructor.
        /// </summary>
        public static int SerialRetryCount = 0;
        /// <summary>
        /// The position of a device in this list is the DeviceIndex taken by DeviceInitialize and
        /// DropDevice(int), so dropping a device shifts every later index down by one.
        /// </summary>
        internal List<Device> _Devices;          //list of all devices, that have previously been detected with 'LookFordevices'
        /// <summary>
        /// A port is added only after a device has answered on it; Serial_LookForDevices closes any
        /// port that did not make it into this list.
        /// </summary>
        private List<SerialPort> SerialPorts;    //list of all serial ports, that have previously been detected with 'LookFordevices'
        /// <summary>
        /// Only new ports on which a search found at least one device are added; HespTimeout and
        /// ShutDown act on exactly the ports held here.
        /// </summary>
        private List<HespInterface.HespSerialPort> HespSerialPorts;    //list of all serial ports, that have previously been detected with 'LookFordevices'
        /// <summary>
        /// Same rule as the HESP cache: a newly created port is kept only if the search on it found
        /// a device.
        /// </summary>
        private List<HespV2Interface.HespSerialPort> HeSpV2SerialPorts;    //list of all serial ports, that have previously been detected with 'LookFordevices'
        /// <summary>
        /// Looked up by AdapterIndex 0 to 7 so a later search reuses an already opened adapter
        /// channel instead of opening it a second time.
        /// </summary>
        private List<CanNetworkPort> CanPorts;    //list of all peak adapters, that have previously been detected
        /// <summary>
        /// Looked up by the tunnel's IP address; a port is added as soon as it is created, before
        /// Open is attempted.
        /// </summary>
        private List<CanTunnelPort> CanTunnelPorts;    //list of all CAN tunnel ports, that have previously been detected
        private USB_hid Usb;
        private string DialogTitle;
        private string DialogText;
        #endregion

        /// <summary>
        /// Returns the live list, not a copy, so callers see devices added by background searches
        /// and removed by DropDevice.
        /// </summary>
        public List<Device> Devices
        {
            get
            {
                return _Devices;
            }
        }

        /// <summary>
        /// Every cache starts empty, so the first search on each transport creates its own port.
        /// </summary>
        public TALTEDEXParaInterface()
        {
            _Devices = new List<Device>();
            SerialPorts = new List<SerialPort>();
            DialogTitle = "TALTEDEX electronic GmbH";
            DialogText = "TALTEDEX parameter interface";
            HespSerialPorts = new List<HespInterface.HespSerialPort>();
            HeSpV2SerialPorts = new List<HespV2Interface.HespSerialPort>();
            CanPorts = new List<CanNetworkPort>();
            CanTunnelPorts = new List<CanTunnelPort>();
            Usb = new USB_hid();
            // Resetting the static counter here affects all existing instances as well.
            SerialRetryCount = 0;
            Licenses = new List<LicenseCode>();
        }

        /// <summary>
        /// Returns 1 when Connect to the given IP succeeded and a device was registered, otherwise
        /// 0; no check is made for a device already registered at that address.
        /// </summary>
        public int EthernetLookForDevices(IPAddress DeviceIP)
        {
            return ETH_LookForDevices(DeviceIP);
        }

        /// <summary>
        /// Adds one Device per matching HID path that no USB device already holds, so repeated
        /// calls report only newly attached devices; for example three matching paths with one
        /// already registered add two devices and return 2.
        /// </summary>
        public int UsbLookForDevices(Int16 VendorID, Int16 ProductID)
        {
            int NumberOfFoundDevices = 0;

            List<string> NewPath = UsbParaInterface.LookForDevices(VendorID, ProductID);
            foreach(string path in NewPath)
            {
                bool found = false;
                foreach(Device item in _Devices)
                {
                    // The cast below relies on every device of connection type USB carrying a
                    // UsbParaInterface; only the Path string is compared.
                    if (item.ConnectionType == Device.CommInterfaceType.USB)
                    {
                        string olddPath = ((UsbParaInterface)item.PInterface).Path;
                        if (path == olddPath)
                        {
                            found = true;
                            break;
                        }
                    }
                }

                if (!found)
                {
                    Device dev = new Device();
                    UsbParaInterface pi = new UsbParaInterface();
                    pi.Path = path;

                    // Device and interface are linked in both directions before the event handlers
                    // are attached.
                    dev.PInterface = pi;
                    pi.Device = dev;

                    // These handlers forward the interface's events to this class's public events;
                    // the removed handler also takes the device out of _Devices.
                    dev.PInterface.ParameterRead += new EventHandler(ParaInterface_ParameterRead);
                    dev.PInterface.ParameterWritten += new EventHandler(ParaInterface_ParameterWritten);
                    dev.PInterface.DeviceRemoved += new EventHandler(ParaInterface_DeviceRemoved);

                    _Devices.Add(dev);
                    NumberOfFoundDevices++;

                    // Raised on the calling thread once per new device, after it is already in
                    // _Devices.
                    if (DeviceFound != null)
                        DeviceFound(this, new DeviceEventArg(dev, DeviceEventArg.DeviceChange.Found));
                }
            }

            return NumberOfFoundDevices;
        }

        /// <summary>
        /// Probes every address from minAdr to maxAdr inclusive on the named port; the serial
        /// search runs on the calling thread whatever UseThread says.
        /// </summary>
        public int SerialLookForDevices(string PortName, byte minAdr, byte maxAdr, bool show, bool UseThread)
        {
            return Serial_LookForDevices(PortName, minAdr, maxAdr, show, UseThread);
        }

        /// <summary>
        /// The scan itself runs on a background worker, but this call returns only after it has
        /// finished, whether or not the progress dialog is shown.
        /// </summary>
        public int HespLookForDevices(string PortName, byte minAdr, byte maxAdr, bool show, bool UseThread)
        {
            return Hesp_LookForDevices(PortName, minAdr, maxAdr, show, UseThread);
        }

        /// <summary>
        /// Scans CAN adapter indices 0 to 7 and returns the number of devices newly registered by
        /// this call.
        /// </summary>
        public int CanLookForDevices(bool show, bool UseThread)
        {
            return CAN_LookForDevices(show, UseThread);
        }

        /// <summary>
        /// Same scan as CanLookForDevices, but the given AdapterId is handed to each port's Open
        /// instead of 0xFFFFFFFF.
        /// </summary>
        public int CanLookForDevicesOnAdapter(bool show, bool UseThread, uint AdapterId)
        {
            return CAN_LookForDevicesOnAdapter(show, UseThread, AdapterId);
        }

        /// <summary>
        /// Same contract as HespLookForDevices, using the version-2 HESP interface and its own port
        /// cache.
        /// </summary>
        public int HeSpV2LookForDevices(string PortName, byte minAdr, byte maxAdr, bool show, bool UseThread)
        {
            return HeSpV2_LookForDevices(PortName, minAdr, maxAdr, show, UseThread);
        }

        /// <summary>
        /// Registers one device reached through the tunnel parameters of dev; returns 1 if dev has
        /// both tunnel parameters, otherwise 0.
        /// </summary>
        public int TunnelToHesp_LookForDevices(Device dev)
        {
            return intern_TunnelToHesp_LookForDevices(dev);
        }

        /// <summary>
        /// Returns the number of CAN devices newly found behind the tunnel at DeviceIP.
        /// </summary>
        public int TunnelToCan_LookForDevices(IPAddress DeviceIP, bool show, bool UseThread)
        {
            return CANTunnel_LookForDevices(DeviceIP, show, UseThread);
        }

        /// <summary>
        /// Returns 1 after a new connection and 0 when the GUID is already connected or connecting
        /// fails; each 0 case first shows a message box.
        /// </summary>
        public int Entangled_ConnectToDevice(UInt64 Guid)
        {
            return _Entangled_ConnectToDevice(Guid);
        }

        /// <summary>
        /// Only the upper bound is checked here; a negative index reaches the list indexer, which
        /// throws its own ArgumentOutOfRangeException instead of DeviceNotExistException.
        /// </summary>
        public bool DeviceInitialize(int DeviceIndex, bool show, bool ForceParameterUpdate)
        {
            if (DeviceIndex < _Devices.Count)
            {
                Device dev = _Devices[DeviceIndex];

                return dev.DeviceInitialize(show, ForceParameterUpdate);
            }
            else
                throw new DeviceNotExistException(DeviceIndex);
        }

        /// <summary>
        /// Any exception, such as a missing directory or an unreadable file, ends the scan silently
        /// and keeps the licenses already added.
        /// </summary>
        public void ReadLicenseFiles(string path)
        {
            try
            {
                string[] fileliste = Directory.GetFiles(path);
                foreach (var item in fileliste)
                {
                    FileInfo fileinfo = new FileInfo(item);
                    // string.Equals is ordinal and case-sensitive, so a file ending in ".LIC" is
                    // skipped.
                    if (fileinfo.Extension.Equals(".lic"))
                    {
                        LicenseCode license = new LicenseCode();
                        license.ReadLicenseFile(fileinfo.FullName);
                        license.TestLicense();
                        // Invalid licenses are dropped; duplicates are not filtered, so reading
                        // the same folder twice adds each valid license again.
                        if (license.Valid)
                            Licenses.Add(license);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// An empty string for a criterion means match anything, and all given criteria must hold;
        /// for example GetDevices("", "2", "") returns every device whose Version is "2". A null
        /// criterion is not a wildcard: null differs from String.Empty, so it matches only devices
        /// whose property is null.
        /// </summary>
        public Device[] GetDevices(string Name, string Version, string SerialNumber)
        {
            List<Device> ret = new List<Device>();
            foreach (var item in Devices)
            {
                if (Name != String.Empty)
                    if (item.Name != Name)
                        continue;
                if (Version != String.Empty)
                    if (item.Version != Version)
                        continue;
                if (SerialNumber != String.Empty)
                    if (item.SerialNumber != SerialNumber)
                        continue;
                ret.Add(item);
            }
            // The array is a snapshot; later changes to the registry do not affect it.
            return ret.ToArray();            
        }

        /// <summary>
        /// Indices are positions in Devices at the moment of the call; only the upper bound is
        /// checked.
        /// </summary>
        public bool DropDevice(int DeviceIndex)
        {
            if (DeviceIndex >= Devices.Count)
                throw new DeviceNotExistException(DeviceIndex);

            Device dev = Devices[DeviceIndex];
            return DropDevice(dev);
        }

        /// <summary>
        /// Disconnects first, then removes; DeviceLost is raised even when dev was not in the list,
        /// and the return value is that of List.Remove, true only when dev was present.
        /// </summary>
        public bool DropDevice(Device dev)
        {
            dev.Disconnect();
            bool ret = Devices.Remove(dev);
            if (DeviceLost != null)
                DeviceLost(this, new DeviceEventArg(dev, DeviceEventArg.DeviceChange.Found));
            return ret;
        }

        /// <summary>
        /// Bundles the two inputs of ReadParameterList into the single object a thread-pool
        /// WaitCallback receives.
        /// </summary>
        internal class ThreadStartArg
        {
            public bool show;
            public Parameter[] list;
            public ThreadStartArg(bool show, Parameter[] list)
            {
                this.show = show;
                this.list = list;
            }
        }
        //*************************************************************
        //read a list of parameters, may is done with a thread
        //Event ReadParameterListDone is fired if read is done
        //*************************************************************
        public event EventHandler ReadParameterListDone;
        /// <summary>
        /// With thread set, the job is queued on the thread pool and the call returns at once, so
        /// completion is only signalled by ReadParameterListDone on a pool thread; without it the
        /// job runs inline and the event fires before the call returns.
        /// </summary>
        public void ReadParameterList(Parameter[] list, bool show, bool thread)
        {

            if (thread)
            {
                try
                {
                    // A failure to queue the job is swallowed, and then ReadParameterListDone is
                    // not raised at all.
                    ThreadPool.QueueUserWorkItem(new WaitCallback(_ReadParameterListJob), new ThreadStartArg(show, list));
                }
                catch { }
            }
            else
            {
                this._ReadParameterListJob(new ThreadStartArg(show, list));
            }
        }

        /// <summary>
        /// Reads the parameters in list order and stops at the first ReadFromDevice that returns
        /// false; the done event still fires after such an early stop, so it does not mean every
        /// value was read. Any exception skips the done event because the catch is empty.
        /// </summary>
        private void _ReadParameterListJob(object parameter)
        {
            bool show;
            InfoBox info;
            try
            {
                ThreadStartArg arg = (ThreadStartArg)parameter;
                show = arg.show;
                Parameter[] list = arg.list;

                string progresstext = "total of " + arg.list.Length.ToString() + " Parameters";
                info = new InfoBox("Reading parameter values", progresstext, "", "", InfoBox.InfoBoxButtons.NONE, InfoBox.InfoBoxIcons.NORMAL_PROGRESS);
                info.ProgressMinValue = 0;
                // With an empty list the loop does not run and the done event fires right after
                // the dialog is created and disposed.
                info.ProgressMaxValue = list.Length;
                if (show)
                    info.Show();

                int count = 0;

                ParameterInfoLesenProgressEventArg e = new ParameterInfoLesenProgressEventArg();
                e.Maximum = list.Length;

                foreach (Parameter item in list)
                {
                    bool ret = item.ReadFromDevice();

                    if (ret == false)
                    {
                        break;
                    }

                    // count is advanced only when a dialog is shown; because of the
                    // post-increment, after k successful reads the bar shows k, for example 3 of
                    // 10 after the third read.
                    if (show)
                    {
                        e.Value = count++;
                        if (show)
                        {
                            info.ProgressValue = count;
                            info.Update();
                        }
                    }
                    // Sleep(0) gives up the rest of the time slice so other ready threads can run
                    // between device reads.
                    Thread.Sleep(0);
                }

                if (show)
                {
                    info.Hide();
                }
                // The dialog is created even when show is false, so it is disposed in every path
                // that gets this far.
                info.Dispose();
                if (ReadParameterListDone != null)
                    ReadParameterListDone(this, new System.EventArgs());
            }
            catch { }            
            finally
            {                
            }
        }

        //look for devices on the serial bus
        private int Serial_LookForDevices(string SerialPortName, byte MinAdr, byte MaxAdr, bool show, bool thread)
        {

            // This new port is used only when no cached port has the requested name; otherwise it
            // is replaced by the cached instance.
            SerialPort port = new SerialPort();
            bool found = false;
           
            //port was previously found, no need to create a new one
            foreach (SerialPort item in SerialPorts)
            {
                // Exact, case-sensitive comparison of the port name.
                if (item.PortName == SerialPortName)
                {
                    port = item;
                    found = true;
                    break;
                }
            }

            //create a new port
            if (!found)
            {
                try
                {
                    // A new port runs at 9600 baud, 7 data bits, even parity and one stop bit; the
                    // 25 ms read timeout bounds how long each read waits for an answer.
                    port.PortName = SerialPortName;
                    port.BaudRate = 9600;
                    port.DataBits = 7;
                    port.Parity = Parity.Even;
                    port.StopBits = StopBits.One;
                    port.ReadTimeout = 25;
                    // An exception from Open is ignored and the scan continues; only an exception
                    // while setting the properties, for example an empty port name, makes the
                    // search return 0.
                    try
                    {
                        port.Open();
                    }
                    catch { }
                }
                catch
                {
                    return 0;
                }
            }

            int NumberOfFoundDevices = 0;

            //prepare a information progress dialog
            InfoBox info = new InfoBox("Look for devices", "Looking for devices on ", port.PortName, "Address range : " + MinAdr.ToString() + " to " + MaxAdr.ToString(),
                                           InfoBox.InfoBoxButtons.NONE,
                                           InfoBox.InfoBoxIcons.NORMAL_PROGRESS);
            // Maximum is MaxAdr - MinAdr and each step shows adr - MinAdr, so the last address
            // fills the bar; for the range 1 to 31 the maximum is 30 and address 31 shows 30.
            if (show)
            {
                info.Show();
                info.Update();
                info.ProgressMinValue = 0;
                info.ProgressMaxValue = MaxAdr - MinAdr;
            }

            // The counter is an int so the loop ends when MaxAdr is 255; a byte counter would wrap
            // from 255 to 0 and loop forever.
            for (int i = MinAdr; i <= MaxAdr; i++)
            {
                byte adr = (byte)i;
                // A new interface is built for every probed address, whether or not a device
                // answers there.
                SerialParaInterface pinterface = new SerialParaInterface();
                pinterface.ParameterRead += new EventHandler(ParaInterface_ParameterRead);
                pinterface.ParameterWritten += new EventHandler(ParaInterface_ParameterWritten);
                pinterface.DeviceRemoved += new EventHandler(ParaInterface_DeviceRemoved);
                pinterface.SPort = port;
                pinterface.SerialAddress = adr;
                string serialNumber = string.Empty;

                // An address counts as a device only if the "II" read succeeds and both the "V0"
                // and "V1" reads succeed; the three values together form the config file name.
                if (pinterface.WertLesen("II", ref serialNumber))
                {
                    string versionMajor = string.Empty;
                    string VersionMinor = string.Empty;
                    bool versionRead = true;
                    versionRead &= pinterface.WertLesen("V0", ref versionMajor);
                    versionRead &= pinterface.WertLesen("V1", ref VersionMinor);
                    // Version text containing "???" is shortened to "??" before it goes into the
                    // file name.
                    if (versionMajor.Contains("???"))
                        versionMajor = "??";
                    if (VersionMinor.Contains("???"))
                        VersionMinor = "??";
                    if (versionRead)
                    {
                        // The first answering device puts the port into the cache, which also
                        // keeps it open after the scan.
                        if (!SerialPorts.Contains(port))
                        {
                            SerialPorts.Add(port);
                        }

                        bool known = false;
                        //loop to check if this device has not previously found
                        foreach (Device item in Devices)
                        {
                            // GetType() == typeof(...) matches only that exact class; a known
                            // device means the same SerialPort instance and the same address,
                            // which works because cached ports are reused by name.
                            if (item.PInterface.GetType() == typeof(SerialParaInterface))
                            {
                                SerialParaInterface serialInterface = (SerialParaInterface)item.PInterface;
                                if (serialInterface.SPort == port)
                                {
                                    if (serialInterface.SerialAddress == pinterface.SerialAddress)
                                    {
                                        known = true;
                                        break;
                                    }
                                }
                            }
                        }

                        //create new device ant try to read configuration file
                        if (!known)
                        {
                            // When a config file exists this Device is replaced by the one loaded
                            // from the file, so this instance is then discarded.
                            Device dev = new Device();
                            //get configfile-name
                            string filename = serialNumber + "_V" + versionMajor.ToString() + "_" + VersionMinor.ToString() + ".xml";
                            // Config files are looked up in a DeviceData folder below a fixed
                            // subfolder of the user's roaming application-data directory.
                            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvvaRa");
                            path = Path.Combine(path, "DeviceData");
                            filename = Path.Combine(path, filename);

                            //if config-file exist, use it
                            if (File.Exists(filename))
                            {                                
                                // The loaded description gets the live serial interface attached
                                // after loading; ReadFromFile is not wrapped in a try, so its
                                // exceptions leave this method.
                                dev = Device.ReadFromFile(filename);
                                dev.PInterface = pinterface;
                                _Devices.Add(dev);
                                NumberOfFoundDevices++;
                                if (this.DeviceFound != null)
                                    DeviceFound(this, new DeviceEventArg(dev, DeviceEventArg.DeviceChange.Found));
                            }
                            else
                            {
                                //if not, create new
                                dev.PInterface = pinterface;
                                _Devices.Add(dev);
                                NumberOfFoundDevices++;
                                if (this.DeviceFound != null)
                                    DeviceFound(this, new DeviceEventArg(dev, DeviceEventArg.DeviceChange.Found));
                            }
                        }
                    }
                }
                // Raised once per probed address on the calling thread, whether or not a device
                // answered there.
                if (DeviceSearchProgress != null)
                {
                    DeviceSearchProgress arg = new TALTEDEX.Interface.DeviceSearchProgress();
                    arg.Maximum = MaxAdr - MinAdr;
                    arg.Value = adr - MinAdr;
                    arg.DeviceAdr = adr;
                    arg.DeviceIdentifikation = "string";
                    DeviceSearchProgress(this, arg);
                }

                if (show)
                {
                    info.ProgressValue = adr - MinAdr;
                    info.Update();
                }
            }

            if (show)
                info.Hide();
            info.Dispose();

            // A port on which no device answered is closed and disposed, so a search that finds
            // nothing leaves no open port; cached ports stay open for the devices that use them.
            if (!SerialPorts.Contains(port))
            {
                port.Close();
                port.Dispose();
            }
            return NumberOfFoundDevices;
        }

        //look for devices on the ETH
        private int ETH_LookForDevices(IPAddress DeviceIP)
        {
            // Event handlers are attached only after Connect succeeds, and any exception from
            // Connect becomes a return of 0.
            EthernetParaInterface pinterface = new EthernetParaInterface();
            pinterface.DevIP = DeviceIP;
            try
            {
            if (pinterface.Connect())
            {
                Device dev = new Device();
                pinterface.ParameterRead += new EventHandler(ParaInterface_ParameterRead);
                pinterface.ParameterWritten += new EventHandler(ParaInterface_ParameterWritten);
                pinterface.DeviceRemoved += new EventHandler(ParaInterface_DeviceRemoved);
                pinterface.Device = dev;
                dev.PInterface = pinterface;
                _Devices.Add(dev);

                if (this.DeviceFound != null)
                    DeviceFound(this, new DeviceEventArg(dev, DeviceEventArg.DeviceChange.Found));
                return 1;
            }
            else
            {
                return 0;
            }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// AdapterId is passed to Open for each adapter index; the plain CAN search passes
        /// 0xFFFFFFFF.
        /// </summary>
        private class CAN_LookForDevices_Job_arg
        {
            public bool show { get; set; }
            public uint AdapterId { get; set; }
        }
        /// <summary>
        /// Runs on the BackgroundWorker thread. For each adapter index 0 to 7 it reuses or opens a
        /// port, asks the managed bus for device addresses, falls back to the unmanaged bus and
        /// starts a heartbeat there if devices answer, then registers the addresses not yet known.
        /// The finally block sends Quit to the dialog so the caller's modal ShowDialog returns.
        /// </summary>
        private void CAN_LookForDevices_Job(CAN_LookForDevices_Job_arg arg)
        {

            try
            {
                List<UInt32> founds = new List<uint>();

                int NumberOfFoundDevices = 0;

                // An index whose port cannot be opened is skipped and not cached, so the next
                // search tries it again.
                for (uint i = 0; i < 8; i++)
                {
                    CanNetworkPort port = null;
                    //it is not allowed to open an individual port in concerning connection
                    foreach (CanNetworkPort item in CanPorts)
                    {
                        if (item.AdapterIndex == i)
                            port = item;
                    }
                    if (port == null)
                    {
                        // New ports run at 125 kbit/s; only a port that opens is added to the
                        // cache.
                        port = new CanNetworkPort(i, Peak.Can.Basic.TPCANBaudrate.PCAN_BAUD_125K);
                        if (port.Open(arg.AdapterId))
                        {
                            CanPorts.Add(port);
                        }
                        else
                            continue;
                    }

                    founds = port.CheckDevicesOnManagedBus();

                    // The dialog gets a fixed 50 of 100 after each managed-bus query; the update
                    // goes through Invoke because the InfoBox window belongs to the thread that
                    // called ShowDialog.
                    if (arg.show)
                    {
                        ParameterInfoLesenProgressEventArg e = new ParameterInfoLesenProgressEventArg();
                        e.Maximum = 100;
                        e.Value = 50;
                        Can_LookForDevices_Delegate method = Can_LookForDevices_InfoProgress.MoveProgress;
                        if (Can_LookForDevices_InfoProgress != null)
                            Can_LookForDevices_InfoProgress.Invoke(method, new object[] { this, e });
                    }
                    
                    // The unmanaged bus is asked only when the managed query found nothing on this
                    // adapter.
                    if (founds.Count == 0)
                    {
                        founds = port.CheckDevicesOnUnmanagedBus();
                        //found a device with unmanaged connection, activate heartbeat
                        //to inform device of a valid managing device
                        if (founds.Count != 0)
                        {
                            port.StartHeartbeat();
                        }
                    }

                    //no device found, try next adapter
                    if (founds.Count == 0)
                    {
                        continue;
                    }

                    // A device is identified by bus address together with adapter index, so the
                    // same address on two adapters gives two devices.
                    foreach (uint item in founds)
                    {
                        //check if new device
                        bool found = false;
                        foreach (Device dev in Devices)
                        {
                            if (dev.PInterface.GetType() == typeof(CANParaInterface))
                            {
                                CANParaInterface pinterface = (CANParaInterface)dev.PInterface;
                                if (pinterface.DeviceAddress == item && pinterface.CanAdapterIndex == i)
                                {
                                    found = true;
                                }
                            }
                        }

                        if (!found)
                        {
                            Device dev = new Device();
                            CANParaInterface pinterface = new CANParaInterface(port, item);
                            pinterface.ParameterRead += new EventHandler(ParaInterface_ParameterRead);
                            pinterface.ParameterWritten += new EventHandler(ParaInterface_ParameterWritten);
                            pinterface.DeviceRemoved += new EventHandler(ParaInterface_DeviceRemoved);
                            pinterface.Device = dev;
                            dev.PInterface = pinterface;
                            _Devices.Add(dev);

                            if (this.DeviceFound != null)
                                DeviceFound(this, new DeviceEventArg(dev, DeviceEventArg.DeviceChange.Found));

                            NumberOfFoundDevices++;
                        }
                    }
                }
                // Assigned only after all eight adapters are done; an exception skips it, so the
                // caller returns the 0 it set before starting the worker.
                Can_LookForDevices_NumberOfFoundDevices = NumberOfFoundDevices;
            }
            finally
            {
                if (arg.show)
                {
                    ParameterInfoLesenProgressEventArg e = new ParameterInfoLesenProgressEventArg();
                    e.Quit = true;
                    Can_LookForDevices_Delegate method = Can_LookForDevices_InfoProgress.MoveProgress;
                    if (Can_LookForDevices_InfoProgress != null)
                        Can_LookForDevices_InfoProgress.Invoke(method, new object[] { this, e });
                }
                
            }
        }

        /// <summary>
        /// Matches the signature of the InfoBox's MoveProgress so that method can be passed to
        /// Invoke with the sender and progress argument.
        /// </summary>
        private delegate void Can_LookForDevices_Delegate(object sender, ParameterInfoLesenProgressEventArg arg);

        /// <summary>
        /// If the dialog's window does not exist yet, waits 250 ms once so the first Invoke is more
        /// likely to find a window handle; with show false the box is never displayed, so this
        /// pause happens on every such search.
        /// </summary>
        private void CAN_LookForDevices_Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            CAN_LookForDevices_Job_arg job = (CAN_LookForDevices_Job_arg)e.Argument;
            
            if (!Can_LookForDevices_InfoProgress.Created)
                Thread.Sleep(250);
            
            try
            {
                CAN_LookForDevices_Job(job);
            }
            finally
            {
                // Set in finally so the caller waiting on the event wakes even when the job
                // throws.
                Can_LookForDevices_Event.Set(); // Signal the worker that we are done
            }
        }

        /// <summary>
        /// Worker, dialog, event and result are shared by both CAN search entry points and the
        /// worker thread; each search creates new instances of all of them.
        /// </summary>
        System.ComponentModel.BackgroundWorker Can_LookForDevices_Worker;
        InfoBox Can_LookForDevices_InfoProgress;
        AutoResetEvent Can_LookForDevices_Event;

        /// <summary>
        /// Written by the worker and read by the caller after WaitOne returns, so the read always
        /// sees the worker's final value.
        /// </summary>
        int Can_LookForDevices_NumberOfFoundDevices;
        /// <summary>
        /// The dialog and event are created before the worker starts because the worker uses both.
        /// With show set, ShowDialog blocks in a modal loop until the job sends Quit; WaitOne then
        /// makes sure the worker has finished even when no dialog was shown.
        /// </summary>
        private int CAN_LookForDevices(bool show, bool UseThread)
        {
            Can_LookForDevices_NumberOfFoundDevices = 0;

            Can_LookForDevices_InfoProgress = new InfoBox("Look for devices", "Looking for devices on ", "CAN-Bus", "125kBit/s",
                    InfoBox.InfoBoxButtons.NONE,
                    InfoBox.InfoBoxIcons.NORMAL_PROGRESS);

            Can_LookForDevices_Event = new AutoResetEvent(false);
            Can_LookForDevices_Worker = new System.ComponentModel.BackgroundWorker();
            Can_LookForDevices_Worker.DoWork += new DoWorkEventHandler(CAN_LookForDevices_Worker_DoWork);
            
            CAN_LookForDevices_Job_arg arg = new CAN_LookForDevices_Job_arg();
            arg.show = show;
            arg.AdapterId = 0xFFFFFFFF;
            Can_LookForDevices_Worker.RunWorkerAsync(arg);

            if (show)
            {
                Can_LookForDevices_InfoProgress.ShowDialog();
            }

            // The dialog is disposed only after the worker has signalled, so no Invoke from the
            // job can reach a disposed window.
            Can_LookForDevices_Event.WaitOne();
            Can_LookForDevices_InfoProgress.Dispose();

            return Can_LookForDevices_NumberOfFoundDevices;
        }

        /// <summary>
        /// Identical to CAN_LookForDevices except that the given AdapterId goes to the job; both
        /// share every CAN search field.
        /// </summary>
        private int CAN_LookForDevicesOnAdapter(bool show, bool UseThread, uint AdapterId)
        {
            Can_LookForDevices_NumberOfFoundDevices = 0;

            Can_LookForDevices_InfoProgress = new InfoBox("Look for devices", "Looking for devices on ", "CAN-Bus", "125kBit/s",
                    InfoBox.InfoBoxButtons.NONE,
                    InfoBox.InfoBoxIcons.NORMAL_PROGRESS);

            Can_LookForDevices_Event = new AutoResetEvent(false);
            Can_LookForDevices_Worker = new System.ComponentModel.BackgroundWorker();
            Can_LookForDevices_Worker.DoWork += new DoWorkEventHandler(CAN_LookForDevices_Worker_DoWork);

            CAN_LookForDevices_Job_arg arg = new CAN_LookForDevices_Job_arg();
            arg.show = show;
            arg.AdapterId = AdapterId;
            Can_LookForDevices_Worker.RunWorkerAsync(arg);

            if (show)
            {
                Can_LookForDevices_InfoProgress.ShowDialog();
            }

            Can_LookForDevices_Event.WaitOne();
            Can_LookForDevices_InfoProgress.Dispose();

            return Can_LookForDevices_NumberOfFoundDevices;
        }

        /// <summary>
        /// The address range is held as int so the job's loop can reach an upper bound of 255
        /// without wrapping.
        /// </summary>
        private class Hesp_LookForDevices_Job_arg
        {
            public bool show;
            public int MinAdr;
            public int MaxAdr;
            public HespInterface.HespSerialPort port;
        }

        private delegate void Hesp_LookForDevices_Delegate(object sender, ParameterInfoLesenProgressEventArg arg);

        /// <summary>
        /// Probes each address by reading a single probe parameter through a new HespInterface; a
        /// non-null answer keeps that temporary Device as the registered one. Addresses already
        /// held by a HESP device on the same port object are skipped without a read. The port's
        /// isSingleMaster flag is forced to true during the scan and restored in finally, and any
        /// exception ends the scan quietly with the devices found so far.
        /// </summary>
        private void Hesp_LookForDevices_Job(Hesp_LookForDevices_Job_arg arg)
        {
            // Saved so the finally block can put the port back into its previous mode whatever
            // happens during the scan.
            bool InitialSingleMaster = arg.port.isSingleMaster;
            try
            {
                Hesp_LookForDevices_NumberOfFoundDevices = 0;
                for (int adr = arg.MinAdr; adr <= arg.MaxAdr; adr++)
                {
                    HespInterface pinterface = new HespInterface(arg.port, (UInt16)adr);
                    
                    // that is required TO find hesp devices on a line with more than one talkers
                    arg.port.isSingleMaster = true;

                    //create a dummy device to know if a valid device he found
                    Device dev = new Device();
                    dev.PInterface = pinterface;
                    // A single string parameter with id 1 is the probe; it is stored in ParaList
                    // under key 1 so the device can look it up by id.
                    Parameter p1 = new Parameter(dev, 0, 1, "Ident", "", "", 1, Parameter.DataTypes.TYPE_string, 0, String.Empty);
                    pinterface.Device = dev;
                    dev.ParaList[1] = p1;

                    //device on this com-port has been detected
                    bool found = false;
                    foreach (var item in Devices)
                    {
                        if (item.ConnectionType == Device.CommInterfaceType.HESP)
                        {
                            // The as-cast relies on every device of connection type HESP carrying
                            // a HespInterface; port identity is compared by reference.
                            HespInterface hespInterface = item.PInterface as HespInterface;
                            if (hespInterface.SerialAddress == adr)
                                if (hespInterface.SerialPort == arg.port)
                                {
                                    found = true;                     
                                    break;
                                }
                        }
                    }
                    // A known address is skipped before progress is reported, so that step is
                    // missing from the dialog and DeviceSearchProgress.
                    if (found)
                        continue;

                    // null means no answer; any other value, even an empty string, counts as a
                    // found device.
                    string serialNumber = pinterface.ReadFromDevice(p1, 0);
                    if (serialNumber != null)
                    {
                        Hesp_LookForDevices_NumberOfFoundDevices++;
                        pinterface.ParameterRead += new EventHandler(ParaInterface_ParameterRead);
                        pinterface.ParameterWritten += new EventHandler(ParaInterface_ParameterWritten);
                        pinterface.DeviceRemoved += new EventHandler(ParaInterface_DeviceRemoved);
                        // The probe Device itself is registered, so its parameter list so far
                        // holds only the probe parameter.
                        _Devices.Add(dev);
                        if (this.DeviceFound != null)
                            DeviceFound(this, new DeviceEventArg(dev, DeviceEventArg.DeviceChange.Found));
                    }

                    // Raised on the worker thread, so subscribers that touch UI must marshal to
                    // their own thread.
                    if (DeviceSearchProgress != null)
                    {
                        DeviceSearchProgress arge = new TALTEDEX.Interface.DeviceSearchProgress();
                        arge.Maximum = arg.MaxAdr - arg.MinAdr;
                        arge.Value = adr - arg.MinAdr;
                        arge.DeviceAdr = (byte)adr;
                        arge.DeviceIdentifikation = "string";
                        DeviceSearchProgress(this, arge);
                    }

                    // For the range 1 to 10 the dialog gets Maximum 9 and values 0 to 9.
                    if (arg.show)
                    {
                        ParameterInfoLesenProgressEventArg e = new ParameterInfoLesenProgressEventArg();
                        e.Maximum = arg.MaxAdr - arg.MinAdr;
                        e.Value = adr - arg.MinAdr;
                        Hesp_LookForDevices_Delegate method = Hesp_LookForDevices_InfoProgress.MoveProgress;
                        if (Hesp_LookForDevices_InfoProgress != null)
                            Hesp_LookForDevices_InfoProgress.Invoke(method, new object[] { this, e });
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (arg.show)
                {
                    ParameterInfoLesenProgressEventArg e = new ParameterInfoLesenProgressEventArg();
                    e.Quit = true;
                    Hesp_LookForDevices_Delegate method = Hesp_LookForDevices_InfoProgress.MoveProgress;
                    if (Hesp_LookForDevices_InfoProgress != null)
                        Hesp_LookForDevices_InfoProgress.Invoke(method, new object[] { this, e });
                }
                // Restored in finally so the port returns to its previous mode even when the scan
                // throws.
                arg.port.isSingleMaster = InitialSingleMaster;
            }
        }

        /// <summary>
        /// The job catches the scan's exceptions itself, so control normally reaches Set; the 250
        /// ms pause gives the dialog's window time to appear before the first Invoke.
        /// </summary>
        private void Hesp_LookForDevices_Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            Hesp_LookForDevices_Job_arg job = (Hesp_LookForDevices_Job_arg)e.Argument;

            if (!Hesp_LookForDevices_InfoProgress.Created)
                Thread.Sleep(250);

            Hesp_LookForDevices_Job(job);
            Hesp_LookForDevices_Event.Set(); // Signal the worker that we are done
        }

        /// <summary>
        /// Shared between Hesp_LookForDevices, its worker and the job; each search creates new
        /// instances of all four.
        /// </summary>
        System.ComponentModel.BackgroundWorker Hesp_LookForDevices_Worker;
        InfoBox Hesp_LookForDevices_InfoProgress;
        AutoResetEvent Hesp_LookForDevices_Event;

        int Hesp_LookForDevices_NumberOfFoundDevices;
        /// <summary>
        /// Reuses the cached port with this name after reopening it, or creates a new one. If
        /// creating a new port throws, port stays null, an error box is shown and 0 is returned; if
        /// reopening a cached port throws, the error box is shown and the scan still runs on that
        /// port. A new port is cached only if the scan found a device, otherwise it is disposed and
        /// closed.
        /// </summary>
        private int Hesp_LookForDevices(string SerialPortName, byte MinAdr, byte MaxAdr, bool show, bool thread)
        {
            bool isFound = false;
            Hesp_LookForDevices_NumberOfFoundDevices = 0;

            HespInterface.HespSerialPort port = null;

            //list of known serial port object, if so, then use this port
            foreach (HespInterface.HespSerialPort item in HespSerialPorts)
            {
                // Exact, case-sensitive match on the port name.
                if (item.PortName == SerialPortName)
                {
                    port = item;
                    isFound = true;
                }
            }
            try
            {
                if (!isFound)
                {
                    port = new HespInterface.HespSerialPort(SerialPortName);
                }
                else
                {
                    port.OpenPort(port.PortName);
                }
            }
            catch
            {
                System.Console.WriteLine("COM Port konnte nicht geöffnet werden");
                // The modal error box is kept in the same field as the progress dialog and is
                // replaced there if the scan goes ahead.
                Hesp_LookForDevices_InfoProgress = new InfoBox("Look for devices", "Serial Port not available ", SerialPortName, String.Empty,
                        InfoBox.InfoBoxButtons.OK,
                        InfoBox.InfoBoxIcons.ERROR);
                Hesp_LookForDevices_InfoProgress.ShowDialog();
            }

            if (port != null)
            {
                Hesp_LookForDevices_InfoProgress = new InfoBox("Look for devices", "Looking for devices on ", port.PortName, "Address range : " + MinAdr.ToString() + " to " + MaxAdr.ToString(),
                      InfoBox.InfoBoxButtons.NONE, InfoBox.InfoBoxIcons.NORMAL_PROGRESS);                

                // Dialog and event must exist before RunWorkerAsync, because the worker reads
                // both.
                Hesp_LookForDevices_Event = new AutoResetEvent(false);
                Hesp_LookForDevices_Worker = new System.ComponentModel.BackgroundWorker();
                Hesp_LookForDevices_Worker.DoWork += new DoWorkEventHandler(Hesp_LookForDevices_Worker_DoWork);               

                Hesp_LookForDevices_Job_arg arg = new Hesp_LookForDevices_Job_arg();
                arg.show = show;
                arg.MinAdr = MinAdr;
                arg.MaxAdr = MaxAdr;
                arg.port = port;
                Hesp_LookForDevices_Worker.RunWorkerAsync(arg);

                if (show)
                {
                    Hesp_LookForDevices_InfoProgress.ShowDialog();
                }

                // Returns only after the worker's Set; with show set, the modal dialog has already
                // closed on the job's Quit message.
                Hesp_LookForDevices_Event.WaitOne();
                Hesp_LookForDevices_InfoProgress.Dispose();
            }
                      
            // Only a port created by this call is disposed or cached here; a reused port stays in
            // the cache whatever the result.
            if (!isFound)
            {
                if (Hesp_LookForDevices_NumberOfFoundDevices == 0)
                {
                    if (port != null)
                    {
                        port.Dispose();
                        port.SerialPort.Close();
                    }
                }
                else
                    HespSerialPorts.Add(port);
            }
            return Hesp_LookForDevices_NumberOfFoundDevices;
        }

        /// <summary>
        /// The address range is held as int for the same reason as in the HESP search: reaching 255
        /// without wrapping.
        /// </summary>
        private class HeSpV2_LookForDevices_Job_arg
        {
            public bool show;
            public int MinAdr;
            public int MaxAdr;
            public HespV2Interface.HespSerialPort port;
        }

        private delegate void HeSpV2_LookForDevices_Delegate(object sender, ParameterInfoLesenProgressEventArg arg);

        /// <summary>
        /// Same probe loop as the HESP search using the version-2 interface and its own device
        /// type, without touching any single-master setting; any exception ends the scan quietly
        /// and the finally block closes the dialog.
        /// </summary>
        private void HeSpV2_LookForDevices_Job(HeSpV2_LookForDevices_Job_arg arg)
        {
            try
            {
                HeSpV2_LookForDevices_NumberOfFoundDevices = 0;
                for (int adr = arg.MinAdr; adr <= arg.MaxAdr; adr++)
                {
                    HespV2Interface pinterface = new HespV2Interface(arg.port, (UInt16)adr);

                    //create a dummy device to know if a valid device he found
                    Device dev = new Device();
                    dev.PInterface = pinterface;
                    Parameter p1 = new Parameter(dev, 0, 1, "Ident", "", "", 1, Parameter.DataTypes.TYPE_string, 0, String.Empty);
                    pinterface.Device = dev;
                    dev.ParaList[1] = p1;

                    //device on this com-port has been detected
                    bool found = false;
                    foreach (var item in Devices)
                    {
                        // The as-cast relies on every device of connection type HESPV2 carrying a
                        // HespV2Interface.
                        if (item.ConnectionType == Device.CommInterfaceType.HESPV2)
                        {
                            HespV2Interface hespInterface = item.PInterface as HespV2Interface;
                            if (hespInterface.SerialAddress == adr)
                                if (hespInterface.SerialPort == arg.port)
                                {
                                    found = true;
                                    break;
                                }
                        }
                    }
                    if (found)
                        continue;

                    // null means no answer at this address; any other value, even an empty string,
                    // registers the probe device.
                    string serialNumber = pinterface.ReadFromDevice(p1, 0);
                    if (serialNumber != null)
                    {
                        HeSpV2_LookForDevices_NumberOfFoundDevices++;
                        pinterface.ParameterRead += new EventHandler(ParaInterface_ParameterRead);
                        pinterface.ParameterWritten += new EventHandler(ParaInterface_ParameterWritten);
                        pinterface.DeviceRemoved += new EventHandler(ParaInterface_DeviceRemoved);
                        _Devices.Add(dev);
                        if (this.DeviceFound != null)
                            DeviceFound(this, new DeviceEventArg(dev, DeviceEventArg.DeviceChange.Found));
                    }

                    if (DeviceSearchProgress != null)
                    {
                        DeviceSearchProgress arge = new TALTEDEX.Interface.DeviceSearchProgress();
                        arge.Maximum = arg.MaxAdr - arg.MinAdr;
                        arge.Value = adr - arg.MinAdr;
                        arge.DeviceAdr = (byte)adr;
                        arge.DeviceIdentifikation = "string";
                        DeviceSearchProgress(this, arge);
                    }

                    if (arg.show)
                    {
                        ParameterInfoLesenProgressEventArg e = new ParameterInfoLesenProgressEventArg();
                        e.Maximum = arg.MaxAdr - arg.MinAdr;
                        // Clamped so a range of one address still gives a usable bar; for MinAdr =
                        // MaxAdr = 5 the maximum becomes 1 and the single step shows 0.
                        if (e.Maximum < 1)
                            e.Maximum = 1;
                        e.Value = adr - arg.MinAdr;
                        HeSpV2_LookForDevices_Delegate method = HeSpV2_LookForDevices_InfoProgress.MoveProgress;
                        if (HeSpV2_LookForDevices_InfoProgress != null)
                            HeSpV2_LookForDevices_InfoProgress.Invoke(method, new object[] { this, e });
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (arg.show)
                {
                    ParameterInfoLesenProgressEventArg e = new ParameterInfoLesenProgressEventArg();
                    e.Quit = true;
                    HeSpV2_LookForDevices_Delegate method = HeSpV2_LookForDevices_InfoProgress.MoveProgress;
                    if (HeSpV2_LookForDevices_InfoProgress != null)
                        HeSpV2_LookForDevices_InfoProgress.Invoke(method, new object[] { this, e });
                }
            }
        }

        /// <summary>
        /// Same worker pattern as the HESP search: a single 250 ms wait for the dialog's window,
        /// then the job, then the signal to the waiting caller.
        /// </summary>
        private void HeSpV2_LookForDevices_Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            HeSpV2_LookForDevices_Job_arg job = (HeSpV2_LookForDevices_Job_arg)e.Argument;

            if (!HeSpV2_LookForDevices_InfoProgress.Created)
                Thread.Sleep(250);

            HeSpV2_LookForDevices_Job(job);
            HeSpV2_LookForDevices_Event.Set(); // Signal the worker that we are done
        }

        System.ComponentModel.BackgroundWorker HeSpV2_LookForDevices_Worker;
        InfoBox HeSpV2_LookForDevices_InfoProgress;
        AutoResetEvent HeSpV2_LookForDevices_Event;

        int HeSpV2_LookForDevices_NumberOfFoundDevices;
        /// <summary>
        /// Works like Hesp_LookForDevices, but waits 500 ms after reopening a cached port before
        /// scanning, and closes a discarded port's SerialPort only if it is still open.
        /// </summary>
        private int HeSpV2_LookForDevices(string SerialPortName, byte MinAdr, byte MaxAdr, bool show, bool thread)
        {
            bool isFound = false;
            HeSpV2_LookForDevices_NumberOfFoundDevices = 0;

            HespV2Interface.HespSerialPort port = null;

            //list of known serial port object, if so, then use this port
            foreach (HespV2Interface.HespSerialPort item in HeSpV2SerialPorts)
            {
                if (item.PortName == SerialPortName)
                {
                    port = item;
                    isFound = true;
                }
            }
            try
            {
                if (!isFound)
                {
                    port = new HespV2Interface.HespSerialPort(SerialPortName);
                }
                else
                {
                    port.OpenPort(port.PortName);
                    // Gives the reopened port half a second before the first probe is sent.
                    Thread.Sleep(500);
                }
            }
            catch
            {
                System.Console.WriteLine("COM Port konnte nicht geöffnet werden");
                HeSpV2_LookForDevices_InfoProgress = new InfoBox("Look for devices", "Serial Port not available ", SerialPortName, String.Empty,
                        InfoBox.InfoBoxButtons.OK,
                        InfoBox.InfoBoxIcons.ERROR);
                HeSpV2_LookForDevices_InfoProgress.ShowDialog();
            }

            if (port != null)
            {
                HeSpV2_LookForDevices_InfoProgress = new InfoBox("Look for devices", "Looking for devices on ", port.PortName, "Address range : " + MinAdr.ToString() + " to " + MaxAdr.ToString(),
                      InfoBox.InfoBoxButtons.NONE, InfoBox.InfoBoxIcons.NORMAL_PROGRESS);

                HeSpV2_LookForDevices_Event = new AutoResetEvent(false);
                HeSpV2_LookForDevices_Worker = new System.ComponentModel.BackgroundWorker();
                HeSpV2_LookForDevices_Worker.DoWork += new DoWorkEventHandler(HeSpV2_LookForDevices_Worker_DoWork);

                HeSpV2_LookForDevices_Job_arg arg = new HeSpV2_LookForDevices_Job_arg();
                arg.show = show;
                arg.MinAdr = MinAdr;
                arg.MaxAdr = MaxAdr;
                arg.port = port;
                HeSpV2_LookForDevices_Worker.RunWorkerAsync(arg);

                if (show)
                {
                    HeSpV2_LookForDevices_InfoProgress.ShowDialog();
                }

                HeSpV2_LookForDevices_Event.WaitOne();
                HeSpV2_LookForDevices_InfoProgress.Dispose();
            }

            if (!isFound)
            {
                if (HeSpV2_LookForDevices_NumberOfFoundDevices == 0)
                {
                    if (port != null)
                    {
                        port.Dispose();
                        // Close is called only if Dispose left the underlying SerialPort open.
                        if(port.SerialPort.IsOpen)
                            port.SerialPort.Close();
                    }
                }
                else
                    HeSpV2SerialPorts.Add(port);
            }
            return HeSpV2_LookForDevices_NumberOfFoundDevices;
        }

        /// <summary>
        /// Requires both the tunnel command and tunnel data parameters on dev; the new device talks
        /// through dev's own interface. No duplicate check is made, so a second call for the same
        /// dev registers another device.
        /// </summary>
        private int intern_TunnelToHesp_LookForDevices(Device dev)
        {
            if (dev.ParameterExists(TunnelToHespParaInterface.PARA_ID_TunnelCmd) && dev.ParameterExists(TunnelToHespParaInterface.PARA_ID_TunnelData))
            {
                Parameter data, cmd;
                // The TryGetValue results are not checked; the code relies on ParameterExists
                // having just confirmed both ids.
                dev.Parameters.TryGetValue(TunnelToHespParaInterface.PARA_ID_TunnelCmd, out cmd);
                dev.Parameters.TryGetValue(TunnelToHespParaInterface.PARA_ID_TunnelData, out data);
                TunnelToHespParaInterface tunnelFacility = new TunnelToHespParaInterface(dev.PInterface, data, cmd);
                Device hespDevice = new Device();
                tunnelFacility.ParameterRead += new EventHandler(ParaInterface_ParameterRead);
                tunnelFacility.ParameterWritten += new EventHandler(ParaInterface_ParameterWritten);
                tunnelFacility.DeviceRemoved += new EventHandler(ParaInterface_DeviceRemoved);
                hespDevice.PInterface = tunnelFacility;
                _Devices.Add(hespDevice);
                if (DeviceFound != null)
                    DeviceFound(this, new DeviceEventArg(hespDevice, DeviceEventArg.DeviceChange.Found));
                return 1;
            }
            else
                return 0;
        }

        /// <summary>
        /// Carries the dialog flag and the tunnel's IP address into the worker.
        /// </summary>
        private class CANTunnel_LookForDevices_Job_arg
        {
            public bool show;
            public IPAddress Adr;
        }

        private delegate void CanTunnel_LookForDevices_Delegate(object sender, ParameterInfoLesenProgressEventArg arg);

        /// <summary>
        /// Runs on the worker thread: reuses or creates the tunnel port for the IP, opens it, asks
        /// the managed bus for device addresses and falls back to the unmanaged bus, then registers
        /// addresses not yet known behind this IP.
        /// </summary>
        private void CANTunnel_LookForDevices_Job(CANTunnel_LookForDevices_Job_arg arg)
        {
            try
            {
                List<UInt32> founds = new List<uint>();

                CanTunnelPort port = null;
                int NumberOfFoundDevices = 0;

                foreach (CanTunnelPort item in CanTunnelPorts)
                {
                    // IPAddress.Equals compares address values, so a new IPAddress object for the
                    // same address finds the cached port.
                    if (item.DeviceIpAdr.Equals(arg.Adr))
                        port = item;
                }
                // The port is cached before Open is tried, so after a failed open the next search
                // reuses this instance and tries Open again.
                if (port == null)
                {
                    port = new CanTunnelPort(arg.Adr);
                    CanTunnelPorts.Add(port);
                }
                // On failure the count is set to 0, and the finally block still sends Quit to the
                // dialog.
                if (!port.Open())
                {
                    CanTunnel_LookForDevices_NumberOfFoundDevices = 0;
                    return;
                }

                founds = port.CheckDevicesOnManagedBus();

                if (arg.show)
                {
                    ParameterInfoLesenProgressEventArg e = new ParameterInfoLesenProgressEventArg();
                    e.Maximum = 100;
                    e.Value = 50;
                    CanTunnel_LookForDevices_Delegate method = CanTunnel_LookForDevices_InfoProgress.MoveProgress;
                    if (CanTunnel_LookForDevices_InfoProgress != null)
                        CanTunnel_LookForDevices_InfoProgress.Invoke(method, new object[] { this, e });                    
                }

                if (founds.Count == 0)
                    founds = port.CheckDevicesOnUnmanagedBus();

                if (founds.Count != 0)
                {
                    foreach (uint item in founds)
                    {
                        //check if new device
                        bool found = false;
                        foreach (Device dev in Devices)
                        {
                            if (dev.PInterface.GetType() == typeof(TunnelToCanParaInterface))
                            {
                                TunnelToCanParaInterface pinterface = (TunnelToCanParaInterface)dev.PInterface;
                                // Identity here is bus address together with tunnel IP.
                                if (pinterface.DeviceAddress == item && pinterface.DeviceIpAdr.Equals(arg.Adr))
                                {
                                    found = true;
                                }
                            }
                        }

                        if (!found)
                        {
                            Device dev = new Device();
                            TunnelToCanParaInterface pinterface = new TunnelToCanParaInterface(port, item);
                            pinterface.ParameterRead += new EventHandler(ParaInterface_ParameterRead);
                            pinterface.ParameterWritten += new EventHandler(ParaInterface_ParameterWritten);
                            pinterface.DeviceRemoved += new EventHandler(ParaInterface_DeviceRemoved);
                            pinterface.Device = dev;
                            dev.PInterface = pinterface;
                            _Devices.Add(dev);

                            if (this.DeviceFound != null)
                                DeviceFound(this, new DeviceEventArg(dev, DeviceEventArg.DeviceChange.Found));

                            NumberOfFoundDevices++;
                        }
                    }
                }

                CanTunnel_LookForDevices_NumberOfFoundDevices = NumberOfFoundDevices;
            }
            finally
            {
                if (arg.show)
                {
                    ParameterInfoLesenProgressEventArg e = new ParameterInfoLesenProgressEventArg();
                    e.Quit = true;
                    CanTunnel_LookForDevices_Delegate method = CanTunnel_LookForDevices_InfoProgress.MoveProgress;
                    if (CanTunnel_LookForDevices_InfoProgress != null)
                        CanTunnel_LookForDevices_InfoProgress.Invoke(method, new object[] { this, e });             
                }
            }
        }

        /// <summary>
        /// Set sits in finally so the waiting caller wakes even if the job throws.
        /// </summary>
        private void CANTunnel_LookForDevices_Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            CANTunnel_LookForDevices_Job_arg job = (CANTunnel_LookForDevices_Job_arg)e.Argument;

            if (!CanTunnel_LookForDevices_InfoProgress.Created)
                Thread.Sleep(250);

            try
            {
                CANTunnel_LookForDevices_Job(job);
            }
            finally
            {
                CanTunnel_LookForDevices_Event.Set(); // Signal the worker that we are done
            }
        }

        System.ComponentModel.BackgroundWorker CanTunnel_LookForDevices_Worker;
        InfoBox CanTunnel_LookForDevices_InfoProgress;
        AutoResetEvent CanTunnel_LookForDevices_Event;

        int CanTunnel_LookForDevices_NumberOfFoundDevices;
        /// <summary>
        /// Same worker-and-wait sequence as the CAN search; the dialog shows the tunnel IP, and the
        /// result field is written by the worker before it signals.
        /// </summary>
        private int CANTunnel_LookForDevices(IPAddress DeviceIP, bool show, bool UseThread)
        {
            CanTunnel_LookForDevices_NumberOfFoundDevices = 0;

            CanTunnel_LookForDevices_InfoProgress = new InfoBox("Look for devices", "Looking for devices on ", "CAN-Tunnel", DeviceIP.ToString(),
                    InfoBox.InfoBoxButtons.NONE,
                    InfoBox.InfoBoxIcons.NORMAL_PROGRESS);

            CanTunnel_LookForDevices_Event = new AutoResetEvent(false);
            CanTunnel_LookForDevices_Worker = new System.ComponentModel.BackgroundWorker();
            CanTunnel_LookForDevices_Worker.DoWork += new DoWorkEventHandler(CANTunnel_LookForDevices_Worker_DoWork);

            CANTunnel_LookForDevices_Job_arg arg = new CANTunnel_LookForDevices_Job_arg();
            arg.show = show;
            arg.Adr = DeviceIP;
            CanTunnel_LookForDevices_Worker.RunWorkerAsync(arg);

            if (show)
            {
                CanTunnel_LookForDevices_InfoProgress.ShowDialog();
            }

            CanTunnel_LookForDevices_Event.WaitOne();
            CanTunnel_LookForDevices_InfoProgress.Dispose();

            return CanTunnel_LookForDevices_NumberOfFoundDevices;
        }

        /// <summary>
        /// Checks the registry first so one GUID is not connected twice; a
        /// DeviceBindingNotSuccessfulException from Connect is shown as an error and returns 0,
        /// while any other exception leaves the method.
        /// </summary>
        private int _Entangled_ConnectToDevice(UInt64 Guid)
        {            
            foreach (Device item in Devices)
            {
                // GetType() == typeof(...) matches only that exact class, not subclasses.
                if (item.PInterface.GetType() == typeof(EntangledTunneInterface))
                {
                    EntangledTunneInterface entangledInterface = (item.PInterface as EntangledTunneInterface);
                    if (entangledInterface.Guid == Guid)
                    {
                        InfoBox.Show("Entangled", "Es besteht bereits eine Verbindung zum Gerät", "", "",
                    InfoBox.InfoBoxButtons.OK, InfoBox.InfoBoxIcons.NORMAL);
                        return 0;
                    }
                }
            }
            EntangledTunneInterface pinterface = new EntangledTunneInterface(Guid);
            try
            {
                if (pinterface.Connect())
                {
                    Device dev = new Device();
                    pinterface.ParameterRead += new EventHandler(ParaInterface_ParameterRead);
                    pinterface.ParameterWritten += new EventHandler(ParaInterface_ParameterWritten);
                    pinterface.DeviceRemoved += new EventHandler(ParaInterface_DeviceRemoved);
                    pinterface.Device = dev;
                    dev.PInterface = pinterface;
                    _Devices.Add(dev);

                    if (this.DeviceFound != null)
                        DeviceFound(this, new DeviceEventArg(dev, DeviceEventArg.DeviceChange.Found));
                    return 1;
                }
                else
                {
                    InfoBox.Show("Entangled", "Es konnte keine Verbindung zum", "Server hergestellt werden", "",
                InfoBox.InfoBoxButtons.OK, InfoBox.InfoBoxIcons.ERROR);
                    return 0;
                }
            }
            catch (DeviceBindingNotSuccessfulException)
            {
                InfoBox.Show("Entangled", "Es konnte keine Verbindung zum", "Gerät hergestellt werden", "",
                InfoBox.InfoBoxButtons.OK, InfoBox.InfoBoxIcons.ERROR);
                return 0;
            }
        }

        /// <summary>
        /// Replaces the interface as sender with this object; e is passed through unchanged.
        /// </summary>
        private void ParaInterface_ParameterWritten(object sender, EventArgs e)
        {
            if (ParameterWriteDone != null)
                ParameterWriteDone(this, e);
        }

        /// <summary>
        /// Like the written relay: this object becomes the sender and e is passed on as received.
        /// </summary>
        private void ParaInterface_ParameterRead(object sender, EventArgs e)
        {
            if (ParameterReadDone != null)
                ParameterReadDone(this, e);
        }

        /// <summary>
        /// Interfaces are expected to raise DeviceRemoved with a DeviceEventArg that names the
        /// device. Its interface is replaced by an OfflineParaInterface before DropDevice runs, so
        /// the device keeps no reference to the lost transport, and DeviceLost is then raised.
        /// </summary>
        private void ParaInterface_DeviceRemoved(object sender, EventArgs e)
        {
            DeviceEventArg arg = (DeviceEventArg)e;
            if (arg != null)
            {
                if (arg.Device != null)
                {
                    arg.Device.PInterface = new OfflineParaInterface();
                    DropDevice(arg.Device);
                }
            }
        }

        private void PInterface_DeviceInitProgress(object sender, EventArgs e)
        {
            if (ParameterInfoReadProgress != null)
                ParameterInfoReadProgress(this, e);
        }

        public event EventHandler ParameterReadDone;
        public event EventHandler ParameterWriteDone;
        public event EventHandler ParameterTransferDone;
        public event EventHandler ParameterTransferProgress;
        public event EventHandler ParameterInfoReadProgress;
        /// <summary>
        /// Raised per probed address by the serial search on the caller's thread and by both HESP
        /// searches on the worker thread.
        /// </summary>
        public event EventHandler DeviceSearchProgress;
        /// <summary>
        /// The CAN, HESP and tunnel searches raise this from a BackgroundWorker thread, the other
        /// paths from the caller's thread.
        /// </summary>
        public event EventHandler DeviceFound;
        public event EventHandler DeviceLost;

        #region Hesp-Instances

        /// <summary>
        /// Write-only, and applies only to HESP ports cached at the moment of the set, so ports
        /// created by later searches keep their own timeout; 0 selects
        /// HespSerialPort.TimeoutDefault.
        /// </summary>
        public uint HespTimeout
        {
            set
            {
                foreach (HespInterface.HespSerialPort item in HespSerialPorts)
                {
                    if (value == 0)
                        item.Timeout = HespInterface.HespSerialPort.TimeoutDefault;
                    else
                        item.Timeout = value;
                }
            }
        }

        #endregion Hesp-Instances

        /// <summary>
        /// Shuts down and clears every port cache, so later searches create new ports; devices stay
        /// in _Devices. HESP version-2 devices first get the value 0 written to parameter 8.
        /// </summary>
        public void ShutDown()
        {
            if (HespSerialPorts != null)
            {
                foreach (HespInterface.HespSerialPort item in HespSerialPorts)
                {
                    item.ShutDown();
                }
                HespSerialPorts.Clear();
            }
            if (HeSpV2SerialPorts != null)
            {
                // These writes run before the version-2 ports are shut down, while the ports are
                // still available to carry them.
                foreach (var item in _Devices)
                {
                    if (item.ConnectionType == Device.CommInterfaceType.HESPV2)
                    {
                        try
                        {
                            if (item.ParameterExists(8))
                            {
                                // At most ten attempts per device, stopping at the first
                                // successful write; a device that accepts on the third try gets
                                // three writes, and exceptions end the attempts for that device
                                // without stopping the shutdown.
                                for (int i = 0; i < 10; i++)
                                    if (item.Parameters[8].WriteToDevice<UInt16>(0, 0))
                                        break;
                            }
                        }
                        catch { }
                    }
                }

                foreach (HespV2Interface.HespSerialPort item in HeSpV2SerialPorts)
                {
                    item.ShutDown();
                }
                HeSpV2SerialPorts.Clear();
            }
            if (CanPorts != null)
            {
                foreach (CanNetworkPort item in CanPorts)
                {
                    item.Close();
                }
                CanPorts.Clear();
            }
            if (CanTunnelPorts != null)
            {
                foreach (CanTunnelPort item in CanTunnelPorts)
                {
                    item.Close();
                }
                CanTunnelPorts.Clear();
            }
        }
    }
}
