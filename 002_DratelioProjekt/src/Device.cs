/*
 * Represents one device as a dictionary of Parameter objects keyed by parameter ID plus a list of
 * Group objects, and sends every read and write through the ParaInterface held in PInterface,
 * whose exact runtime type also sets ConnectionType. DeviceInitialize fills those lists in one of
 * two ways: from a cached XML file under ApplicationData, matched by device name and firmware CRC,
 * or by downloading the descriptions on a BackgroundWorker. When the device reports no parameter
 * table, fixed bootloader lists are used instead. After a download the result is written back to
 * that cache with WriteToFile, and ReadFromFile rebuilds the lookups from the serialized list.
 * ReadAllParameterValues refreshes every value, optionally behind a modal InfoBox that the worker
 * thread updates through Control.Invoke.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Threading;
using System.ComponentModel;
using System.Xml.Serialization;
using System.IO;
using TALTEDEX.Interface.Forms;
using Entangled;

namespace TALTEDEX.Interface
{
    /// <summary>
    /// Gerätegruppiert alle Informationen und stellt read- und writezugriffe bereit.
    /// </summary>
    public class Device
    {
        #region ATTRIBUTES
        /// <summary>Enthält alle verfügbaren Parameter des Gerätes.</summary>
        internal Dictionary<ushort, Parameter> ParaList;
        /// <summary>
        /// Liste mit serialisierten Parametern.
        /// </summary>
        internal List<SerializableParameter> SerializableParaList;
        /// <summary>Enthält alle verfügbaren Gruppen des Gerätes.</summary>
        internal List<Group> GroupList;

        /// <summary>
        /// Schnittstelle über die das Gerät mit der Software kommuniziert.
        /// </summary>
        internal ParaInterface PInterface;

        /// <summary>
        /// Fallback for UserName when the parameter list exists but has no parameter 5. In that
        /// case the UserName setter also stores the assigned value here instead of sending it to
        /// the device.
        /// </summary>
        private string _username = "-";
        /// <summary>
        /// Ersatztexte für Fehlercodes eines Binary-Parameters.
        /// </summary>
        private Wertersatztexte _SubstitutionalTexts;
        /// <summary>
        /// Alle Benutzerkommentare für Parameter
        /// </summary>
        private ParameterUserComment _ParameterUserComments;

        /// <summary>
        /// Caller data exposed through Tag; nothing else in this class reads or writes it.
        /// </summary>
        private Object TagObject;

        /// <summary>
        /// Worker for ReadAllParameterValues. It is recreated on every call: directly in
        /// ReadAllParameterValues when show is false, or in the Shown handler of the progress box
        /// when show is true.
        /// </summary>
        private BackgroundWorker ReadAllParameterValues_Worker;
        /// <summary>
        /// Progress box for ReadAllParameterValues. It is created on every call, even when show is
        /// false, and disposed before that method returns.
        /// </summary>
        private TALTEDEX.Interface.Forms.InfoBox ReadAllParameterValues_InfoProgress;
        /// <summary>
        /// Released by ReadAllParameterValues_Worker_DoWork when the job ends; only the non-modal
        /// path waits on it.
        /// </summary>
        private AutoResetEvent ReadAllParameterValues_Event;
        /// <summary>
        /// Worker that runs DeviceInitialize_Job. It is created only when the descriptions are
        /// downloaded rather than taken from the cache file.
        /// </summary>
        private BackgroundWorker DeviceInitialize_Worker;
        /// <summary>
        /// Progress box for DeviceInitialize. It is created on every call, but it is shown only in
        /// the download branch with show set; its MoveProgress is attached to DeviceInitProgress
        /// for the download.
        /// </summary>
        private TALTEDEX.Interface.Forms.InfoBox DeviceInitialize_InfoProgress;
        /// <summary>
        /// Released by DeviceInitialize_Worker_DoWork. DeviceInitialize blocks on it after
        /// ShowDialog returns, or straight away when show is false.
        /// </summary>
        private AutoResetEvent DeviceInitialize_Event;
        /// <summary>
        /// Set by the Shown handler of the initialization box. DeviceInitialize_Job polls it so
        /// that it only invokes on the box once the dialog is displayed and has a window handle.
        /// </summary>
        private Boolean InfoProgressShown;
        /// <summary>
        /// Becomes true after a successful DeviceInitialize, or on a device produced by
        /// ReadFromFile; nothing in this class resets it.
        /// </summary>
        private Boolean Initialized = false;
        #endregion ATTRIBUTES

        #region CONSTRUCTORS

        /// <summary>
        /// Intialisiert alle internen Objektvariablen.
        /// </summary>
        public Device()
        {
            // A new device starts with the offline interface. A caller must assign a live
            // ParaInterface before DeviceInitialize, which returns false while ConnectionType is
            // OFFLINE.
            PInterface = new OfflineParaInterface();
            ParaList = new Dictionary<ushort, Parameter>();
            GroupList = new List<Group>();
            _SubstitutionalTexts = new Wertersatztexte();
            _ParameterUserComments = new ParameterUserComment();
        }

        #endregion CONSTRUCTORS

        #region METHODS

        /// <summary>
        /// Liefert eine Beschreibung des Gerätes mit Name, Version und Adresse.
        /// </summary>
        public string Description
        {
            get
            {
                // Combines the Name and Version getters, both of which may query the device while
                // their value is still empty, with the interface address; e.g. name Pump and
                // version V1.2 give "Pump V1.2 on " followed by the address.
                return Name + " " + Version + " on " + PInterface.Address;
            }
        }

        /// <summary>
        /// Dateinamenvorschlag für Datenablage
        /// </summary>
        public string FileNameSuggestion
        {
            get
            {
                String fileName;
                fileName = Name + "_" + Version;
                // Example: name Pump and version V1.2 give Pump_V1.2, and the replacement turns it
                // into Pump_V1_2, so the suggestion contains no dot before any extension the
                // caller appends.
                fileName = fileName.Replace('.', '_');
                return fileName;
            }
        }

        /// <summary>
        /// Gibt die Verbindungsart an
        /// Mit der Verbindungsart dar auch auf die zugehörige ParaInterface-Klasse geschlossen werden.
        /// </summary>
        public CommInterfaceType ConnectionType
        {
            get
            {
                // Compares exact runtime types, so the order of the checks does not matter. A
                // subclass of a listed interface is not matched and, like any unknown interface,
                // is reported as OFFLINE, which DeviceInitialize treats as not connected.
                if (PInterface.GetType() == typeof(UsbParaInterface))
                    return CommInterfaceType.USB;
                else if (PInterface.GetType() == typeof(SerialParaInterface))
                    return CommInterfaceType.SERIAL;
                else if (PInterface.GetType() == typeof(OfflineParaInterface))
                    return CommInterfaceType.OFFLINE;
                else if (PInterface.GetType() == typeof(EthernetParaInterface))
                    return CommInterfaceType.ETH;
                else if (PInterface.GetType() == typeof(HespInterface))
                    return CommInterfaceType.HESP;
                else if (PInterface.GetType() == typeof(CANParaInterface))
                    return CommInterfaceType.CAN;
                else if (PInterface.GetType() == typeof(HespV2Interface))
                    return CommInterfaceType.HESPV2;
                else if (PInterface.GetType() == typeof(TunnelToHespParaInterface))
                    return CommInterfaceType.TUNNEL_HESP;
                else if (PInterface.GetType() == typeof(TunnelToCanParaInterface))
                    return CommInterfaceType.TUNNEL_CAN;
		else if (PInterface.GetType() == typeof(EntangledTunneInterface))
                    return CommInterfaceType.ENTANGLED;
                else
                    return CommInterfaceType.OFFLINE;
            }
        }

        public object Tag
        {
            get { return TagObject; }
            set { TagObject = value; }
        }

        /// <summary>
        /// Name des Gerätes.
        /// </summary>
        public string Name
        {
            get
            {
                // Parameters is null after a failed parameter download, in which case the fallback
                // text is returned.
                if (Parameters != null)
                {
                    Parameter para;
                    if (Parameters.TryGetValue(1, out para))
                    {
                        // Parameter 1 holds the device name. Its first value is read from the
                        // device only while it is still null, so later calls return the cached
                        // value without traffic.
                        if (para[0] == null)
                            para.ReadFromDevice();
                        return para[0];
                    }
                }
                return "unknown";
            }
            set
            {

            }
        }
        /// <summary>
        /// Version des Gerätes V<FirmwareV1>.<FirmwareV2>.
        /// </summary>
        public string Version
        {
            get
            {
                // Both parts default to 0, so a missing parameter 2 or 3 yields for example V0.0
                // or V3.0; with cached values 3 and 14 the result is V3.14.
                Int32 vers1 = 0;
                Int32 vers2 = 0;
                if (Parameters != null)
                {
                    Parameter para;
                    if (Parameters.TryGetValue(2, out para))
                    {
                        if (para[0] == null)
                            para.ReadFromDevice();
                        // A value that is still null after the read converts to 0, while
                        // non-numeric text makes Convert.ToInt32 throw a FormatException.
                        vers1 = Convert.ToInt32(para[0]);
                    }
                    if (Parameters.TryGetValue(3, out para))
                    {
                        if (para[0] == null)
                            para.ReadFromDevice();
                        vers2 = Convert.ToInt32(para[0]);
                    }
                }

                return "V" + vers1.ToString() + "." + vers2.ToString();
            }
        }
        /// <summary>
        /// Serial Number of the device
        /// </summary>
        public string SerialNumber
        {
            get
            {
                if (Parameters != null)
                {
                    Parameter para;
                    // Unlike Name and Version, this returns the cached value of parameter 38
                    // without reading from the device, so it may be null until that parameter has
                    // been read. The fixed literal is used only when parameter 38 does not exist.
                    if (Parameters.TryGetValue(38, out para))
                    {
                        return para[0];
                    }
                }
                return "0101xxx";
            }
        }
        /// <summary>
        /// Punkt initialisiert.
        /// </summary>
        public bool isInitialized
        {
            get { return Initialized; }
        }

        /// <summary>
        /// Username for Entangled connections
        /// </summary>
        public string UserName
        {
            get
            {
                if (Parameters != null)
                {
                    Parameter para;
                    // Parameter 5 carries the user name and is read lazily in the same way as the
                    // name; _username is returned only when the parameter does not exist.
                    if (Parameters.TryGetValue(5, out para))
                    {
                        if (para[0] == null)
                            para.ReadFromDevice();
                        return para[0];
                    }
                }
                return _username;
            }
            set
            {
                // When Parameters is null the assignment is dropped. When parameter 5 exists, the
                // value is written to the device at index 0 and _username is left untouched.
                if (Parameters != null)
                {
                    Parameter para;
                    if (Parameters.TryGetValue(5, out para))
                    {
                        para.WriteToDevice<string>(value, 0);
                    }
                    else
                    {
                        _username = value;
                    }
                }
            }
        }

        /// <summary>
        /// XmlIgnore keeps the substitution texts out of the cached device file.
        /// LoadParameterSubstitutionalTexts loads them separately after every successful
        /// initialization.
        /// </summary>
        [XmlIgnore]
        public Wertersatztexte SubstitutionalTexts
        {
            get
            {
                return _SubstitutionalTexts;
            }
            set
            {
                _SubstitutionalTexts = value;
            }
        }
        /// <summary>
        /// User comment for parameter
        /// </summary>
        [XmlIgnore]
        public ParameterUserComment ParameterUserComments
        {
            get
            {
                return _ParameterUserComments;
            }
            set
            {
                _ParameterUserComments = value;
            }
        }
        /// <summary>
        /// Liefert alle verfügbaren Parameter des Gerätes.
        /// </summary>
        [XmlIgnore]
        public Dictionary<ushort, Parameter> Parameters
        {
            // Returns the live dictionary held in ParaList, so replacing ParaList during
            // initialization changes what later callers see through this property.
            get { return ParaList; }
        }
        /// <summary>
        /// Liefert alle verfügbaren Gruppen des Gerätes.
        /// </summary>
        public List<Group> Groups
        {
            // Although this property is get-only, XmlSerializer writes this collection in
            // WriteToFile and adds to the existing list when deserializing. That is how
            // ReadFromFile obtains GroupList.
            get { return GroupList; }
        }
        /// <summary>
        /// Liste mit serialisierten Parametern.
        /// </summary>
        public List<SerializableParameter> SerializableParameterList
        {
            // Serialized form of Parameters. WriteToFile fills it just before serializing, and
            // ReadFromFile converts it back into ParaList; otherwise it stays null.
            get { return SerializableParaList; }
            set { SerializableParaList = value; }
        }

        /// <summary>
        /// Liefert die Beschreibung des Gerätes.
        /// </summary>
        public override string ToString()
        {
            return Description;
        }

        /// <summary>
        /// Gibt die Art der Geräteverbindung an.
        /// </summary>
        public enum CommInterfaceType
        {
            /// <summary>
            /// Each value except OFFLINE corresponds to exactly one interface class in
            /// ConnectionType. OFFLINE also covers any interface type that is not listed there.
            /// </summary>
            OFFLINE,
            SERIAL,
            USB,
            ETH,
            CAN,
            HESP,
            HESPV2,
            TUNNEL_HESP,
            TUNNEL_CAN,
            ENTANGLED
        }

        /// <summary>
        /// Liest einen Parameter-Wert vom Gerät aus.
        /// </summary>
        /// <param name="ParaID">Parameter-ID vom Gerät zu lesen.</param>
        /// <returns>string[] - Array mit allen Werten des Parameters</returns>
        public string[] ReadFromDevice(ushort ParaID)
        {
            // The dictionary indexer throws KeyNotFoundException for an unknown ID, whereas
            // WriteToDevice throws ParameterNotExistException. The returned array is the
            // parameter's value array after the interface has refreshed it.
            Parameter para = ParaList[ParaID];
            PInterface.ReadFromDevice(para);
            return para.Values;
        }

        /// <summary>
        /// Liest einen Parameterwert von einer bestimmten Position ein.
        /// </summary>
        /// <param name="ParaID">Die ID des Parameters, der eingelesen werden soll.</param>
        /// <param name="SubID">Der Index des Elements im Array welches gelesen werden soll.</param>
        /// <returns>string - Der Wert des Elements.</returns>
        public string ReadFromDevice(ushort ParaID, ushort SubID)
        {
            // Only element SubID is refreshed, and the other cached values are left as they are. A
            // SubID beyond the value array makes the array access throw.
            Parameter para = ParaList[ParaID];
            PInterface.ReadFromDevice(para, SubID);
            return para.Values[SubID];
        }
        /// <summary>
        /// Schreibt einen Wert in ein Geräte-Parameter.
        /// </summary>
        /// <param name="ParaID">ID vom Gerät zu lesender Parameter.</param>
        /// <param name="SubID">SubID vom Gerät zu lesender Parameter.</param>
        /// <param name="value">Value to write.</param>
        /// <returns>Erfolgreich.</returns>
        public Boolean WriteToDevice(ushort ParaID, ushort SubID, string value)
        {
            Parameter para;
            // A missing ID is reported by exception rather than by a false result; false can only
            // come from the interface.
            if (Parameters.TryGetValue(ParaID, out para))
            {
                return PInterface.WriteToDevice(para, SubID, value);
            }
            else
                throw new ParameterNotExistException(ParaID);

        }
        /// <summary>
        /// Schreibt alle Werte in ein Geräteparameter.
        /// </summary>
        /// <param name="ParaID">ID vom Gerät zu lesender Parameter.</param>
        /// <param name="values">New values</param>
        /// <returns>Success.</returns>
        public Boolean WriteToDevice(ushort ParaID, string[] values)
        {
            Parameter para;
            if (Parameters.TryGetValue(ParaID, out para))
            {
                return PInterface.WriteToDevice(para, values);
            }
            else
                throw new ParameterNotExistException(ParaID);
        }


        /// <summary>
        /// Macht einen ReadFromDevice() über alle Parameter des Gerätes.
        /// </summary>
        /// <param name="show">Show a progress window during loading</param>
        private void ReadAllParameterValues_Job(Boolean show)
        {
            // progress counts the parameters already finished, so the box shows 0 of Count while
            // the first is read and Count-1 while the last is read.
            int progress = 0;
            try
            {
                // Values are read through each parameter's own ReadFromDevice, in the dictionary's
                // enumeration order.
                foreach (ushort ParaId in this.Parameters.Keys)
                {
                    // This runs on the BackgroundWorker thread, so progress updates are marshalled
                    // to the box's UI thread with Control.Invoke.
                    if (show)
                    {
                        ParameterInfoLesenProgressEventArg infoArg = new ParameterInfoLesenProgressEventArg();
                        infoArg.Value = progress;
                        infoArg.Maximum = Parameters.Count;
                        infoArg.Info = Parameters[ParaId].ParaID.ToString() + " " + Parameters[ParaId].Name;
                        ReadAllParameterValues_Delegate ThisDelegate = new ReadAllParameterValues_Delegate(this.ReadAllParameterValues_InfoProgress.MoveProgress);
                        if (ReadAllParameterValues_InfoProgress != null)
                        {
                            ReadAllParameterValues_InfoProgress.Invoke(ThisDelegate, this, infoArg);
                        }
                    }
                    this.Parameters[ParaId].ReadFromDevice();
                    progress++;
                }
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                // The Quit argument is sent in every case: after success, after a read failure and
                // after an ObjectDisposedException, which Invoke throws once the box has been
                // disposed. Exceptions other than ObjectDisposedException still propagate after
                // this block.
                if (show)
                {
                    ParameterInfoLesenProgressEventArg infoArg = new ParameterInfoLesenProgressEventArg();
                    infoArg.Quit = true;
                    ReadAllParameterValues_Delegate ThisDelegate = new ReadAllParameterValues_Delegate(this.ReadAllParameterValues_InfoProgress.MoveProgress);
                    if (ReadAllParameterValues_InfoProgress != null)this.ReadAllParameterValues_InfoProgress.Invoke(ThisDelegate, this, infoArg);
                }
            }
        }

        private void ReadAllParameterValues_Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Thread-pool threads are reused and a managed thread's name can be set only once, so
            // the name is assigned only while the thread is still unnamed.
            if (Thread.CurrentThread.Name==null)
            {
            Thread.CurrentThread.Name = "ReadAllParameterValues_Worker_DoWork";
            }
            Boolean show = (Boolean)e.Argument;
            ReadAllParameterValues_Job(show);
            // Releases the non-modal path of ReadAllParameterValues, which blocks on this event.
            // In the modal path nothing waits on it.
            ReadAllParameterValues_Event.Set();
        }

        /// <summary>
        /// Refreshes every parameter value from the device and always returns true. The call is
        /// synchronous in both modes: the job runs on a BackgroundWorker while the calling thread
        /// either sits in ShowDialog or waits on an event.
        /// </summary>
        public bool ReadAllParameterValues(bool show)
        {
            // The box is created even when show is false. The job then only touches it in its show
            // branches, and the Dispose below releases it either way.
            this.ReadAllParameterValues_InfoProgress = new TALTEDEX.Interface.Forms.InfoBox("Reading parameter values", this.Description, String.Empty, String.Empty, TALTEDEX.Interface.Forms.InfoBox.InfoBoxButtons.NONE, TALTEDEX.Interface.Forms.InfoBox.InfoBoxIcons.NORMAL_PROGRESS);
            this.ReadAllParameterValues_InfoProgress.ProgressMinValue = 0;
            this.ReadAllParameterValues_InfoProgress.ProgressMaxValue = Parameters.Count;

            // With show set, ShowDialog blocks this thread until the box is closed. The worker is
            // started only from the Shown handler, so the first progress Invoke finds a displayed
            // dialog.
            if (show)
            {
                this.ReadAllParameterValues_InfoProgress.Shown += new EventHandler(this.ReadAllParameterValues_InfoProgress_Shown);
                this.ReadAllParameterValues_InfoProgress.ShowDialog();
            }
            else
            {
                // Without show, the caller still blocks: WaitOne returns only after DoWork has run
                // the whole job and set the event.
                this.ReadAllParameterValues_Event = new AutoResetEvent(false);
                this.ReadAllParameterValues_Worker = new BackgroundWorker();
                this.ReadAllParameterValues_Worker.DoWork += new DoWorkEventHandler(this.ReadAllParameterValues_Worker_DoWork);
                this.ReadAllParameterValues_Worker.RunWorkerAsync(show);
                this.ReadAllParameterValues_Event.WaitOne();
            }
            this.ReadAllParameterValues_InfoProgress.Dispose();
            
            // Read failures inside the job are not reported to the caller.
            return true;
        }

        private void ReadAllParameterValues_InfoProgress_Shown(object sender, EventArgs e)
        {
            //wait till InfoProgress is finished (ShowDialog works modal so we need backgroundWorker)
            this.ReadAllParameterValues_Event = new AutoResetEvent(false);
            // Starting the worker from Shown means the dialog already has its handle when the
            // first Invoke arrives.
            this.ReadAllParameterValues_Worker = new BackgroundWorker();
            this.ReadAllParameterValues_Worker.DoWork += new DoWorkEventHandler(this.ReadAllParameterValues_Worker_DoWork);
            this.ReadAllParameterValues_Worker.RunWorkerAsync(true);
        }

        /// <summary>
        /// Check if a saved files are available for faster initialization.
        /// </summary>
        /// <param name="name">Name of the device.</param>
        /// <param name="crc">Crc of the device firmware.</param>
        /// <returns>The device read from file or null.</returns>
        public static Device DeviceInitializeFromFile(string name, string crc)
        {
            Device DratelioObjekt = null;
            // This folder must match the one used by SaveDeviceInitializationFile, or cached
            // descriptions will never be found.
            String SpeicherPfad = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "HERMESelectronic");

            // The cache file name is name_crc.xml inside DeviceData; e.g. name Pump and CRC text
            // 1234 give Pump_1234.xml.
            String DateiPfad = System.IO.Path.Combine(SpeicherPfad, "DeviceData", name + "_" + crc + ".xml");
            // Returns null when no file exists. ReadFromFile also returns null when the file
            // cannot be deserialized, so the caller falls back to a download in both cases.
            if (System.IO.File.Exists(DateiPfad))
            {
                DratelioObjekt= Device.ReadFromFile(DateiPfad);
            }
            return (DratelioObjekt);
        }

        /// <summary>
        /// Saves the new device initialization file after download.
        /// </summary>
        /// <returns>Sucess.</returns>
        public bool SaveDeviceInitializationFile()
        {
            String SpeicherPfad = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "HERMESelectronic");
            String SpeicherPfadDataSets = System.IO.Path.Combine(SpeicherPfad, "DeviceData");
            // Directory.CreateDirectory also creates the parent application folder when it is
            // missing.
            if (!System.IO.Directory.Exists(SpeicherPfadDataSets))
            {
                System.IO.Directory.CreateDirectory(SpeicherPfadDataSets);
            }

            // The CRC is read fresh from the device before the file is named, so the key matches
            // what CheckIfIntitialisationFileIsAvailable reads on the next connection to the same
            // firmware.
            Parameters[42].ReadFromDevice<UInt32>(0);
            string crc = Parameters[42].Value(0);
            String DateiPfad = System.IO.Path.Combine(SpeicherPfadDataSets, Name + "_" + crc + ".xml");
            // WriteToFile only logs its errors, so the true result does not confirm that the file
            // was written.
            WriteToFile(DateiPfad);
            return true;
        }

        private Device CheckIfIntitialisationFileIsAvailable()
        {
            // A temporary Device that shares this PInterface but knows only parameters 1 and 42.
            // That is enough to read the name and CRC before the full parameter list exists.
            Device device = new Device();
            
            Parameter NameParameter = new Parameter(1);
            NameParameter.ParaID = 1;
            NameParameter.DatenTyp = (ushort)Parameter.DataTypes.TYPE_string;
            NameParameter.Bezeichnung = "Identification";
            NameParameter.Beschreibung = "-";
            NameParameter.Einheit = "{0}";
            NameParameter.GruppenID = 1;
            NameParameter.Dev = device;
            
            Parameter CrcParameter = new Parameter(1);
            CrcParameter.ParaID = 42;
            CrcParameter.DatenTyp = (ushort)Parameter.DataTypes.TYPE_uint32;
            CrcParameter.Bezeichnung = "Crc";
            CrcParameter.Beschreibung = "-";
            CrcParameter.Einheit = "0x{0:X8}";
            CrcParameter.GruppenID = 1;
            CrcParameter.Dev = device;
            
            // Sharing the interface means the reads below use the same connection as this device.
            device.PInterface = this.PInterface;
            device.ParaList[NameParameter.ParaID] = NameParameter;
            device.ParaList[CrcParameter.ParaID] = CrcParameter;
            
            // Both reads go to the device. Nothing here catches a read failure, so it propagates
            // to DeviceInitialize.
            String Name = device.Parameters[1].ReadFromDevice<String>(0);
            device.Parameters[42].ReadFromDevice<UInt32>(0);
            string crc = device.Parameters[42].Value(0);

            // The cache key is name plus CRC, so firmware with a different CRC selects a different
            // file.
            return DeviceInitializeFromFile(Name, crc);
        }

        /// <summary>
        /// Runs on the worker thread: it downloads parameters, then groups, then links each
        /// parameter into the group with the same GruppenID. A parameter whose GruppenID matches no
        /// group stays in Parameters but belongs to no group.
        /// </summary>
        private void DeviceInitialize_Job(Boolean show)
        {
            try
            {
                ParaList = ParameterListeInitialisieren();
                // A null list is turned into an exception so that the catch clears GroupList,
                // which is the signal DeviceInitialize checks; ParaList itself stays null in that
                // case.
                if (ParaList == null) throw new Exception();
                foreach (Parameter objPara in Parameters.Values) objPara.Device = this;

                GroupList = GruppenListeInitialisieren();
                if (GroupList == null) throw new Exception();
                foreach (Group objGroup in GroupList)
                {
                    objGroup.Dev = this;
                    foreach (Parameter objPara in Parameters.Values)
                    {
                        // This loop runs groups times parameters; e.g. 20 groups and 600
                        // parameters make 12000 comparisons.
                        if (objPara.GruppenID == objGroup.GroupID) objGroup.ParaList[objPara.ParaID] = objPara;
                    }
                }
            }
            catch (Exception)
            {
                // Any failure, including one from the group download, leaves GroupList null, and
                // DeviceInitialize then returns false.
                GroupList = null;
            }
            finally
            {
                if (show)
                {
                    // Polls in 10 ms steps until the Shown handler has run. Invoke on the box
                    // needs its window handle, and a fast download can finish before the dialog is
                    // up.
                    while(true)
                    {
                        if (InfoProgressShown) break;
                        System.Threading.Thread.Sleep(10);
                    }
                    ParameterInfoLesenProgressEventArg infoArg = new ParameterInfoLesenProgressEventArg();
                    infoArg.Quit = true;
                    ReadAllParameterValues_Delegate ThisDelegate = new ReadAllParameterValues_Delegate(this.DeviceInitialize_InfoProgress.MoveProgress);
                    // Quit travels through the UI thread in the same way as the other progress
                    // calls.
                    DeviceInitialize_InfoProgress.Invoke(ThisDelegate, this, infoArg);
                    
                }
            }
        }

        private void DeviceInitialize_Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Same one-time naming rule as in the read-all worker.
            if (Thread.CurrentThread.Name == null)
            {
                Thread.CurrentThread.Name = "DeviceInitialize_Worker_DoWork";
            }

            Boolean show = (Boolean)e.Argument;
            DeviceInitialize_Job(show);
            // Releases DeviceInitialize, which waits on this event after ShowDialog returns, or
            // straight away when show is false.
            DeviceInitialize_Event.Set();
        }

        /// <summary>
        /// Initialisiert alle Parameter des Gerätes.
        /// </summary>
        /// <param name="show">Fortschrittsanzeige während des Downloads anzeigen.</param>
        /// <param name="ForceParameterDescriptionDownload">Parameterbeschreibungen immer vom Gerät laden.</param>
        /// <returns>Success.</returns>
        public Boolean DeviceInitialize(Boolean show, Boolean ForceParameterDescriptionDownload)
        {
            Boolean ret = true;

            // Created on every call, even when the cache is used; it is only made visible in the
            // download branch with show set.
            DeviceInitialize_InfoProgress = new Forms.InfoBox("Initializing Device", "Downloading parameter information", String.Empty, String.Empty, Forms.InfoBox.InfoBoxButtons.NONE, Forms.InfoBox.InfoBoxIcons.NORMAL_PROGRESS);
            // Attach InfoBox with DeviceInitProgress
            this.DeviceInitProgress += new EventHandler(this.DeviceInitialize_InfoProgress.MoveProgress);
            // The Shown handler sets InfoProgressShown, which the worker waits for before sending
            // Quit. The flag is cleared first so that a previous call cannot satisfy the wait.
            DeviceInitialize_InfoProgress.Shown += new EventHandler(this.DeviceInitialize_InfoProgress_Shown);
            this.InfoProgressShown = false;

            Boolean isSingleMaster = false;
            // For HESP the current IsSingleMaster setting is saved and forced to true during
            // initialization, then restored in both the failure and success branches below. HESPV2
            // and the tunnel types are not affected.
            if (ConnectionType == CommInterfaceType.HESP)
            {
                HespInterface currentInterface = this.PInterface as HespInterface;
                isSingleMaster = currentInterface.IsSingleMaster;
                currentInterface.IsSingleMaster = true;
            }

            Boolean ParameterDownloadOmitOn = false;
            
            // The cache probe reads the name and CRC through the interface before the offline
            // check, and also when ForceParameterDescriptionDownload will make its result unused.
            Device tmpDevice =
                CheckIfIntitialisationFileIsAvailable();

            // An offline interface cannot supply descriptions, so initialization ends with false
            // after the progress handler is detached.
            if (ConnectionType == Device.CommInterfaceType.OFFLINE)
            {
                // Removing a newly created delegate works because delegate equality compares
                // target and method, so this detaches the handler added above.
                this.DeviceInitProgress -= new EventHandler(this.DeviceInitialize_InfoProgress.MoveProgress);
                return false;
            }
            else
            {
                // Cache hit: the lists of the deserialized device are adopted and every parameter
                // and group is rebound to this device. The temporary device's offline interface is
                // not taken over.
                if ((tmpDevice != null)&& (ForceParameterDescriptionDownload==false))
                {
                    ParaList = tmpDevice.ParaList;
                    foreach (Parameter objPara in ParaList.Values)
                        objPara.Dev = this;
                    GroupList = tmpDevice.GroupList;
                    foreach (Group objGroup in GroupList)
                        objGroup.Dev = this;
                    // Prevents the cache file from being rewritten with the content it was just
                    // loaded from.
                    ParameterDownloadOmitOn = true;
                }
                else
                {
                    // Download path: the worker runs DeviceInitialize_Job. With show set,
                    // ShowDialog occupies this thread until the box closes, and WaitOne then
                    // ensures the job has finished before the lists are inspected.
                    this.DeviceInitialize_Event=new AutoResetEvent(false);
                    this.DeviceInitialize_Worker = new BackgroundWorker();
                    this.DeviceInitialize_Worker.DoWork += new DoWorkEventHandler(this.DeviceInitialize_Worker_DoWork);
                    this.DeviceInitialize_Worker.RunWorkerAsync(show);
                    if (show)
                    {
                        DeviceInitialize_InfoProgress.ShowDialog();
                    }
                    this.DeviceInitialize_Event.WaitOne();
                }

                // A null ParaList or GroupList marks a failed download.
                if ((ParaList == null) || (GroupList == null) || ret == false)
                {
                    this.DeviceInitProgress -= new EventHandler(this.DeviceInitialize_InfoProgress.MoveProgress);
                    if (ConnectionType == Device.CommInterfaceType.HESP) (this.PInterface as HespInterface).IsSingleMaster = isSingleMaster;
                    ret = false;
                }
                else
                {
                    // Refreshes the values behind Name and Version. The indexer requires IDs 1, 2
                    // and 3 to be present; the bootloader list always contains them.
                    ParaList[1].ReadFromDevice(); //Name
                    ParaList[2].ReadFromDevice(); //V0
                    ParaList[3].ReadFromDevice(); //V1

                    // These run after the name has been read, because their fallback objects are
                    // tagged with Name.
                    LoadParameterSubstitutionalTexts(); //Ersatztexte laden
                    LoadParameterUserComments();        //Load user comments

                    this.DeviceInitProgress-=new EventHandler(this.DeviceInitialize_InfoProgress.MoveProgress); //Detach InfoBox to DeviceInitProgress delegate
                    Initialized = true;

                    // Only a fresh download is written to the cache, keyed by name and the CRC in
                    // parameter 42.
                    if (ParameterDownloadOmitOn == false) SaveDeviceInitializationFile();

                    if (ConnectionType == Device.CommInterfaceType.HESP)
                    {
                        HespInterface currentInterface = this.PInterface as HespInterface;
                        currentInterface.IsSingleMaster = isSingleMaster;
                    }

                    ret=true;
                }
            }
            return (ret);
        }

        private void DeviceInitialize_InfoProgress_Shown(object sender, EventArgs e)
        {
            // Runs on the UI thread, while DeviceInitialize_Job polls this flag from the worker
            // thread.
            this.InfoProgressShown = true;
        }

        /// <summary>
        /// Prüft ob ein Parameter in der Liste existiert.
        /// </summary>
        /// <param name="ParaID">ID des zu suchenden Parameters</param>
        /// <returns>Boolean</returns>
        public Boolean ParameterExists(ushort ParaID)
        {
            Parameter para;
            if (Parameters.TryGetValue(ParaID, out para))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Exports a definition of the loaded device to a xml file.
        /// </summary>
        /// <param name="filename">path and name of the xml-file where the device should be saved</param>
        public void WriteToFile(String filename)
        {
            try
            {
                // The file is overwritten rather than appended, and it is written with
                // Encoding.Default.
                using (TextWriter textWriter = new StreamWriter(filename, false, Encoding.Default))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(TALTEDEX.Interface.Device));
                    // Parameters carries XmlIgnore and XmlSerializer cannot write a Dictionary, so
                    // the parameters are copied into SerializableParaList, which the serializer
                    // writes through SerializableParameterList.
                    SerializableParaList = new List<SerializableParameter>();
                    foreach (Parameter p in this.ParaList.Values)
                    {
                        SerializableParameter sp = new SerializableParameter();
                        sp.Parameter = p;
                        SerializableParaList.Add(sp);
                    }
                    // The serializer writes the public read/write properties and get-only
                    // collections of this Device, including Groups. Because Name and UserName have
                    // setters they are written too, and reading them may query the device for
                    // values that are still null.
                    serializer.Serialize(textWriter, this);
                    textWriter.Close();
                    Console.WriteLine("File saved:");
                    Console.WriteLine(filename);
                }
            }
            catch (Exception e)
            {
                // Errors are only logged to the console, and callers get no indication of the
                // failure.
                Console.WriteLine("Error while saving file");
                Console.WriteLine(filename);
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Imports a device definitation from a xml file.
        /// </summary>
        /// <param name="filename">path and name of the xml-file where the device should be loaded from</param>
        /// <returns>a device definition or null if reading was not possible</returns>
        public static Device ReadFromFile(String filename)
        {
            try
            {
                // FileMode.Open throws when the file is missing, and the catch turns that into a
                // null result.
                using (FileStream textReader = new FileStream(filename, FileMode.Open))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(TALTEDEX.Interface.Device));
                    TALTEDEX.Interface.Device newDev = (TALTEDEX.Interface.Device)serializer.Deserialize(textReader);

                    // ParaList is rebuilt from the serialized list and keyed by ParaID; if two
                    // entries share an ID, the later one wins.
                    newDev.ParaList = new Dictionary<ushort, Parameter>();
                    foreach (SerializableParameter sp in newDev.SerializableParaList)
                    {
                        Interface.Parameter p = sp.Parameter;
                        p.Device = newDev;
                        newDev.ParaList[p.ParaID] = p;
                    }

                    // Each group's parameter dictionary is filled here by matching GroupID against
                    // every loaded parameter, the same pairing DeviceInitialize_Job makes after a
                    // download.
                    foreach (Group objGroup in newDev.GroupList)
                    {
                        objGroup.Dev = newDev;
                        foreach (Parameter objPara in newDev.ParaList.Values)
                        {
                            if (objPara.GroupID == objGroup.GroupID)
                            {
                                objGroup.Parameters[objPara.ParameterID] = objPara;
                            }
                        }
                    }

                    textReader.Close();
                    // A loaded device starts offline but counts as initialized. Callers can browse
                    // it or adopt its lists, but must assign a live PInterface before reading
                    // values from hardware.
                    newDev.PInterface = new OfflineParaInterface();
                    newDev.Initialized = true;
                    Console.WriteLine("File loaded:");
                    Console.WriteLine(filename);

                    return newDev;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error loading file:");
                Console.WriteLine(filename);
                Console.WriteLine(e.Message);
                return null;
            }
        }

        /// <summary>
        /// Stores the values of all parameters, grouped, into a csv file. 
        /// </summary>
        /// <param name="filename">Path and name of the csv-file where the parameter values should be exported</param>
        public void ExportToFile(String filename)
        {
            // Writes a semicolon-separated text file from cached values only; nothing is read from
            // the device. Parameters whose group is not in Groups are not written.
            using (TextWriter textWriter = new StreamWriter(filename))
            {
                textWriter.WriteLine(Description);
                textWriter.WriteLine(SerialNumber);
                // The timestamp uses the current culture's date format.
                textWriter.WriteLine(DateTime.Now.ToString());
                foreach (Group group in Groups)
                {
                    textWriter.WriteLine();
                    textWriter.WriteLine(group.Name + " [" + group.GroupID.ToString() + "]");
                    textWriter.WriteLine();

                    foreach (Parameter para in group.ParaList.Values)
                    {
                        for (int subIndx = 0; subIndx < para.SubIDCount; subIndx++)
                        {
                            string line = para.ParaID.ToString();
                            // Writes one row per value: e.g. parameter 120 with three values gives
                            // 120 [0], 120 [1] and 120 [2], while a single-value parameter is
                            // written as plain 120.
                            if (para.SubIDCount > 1)
                                line = line + " [" + (subIndx).ToString() + "]";

                            // The columns are ID, name, cached value and data type name.
                            textWriter.WriteLine(line + ";" + para.Bezeichnung + ";" + para[subIndx] + ";" + para.DataType.ToString());
                        }
                    }
                }
            }
            
        }

        /// <summary>
        /// Downloads every parameter description as parallel arrays, one element per parameter,
        /// then joins them into Parameter objects. Reading the parameter count acts as the probe:
        /// if that read throws, the device is treated as a bootloader and the fixed list is
        /// returned.
        /// </summary>
        private Dictionary<ushort, Parameter> ParameterListeInitialisieren()
        {
            try
            {
                Console.WriteLine("ParameterListeInitialisieren");
                Dictionary<ushort, Parameter> liste = new Dictionary<ushort, Parameter>();
                //Lesen AnzahlParameter

                TALTEDEX.Interface.Parameter AnzParaRead = new TALTEDEX.Interface.Parameter(1);
                AnzParaRead.ParaID = 50;
                AnzParaRead.DatenTyp = (ushort)Parameter.DataTypes.TYPE_uint32;

                ushort AnzPara;
                try
                {
                    // The count from parameter 50 is read as a 32-bit value and cast to ushort.
                    AnzPara = (ushort)this.PInterface.ReadFromDevice<UInt32>(AnzParaRead, 0);
                }
                catch
                {
                    return BootloaderParameterListeInitialisieren();
                }

                System.Console.WriteLine("AnzahlParameter={0}", AnzPara);
                // A count of zero yields the bootloader list for CAN, ETH and TUNNEL_CAN
                // connections, and null for every other type, which makes initialization fail.
                if (AnzPara == 0)
                {
                    if (this.ConnectionType == CommInterfaceType.CAN)
                    {
                        return BootloaderParameterListeInitialisieren();
                    }
                    if (this.ConnectionType == CommInterfaceType.ETH)
                    {
                        return BootloaderParameterListeInitialisieren();
                    }
                    if (this.ConnectionType == CommInterfaceType.TUNNEL_CAN)
                    {
                        return BootloaderParameterListeInitialisieren();
                    }
                    return null;
                }

                TALTEDEX.Interface.Parameter ParaIdsRead = new TALTEDEX.Interface.Parameter(AnzPara);
                ParaIdsRead.ParaID = 51;
                ParaIdsRead.DatenTyp = (ushort)Parameter.DataTypes.TYPE_uint16;
                // IDs come from parameter 51, one per parameter in the device's order. That order
                // defines index i for every array read below.
                ushort[] ParaIds = this.PInterface.ReadFromDevice<ushort>(ParaIdsRead);
                System.Console.WriteLine("ParaIds={0}", ParaIds.Length);

                TALTEDEX.Interface.Parameter StrAccessIdx = new TALTEDEX.Interface.Parameter(AnzPara);
                StrAccessIdx.ParaID = 67;
                StrAccessIdx.DatenTyp = (ushort)Parameter.DataTypes.TYPE_uint32;
                // Writing 0 to parameter 67 selects the first page of the string tables before any
                // of them is read.
                this.PInterface.WriteToDevice<UInt32>(StrAccessIdx, 0, 0);

                System.Console.WriteLine("PARA_StrAccessIdx");
                ParameterInfoLesenProgressEventArg infoArg = new ParameterInfoLesenProgressEventArg();
                // Progress uses a fixed 0 to 100 scale: 5 and 10 here, then stage offsets 10, 20,
                // 30 and 40 plus block*50/blocks during the string pages, then 70, 75 and 80, and
                // finally 80 to 100 in the per-parameter loop.
                infoArg.Value = 5;
                infoArg.Maximum = 100;
                if (DeviceInitProgress != null) this.DeviceInitProgress(this, infoArg);

                TALTEDEX.Interface.Parameter GroupIdsRead = new TALTEDEX.Interface.Parameter(AnzPara);
                GroupIdsRead.ParaID = 52;
                GroupIdsRead.DatenTyp = (ushort)Parameter.DataTypes.TYPE_uint16;
                ushort[] groupIds = this.PInterface.ReadFromDevice<UInt16>(GroupIdsRead);

                infoArg = new ParameterInfoLesenProgressEventArg();
                infoArg.Value = 10;
                infoArg.Maximum = 100;
                if (DeviceInitProgress != null) this.DeviceInitProgress(this, infoArg);

                // Names, descriptions and formats are filled page by page, so entries of a page
                // the device does not deliver stay null.
                String[] names = new String[AnzPara];
                String[] descriptions = new String[AnzPara];
                String[] formats = new String[AnzPara];

                ushort paraCounter = AnzPara;
                ushort subPara = AnzPara;
                // Strings are fetched in pages of 256: e.g. 600 parameters give (600+255)/256 = 3
                // pages holding 256, 256 and 88 entries, and page 2 fills indices 512 to 599.
                int blocks = (AnzPara + 255) / 256;
                for (int block = 0; block < blocks; block++)
                {
                    // Write page select parameter
                    this.PInterface.WriteToDevice<UInt32>(StrAccessIdx, 0, (uint)block);

                    // subPara is the size of the current page: the remaining count, capped at 256.
                    subPara = paraCounter > 256 ? (ushort)256 : paraCounter;

                    infoArg = new ParameterInfoLesenProgressEventArg();
                    // With 3 pages, page 1 reports 10 + 50/3 = 26 here, because integer division
                    // truncates.
                    infoArg.Value = (10 + block * 50 / blocks);
                    infoArg.Maximum = 100;
                    if (DeviceInitProgress != null) this.DeviceInitProgress(this, infoArg);
                    TALTEDEX.Interface.Parameter NamesRead = new TALTEDEX.Interface.Parameter(subPara);
                    NamesRead.ParaID = 53;
                    NamesRead.DatenTyp = (ushort)Parameter.DataTypes.TYPE_string;
                    string[] tmpNames = this.PInterface.ReadFromDevice<string>(NamesRead);
                    if (tmpNames == null)
                    {
                        Console.WriteLine("Fehler: Names null");
                    }
                    else
                    {
                        int nameCount = tmpNames.Length;
                        // A longer answer is cut to the page size so it cannot spill into the next
                        // page's indices. A shorter answer leaves the tail of the page null.
                        if (nameCount > subPara)
                            nameCount = subPara;
                        else if (nameCount < subPara) { }
                        for (int i = 0; i < nameCount; i++)
                            names[block * 256 + i] = tmpNames[i];
                    }

                    infoArg = new ParameterInfoLesenProgressEventArg();
                    infoArg.Value = (20 + block * 50 / blocks);
                    infoArg.Maximum = 100;
                    if (DeviceInitProgress != null) this.DeviceInitProgress(this, infoArg);
                    TALTEDEX.Interface.Parameter DescriptionsRead = new TALTEDEX.Interface.Parameter(subPara);
                    DescriptionsRead.ParaID = 54;
                    DescriptionsRead.DatenTyp = (ushort)Parameter.DataTypes.TYPE_string;
                    string[] tmpDesc = this.PInterface.ReadFromDevice<string>(DescriptionsRead);
                    if (tmpDesc == null)
                    {
                        Console.WriteLine("Fehler: Descriptions null");
                    }
                    else
                    {
                        int descCount = tmpDesc.Length;
                        if (descCount > subPara)
                            descCount = subPara;
                        else if (descCount < subPara) { }
                        for (int i = 0; i < descCount; i++)
                            descriptions[block * 256 + i] = tmpDesc[i];
                    }

                    infoArg = new ParameterInfoLesenProgressEventArg();
                    infoArg.Value = (30 + block * 50 / blocks);
                    infoArg.Maximum = 100;
                    if (DeviceInitProgress != null) this.DeviceInitProgress(this, infoArg);
                    TALTEDEX.Interface.Parameter FormatsRead = new TALTEDEX.Interface.Parameter(subPara);
                    FormatsRead.ParaID = 55;
                    FormatsRead.DatenTyp = (ushort)Parameter.DataTypes.TYPE_string;
                    string[] tmpFormats = this.PInterface.ReadFromDevice<string>(FormatsRead);
                    if (tmpFormats == null)
                    {
                        Console.WriteLine("Fehler: Formats null");
                    }
                    else
                    {
                        int formatCount = tmpFormats.Length;
                        if (formatCount > subPara)
                            formatCount = subPara;
                        else if (formatCount < subPara) { }
                        for (int i = 0; i < formatCount; i++)
                            formats[block * 256 + i] = tmpFormats[i];
                    }

                    // Remaining count for the next page; after the last page this value is not
                    // used again.
                    paraCounter -= 256;

                    infoArg = new ParameterInfoLesenProgressEventArg();
                    infoArg.Value = (40 + block * 50 / blocks);
                    infoArg.Maximum = 100;
                    if (DeviceInitProgress != null) this.DeviceInitProgress(this, infoArg);
                }

                TALTEDEX.Interface.Parameter AccessRead = new TALTEDEX.Interface.Parameter(AnzPara);
                AccessRead.ParaID = 56;
                AccessRead.DatenTyp = (ushort)Parameter.DataTypes.TYPE_uint16;
                // Access codes, data types and value counts (parameters 56, 57 and 58) are each
                // read in a single request without paging.
                ushort[] accesss = this.PInterface.ReadFromDevice<UInt16>(AccessRead);
                System.Console.WriteLine("Access={0}", accesss.Length);
                if (DeviceInitProgress != null)
                {
                    infoArg = new ParameterInfoLesenProgressEventArg();
                    infoArg.Value = 70;
                    infoArg.Maximum = 100;
                    DeviceInitProgress(this, infoArg);
                }

                TALTEDEX.Interface.Parameter TypesRead = new TALTEDEX.Interface.Parameter(AnzPara);
                TypesRead.ParaID = 57;
                TypesRead.DatenTyp = (ushort)Parameter.DataTypes.TYPE_uint16;
                ushort[] types = this.PInterface.ReadFromDevice<UInt16>(TypesRead);
                if (DeviceInitProgress != null)
                {
                    infoArg = new ParameterInfoLesenProgressEventArg();
                    infoArg.Value = 75;
                    infoArg.Maximum = 100;
                    DeviceInitProgress(this, infoArg);
                }

                TALTEDEX.Interface.Parameter subsRead = new TALTEDEX.Interface.Parameter(AnzPara);
                subsRead.ParaID = 58;
                subsRead.DatenTyp = (ushort)Parameter.DataTypes.TYPE_uint16;
                ushort[] subs = this.PInterface.ReadFromDevice<UInt16>(subsRead);
                if (DeviceInitProgress != null)
                {
                    infoArg = new ParameterInfoLesenProgressEventArg();
                    infoArg.Value = 80;
                    infoArg.Maximum = 100;
                    DeviceInitProgress(this, infoArg);
                }

                for (int i = 0; i < AnzPara; i++)
                {
                    // IDs 50 to 67, the range that holds the description tables read by this
                    // method, are not added to the list, and neither are parameters of boolean
                    // type.
                    if (ParaIds[i] >= 50 && ParaIds[i] <= 67) continue;
                    if (types[i] == (ushort)Parameter.DataTypes.TYPE_boolean) continue;

                    // The value count from parameter 58 sizes the new parameter and is also stored
                    // in AnzahlWerte.
                    Parameter para = new TALTEDEX.Interface.Parameter(subs[i]);
                    para.ParaID = ParaIds[i];
                    para.GruppenID = groupIds[i];
                    para.Bezeichnung = names[i];
                    para.Beschreibung = descriptions[i];
                    para.Einheit = formats[i];
                    para.Access = accesss[i];
                    para.DatenTyp = types[i];
                    para.AnzahlWerte = subs[i];

                    // Each non-string parameter gets limits. Its ID is written as a float to
                    // element 0 of parameter 66 (e.g. 120.0 for ID 120), and of the floats read
                    // back, indices 1 to 3 carry minimum, maximum and default, converted with
                    // Generic.ObjectFromFloat32. This costs one write and one read per parameter.
                    if (para.DataType != Parameter.DataTypes.TYPE_string)
                    {
                        // Get MINIMUM / MAXIMUM / DEFAULT
                        Parameter currentOptionsParameter = new Parameter(4);
                        currentOptionsParameter.ParaID = 66;
                        currentOptionsParameter.DatenTyp = (ushort)Parameter.DataTypes.TYPE_float32;
                        this.PInterface.WriteToDevice<Single>(currentOptionsParameter, 0, Convert.ToSingle(para.ParaID));
                        float[] currentOptionsResult = this.PInterface.ReadFromDevice<Single>(currentOptionsParameter);
                        // When three or fewer values come back, the limits are left unset.
                        if (currentOptionsResult.Length > 3)
                        {
                            para._MinValue = Generic.ObjectFromFloat32(para, currentOptionsResult[1]);
                            para._MaxValue = Generic.ObjectFromFloat32(para, currentOptionsResult[2]);
                            para._DefaultValue = Generic.ObjectFromFloat32(para, currentOptionsResult[3]);
                        }
                    }

                    // A duplicate ID in parameter 51 replaces the earlier entry.
                    liste[ParaIds[i]] = para;

                    infoArg = new ParameterInfoLesenProgressEventArg();
                    // e.g. with 600 parameters, i = 300 reports 80 + 6000/600 = 90.
                    infoArg.Value = 80 + i * 20/AnzPara;
                    infoArg.Maximum = 100;
                    if (DeviceInitProgress != null) this.DeviceInitProgress(this, infoArg);
                }
                return liste;
            }
            catch
            {
            }
            // Any exception after the count has been read, including one from an array shorter
            // than the count, ends here. The method then returns null rather than a partial list.
            return null;
        }

        /// <summary>
        /// Liest alle verfügbaren Gruppen eines Gerätes ein.
        /// Dazu wird der Anzahl Gruppen Parameter mit ParaID=PARA_Gruppeanzahl
        /// gelesen und dann nacheinender die Gruppenattribute GruppenID,
        /// ParaGruppeID (enthält die GruppenID der Höher liegenden Gruppe)
        /// und Gruppenname zu lesen.
        /// Die daraus ermittelte Gruppeninformation wird der Liste hinzugefügt.
        /// </summary>
        /// <returns>Die Liste mit allen Gruppen.</returns>
        public List<Group> GruppenListeInitialisieren()
        {
            List<Group> liste = new List<Group>();

            //Lesen AnzahlGruppenwerte
            TALTEDEX.Interface.Parameter StrAccessIdx = new TALTEDEX.Interface.Parameter(1);
            StrAccessIdx.ParaID = 67;
            StrAccessIdx.DatenTyp = (ushort)Parameter.DataTypes.TYPE_uint32;
            // With this parameter the download parameter list will be selected
            this.PInterface.WriteToDevice<UInt32>(StrAccessIdx, 0, 0);

            Parameter anzahlRead = new Parameter(1);
            anzahlRead.ParaID = 62;
            anzahlRead.DatenTyp = (ushort)Parameter.DataTypes.TYPE_uint32;

            UInt16 Anzahl;
            try
            {
                // Reading the group count from parameter 62 acts as the bootloader probe; an
                // exception selects the fixed bootloader groups.
                Anzahl = (UInt16)this.PInterface.ReadFromDevice<UInt32>(anzahlRead, 0);
            }
            catch
            {
                return BootloaderGruppenInitialisieren();
            }

            // Zero groups follows the same connection-type rule as a zero parameter count:
            // bootloader groups for CAN, ETH and TUNNEL_CAN, null otherwise.
            if (Anzahl == 0)
            {
                if (this.ConnectionType == CommInterfaceType.CAN)
                {
                    return BootloaderGruppenInitialisieren();
                }
                if (this.ConnectionType == CommInterfaceType.ETH)
                {
                    return BootloaderGruppenInitialisieren();
                }
                if (this.ConnectionType == CommInterfaceType.TUNNEL_CAN)
                {
                    return BootloaderGruppenInitialisieren();
                }
                return null;
            }

            //Lesen GruppenIDs
            Parameter gruppenIDsRead = new Parameter(Anzahl);
            gruppenIDsRead.ParaID = 63;
            gruppenIDsRead.DatenTyp = (ushort)Parameter.DataTypes.TYPE_uint16;
            // Group IDs, parent IDs and names come from parameters 63, 64 and 65 as parallel
            // arrays without paging, so index i of each array describes the same group.
            UInt16[] gruppenIDs = this.PInterface.ReadFromDevice<UInt16>(gruppenIDsRead);

            //Lesen ParentGruppenIDs
            Parameter parentGruppenIDsRead = new Parameter(Anzahl);
            parentGruppenIDsRead.ParaID = 64;
            parentGruppenIDsRead.DatenTyp = (ushort)Parameter.DataTypes.TYPE_uint16;
            UInt16[] parentGruppenIDs = this.PInterface.ReadFromDevice<UInt16>(parentGruppenIDsRead);

            //Lesen GruppenNamen
            Parameter namenRead = new Parameter(Anzahl);
            namenRead.ParaID = 65;
            namenRead.DatenTyp = (ushort)Parameter.DataTypes.TYPE_string;
            String[] namen = this.PInterface.ReadFromDevice<String>(namenRead);

            //Jetzt die Gruppenliste zusammenbauen
            for (int i = 0; i < Anzahl; i++)
            {
                // Each array must hold at least Anzahl elements. A shorter one throws
                // IndexOutOfRangeException, which DeviceInitialize_Job turns into a null
                // GroupList.
                Group gruppe = new Group();
                gruppe.GroupID = gruppenIDs[i];
                gruppe.ParentGroupID = parentGruppenIDs[i];
                gruppe.Name = namen[i];
                liste.Add(gruppe);
            }
            
            return liste;
        }
        
        /// <summary>
        /// Fixed description list used when the device reports no parameter table. It contains IDs
        /// 1, 2, 3 and 42, which DeviceInitialize and SaveDeviceInitializationFile access by
        /// indexer, and its GruppenID values 1, 101 and 102 match BootloaderGruppenInitialisieren,
        /// so every entry lands in a group. The constructor argument is the value count, e.g. 128
        /// for Mem.
        /// </summary>
        private Dictionary<ushort, Parameter> BootloaderParameterListeInitialisieren()
        {
            Dictionary<ushort, Parameter> liste = new Dictionary<ushort, Parameter>();
            
            TALTEDEX.Interface.Parameter parameter;
            
            parameter = new TALTEDEX.Interface.Parameter(1);
            parameter.ParaID = 1;
            parameter.DatenTyp = (ushort)Parameter.DataTypes.TYPE_string;
            parameter.Bezeichnung = "Identification";
            parameter.Beschreibung = "-";
            parameter.Einheit = "{0}";
			parameter.GruppenID = 1;
            liste[parameter.ParaID] = parameter;

            parameter = new TALTEDEX.Interface.Parameter(1);
            parameter.ParaID = 2;
            parameter.DatenTyp = (ushort)Parameter.DataTypes.TYPE_uint8;
            parameter.Bezeichnung = "V0";
            parameter.Beschreibung = "-";
            parameter.Einheit = "{0}";
			parameter.GruppenID = 1;
            liste[parameter.ParaID] = parameter;

            parameter = new TALTEDEX.Interface.Parameter(1);
            parameter.ParaID = 3;
            parameter.DatenTyp = (ushort)Parameter.DataTypes.TYPE_uint8;
            parameter.Bezeichnung = "V1";
            parameter.Beschreibung = "-";
            parameter.Einheit = "{0}";
			parameter.GruppenID = 1;
            liste[parameter.ParaID] = parameter;

            parameter = new TALTEDEX.Interface.Parameter(1);
            parameter.ParaID = 33;
            parameter.DatenTyp = (ushort)Parameter.DataTypes.TYPE_uint32;
            parameter.Bezeichnung = "FlashCmd";
            parameter.Beschreibung = "-";
            parameter.Einheit = "0x{0:X8}";
			parameter.GruppenID = 1;
            parameter.Access = 8;
            liste[parameter.ParaID] = parameter;

            parameter = new TALTEDEX.Interface.Parameter(128);
            parameter.ParaID = 34;
            parameter.DatenTyp = (ushort)Parameter.DataTypes.TYPE_uint32;
            parameter.Bezeichnung = "Mem";
            parameter.Beschreibung = "-";
            parameter.Einheit = "0x{0:X8}";
            parameter.GruppenID = 1;
            liste[parameter.ParaID] = parameter;

            parameter = new TALTEDEX.Interface.Parameter(2);
            parameter.ParaID = 30;
            parameter.DatenTyp = (ushort)Parameter.DataTypes.TYPE_uint32;
            parameter.Bezeichnung = "StartAdr";
            parameter.Beschreibung = "-";
            parameter.Einheit = "0x{0:X8}";
			parameter.GruppenID = 1;
            liste[parameter.ParaID] = parameter;

            parameter = new TALTEDEX.Interface.Parameter(6);
            parameter.ParaID = 31;
            parameter.DatenTyp = (ushort)Parameter.DataTypes.TYPE_uint8;
            parameter.Bezeichnung = "MacAdr";
            parameter.Beschreibung = "Individual Device Mac Adr";
            parameter.Einheit = "{0:X2}";
            // Group 101 collects the hardware identification entries and group 102 the firmware
            // entries, matching the names given in BootloaderGruppenInitialisieren.
            parameter.GruppenID = 101;
            parameter.Access = 255;
            liste[parameter.ParaID] = parameter;

            parameter = new TALTEDEX.Interface.Parameter(4);
            parameter.ParaID = 32;
            parameter.DatenTyp = (ushort)Parameter.DataTypes.TYPE_uint8;
            parameter.Bezeichnung = "IpAdr";
            parameter.Beschreibung = "Aktuelle Ip Adresse";
            parameter.Einheit = "{0}";
			parameter.GruppenID = 1;
            liste[parameter.ParaID] = parameter;

            parameter = new TALTEDEX.Interface.Parameter(1);
            parameter.ParaID = 35;
            parameter.DatenTyp = (ushort)Parameter.DataTypes.TYPE_uint32;
            parameter.Bezeichnung = "ProductId";
            parameter.Beschreibung = "-";
            parameter.Einheit = "0x{0:X8}";
            parameter.GruppenID = 101;
            parameter.Access = 255;
            liste[parameter.ParaID] = parameter;

            parameter = new TALTEDEX.Interface.Parameter(1);
            parameter.ParaID = 36;
            parameter.DatenTyp = (ushort)Parameter.DataTypes.TYPE_uint32;
            parameter.Bezeichnung = "HardwareId";
            parameter.Beschreibung = "-";
            parameter.Einheit = "0x{0:X8}";
            parameter.GruppenID = 101;
            parameter.Access = 255;
            liste[parameter.ParaID] = parameter;

            parameter = new TALTEDEX.Interface.Parameter(2);
            parameter.ParaID = 37;
            parameter.DatenTyp = (ushort)Parameter.DataTypes.TYPE_uint32;
            parameter.Bezeichnung = "DeviceGUID";
            parameter.Beschreibung = "-";
            parameter.Einheit = "0x{0:X8}";
            parameter.GruppenID = 101;
            parameter.Access = 255;
            liste[parameter.ParaID] = parameter;

            parameter = new TALTEDEX.Interface.Parameter(1);
            parameter.ParaID = 38;
            parameter.DatenTyp = (ushort)Parameter.DataTypes.TYPE_string;
            parameter.Bezeichnung = "DeviceSerial";
            parameter.Beschreibung = "-";
            parameter.Einheit = "{0}";
            parameter.GruppenID = 101;
            parameter.Access = 255;
            liste[parameter.ParaID] = parameter;

            parameter = new TALTEDEX.Interface.Parameter(1);
            parameter.ParaID = 39;
            parameter.DatenTyp = (ushort)Parameter.DataTypes.TYPE_string;
            parameter.Bezeichnung = "FirmwareIdentification";
            parameter.Beschreibung = "-";
            parameter.Einheit = "{0}";
			parameter.GruppenID = 102;
            liste[parameter.ParaID] = parameter;

            parameter = new TALTEDEX.Interface.Parameter(1);
            parameter.ParaID = 40;
            parameter.DatenTyp = (ushort)Parameter.DataTypes.TYPE_uint32;
            parameter.Bezeichnung = "FirmwareV0";
            parameter.Beschreibung = "-";
            parameter.Einheit = "{0}";
			parameter.GruppenID = 102;
            liste[parameter.ParaID] = parameter;

            parameter = new TALTEDEX.Interface.Parameter(1);
            parameter.ParaID = 41;
            parameter.DatenTyp = (ushort)Parameter.DataTypes.TYPE_uint32;
            parameter.Bezeichnung = "FirmwareV1";
            parameter.Beschreibung = "-";
            parameter.Einheit = "{0}";
			parameter.GruppenID = 102;
            liste[parameter.ParaID] = parameter;

            parameter = new TALTEDEX.Interface.Parameter(1);
            parameter.ParaID = 42;
            parameter.DatenTyp = (ushort)Parameter.DataTypes.TYPE_uint32;
            parameter.Bezeichnung = "FirmwareCRC";
            parameter.Beschreibung = "-";
            parameter.Einheit = "0x{0:X8}";
			parameter.GruppenID = 102;
            liste[parameter.ParaID] = parameter;

            parameter = new TALTEDEX.Interface.Parameter(1);
            parameter.ParaID = 43;
            parameter.DatenTyp = (ushort)Parameter.DataTypes.TYPE_uint32;
            parameter.Bezeichnung = "FirmwareSize";
            parameter.Beschreibung = "-";
            parameter.Einheit = "{0}";
			parameter.GruppenID = 102;
            liste[parameter.ParaID] = parameter;

            parameter = new TALTEDEX.Interface.Parameter(1);
            parameter.ParaID = 44;
            parameter.DatenTyp = (ushort)Parameter.DataTypes.TYPE_uint32;
            parameter.Bezeichnung = "FirmwareUpdateTime";
            parameter.Beschreibung = "-";
            parameter.Einheit = "0x{0:X8}";
			parameter.GruppenID = 102;
            liste[parameter.ParaID] = parameter;

            parameter = new TALTEDEX.Interface.Parameter(2);
            parameter.ParaID = 27;
            parameter.DatenTyp = (ushort)Parameter.DataTypes.TYPE_uint32;
            parameter.Bezeichnung = "DeviceCRC";
            parameter.Beschreibung = "-";
            parameter.Einheit = "{0}";
			parameter.GruppenID = 1;
            liste[parameter.ParaID] = parameter;

            parameter = new TALTEDEX.Interface.Parameter(1);
            parameter.ParaID = 45;
            parameter.DatenTyp = (ushort)Parameter.DataTypes.TYPE_uint32;
            parameter.Bezeichnung = "ProductIdBegin";
            parameter.Beschreibung = "-";
            parameter.Einheit = "{0}";
			parameter.GruppenID = 1;
            liste[parameter.ParaID] = parameter;

            parameter = new TALTEDEX.Interface.Parameter(1);
            parameter.ParaID = 46;
            parameter.DatenTyp = (ushort)Parameter.DataTypes.TYPE_uint32;
            parameter.Bezeichnung = "ProductIdEnd";
            parameter.Beschreibung = "-";
            parameter.Einheit = "{0}";
			parameter.GruppenID = 1;
            liste[parameter.ParaID] = parameter;

            parameter = new TALTEDEX.Interface.Parameter(1);
            parameter.ParaID = 47;
            parameter.DatenTyp = (ushort)Parameter.DataTypes.TYPE_uint32;
            parameter.Bezeichnung = "DeviceHardwareVersionBegin";
            parameter.Beschreibung = "-";
            parameter.Einheit = "{0}";
			parameter.GruppenID = 1;
            liste[parameter.ParaID] = parameter;

            parameter = new TALTEDEX.Interface.Parameter(1);
            parameter.ParaID = 48;
            parameter.DatenTyp = (ushort)Parameter.DataTypes.TYPE_uint32;
            parameter.Bezeichnung = "DeviceHardwareVersionEnd";
            parameter.Beschreibung = "-";
            parameter.Einheit = "{0}";
			parameter.GruppenID = 1;
            liste[parameter.ParaID] = parameter;

            parameter = new TALTEDEX.Interface.Parameter(1);
            parameter.ParaID = 49;
            parameter.DatenTyp = (ushort)Parameter.DataTypes.TYPE_string;
            parameter.Bezeichnung = "DeviceSerialNumbers";
            parameter.Beschreibung = "-";
            parameter.Einheit = "{0}";
			parameter.GruppenID = 1;
            parameter.Access = 255;
            liste[parameter.ParaID] = parameter;

            return liste;
        }

        /// <summary>
        /// Three fixed groups: System (ID 1) as the root with parent 0, and groups 101 and 102 as
        /// its children.
        /// </summary>
        private List<Group> BootloaderGruppenInitialisieren()
        {
            List<Group> liste = new List<Group>();

            Group gruppe = new Group();
            gruppe.GroupID = 1;
            gruppe.ParentGroupID = 0;
            gruppe.Name = "System";
            liste.Add(gruppe);

            gruppe = new Group();
            gruppe.GroupID = 101;
            gruppe.ParentGroupID = 1;
            gruppe.Name = "Hardware information";
            liste.Add(gruppe);

            gruppe = new Group();
            gruppe.GroupID = 102;
            gruppe.ParentGroupID = 1;
            gruppe.Name = "Firmware information";
            liste.Add(gruppe);

            return liste;
        }
        
        /// <summary>
        /// Loads substitution texts for this device. If none are found, an empty set tagged with
        /// the current Name is used, so SubstitutionalTexts is not null after this call; the result
        /// is always true.
        /// </summary>
        private Boolean LoadParameterSubstitutionalTexts()
        {
            _SubstitutionalTexts = Wertersatztexte.LadeWertersatztexte(this);
            if (_SubstitutionalTexts == null)
            {
                _SubstitutionalTexts = new Wertersatztexte();
                _SubstitutionalTexts.DeviceName = this.Name;
            }
            return (true);
        }

        /// <summary>
        /// Same pattern for user comments: either the loaded set or an empty one tagged with Name,
        /// and always true.
        /// </summary>
        private Boolean LoadParameterUserComments()
        {
            _ParameterUserComments = ParameterUserComment.LadeParameterUserComments(this);
            if (_ParameterUserComments == null)
            {
                _ParameterUserComments = new ParameterUserComment();
                _ParameterUserComments.DeviceName = this.Name;
            }
            return (true);
        }
        /// <summary>
        /// Terminiert eine Verbindung
        /// </summary>
        /// <returns>Immer true</returns>
        public bool Disconnect()
        {
            if (ConnectionType == CommInterfaceType.ETH)
            {
                // The cast cannot yield null here, because ConnectionType reports ETH only for
                // that exact type. Interfaces other than ETH and ENTANGLED are left open by this
                // method.
                EthernetParaInterface paraInterface = (this.PInterface) as EthernetParaInterface;
                paraInterface.Disconnect();
            }
            if (ConnectionType == CommInterfaceType.ENTANGLED)
            {
                EntangledTunneInterface paraInterface = (this.PInterface) as EntangledTunneInterface;
                paraInterface.Disconnect();
            }
            return true;
        }

        #endregion METHODS

        #region EVENTS

        /// <summary>
        /// Event welches beim Hochladen aller Geräte-Parameter gesendet wird.
        /// </summary>
        public event EventHandler DeviceInitProgress;
        /// <summary>
        /// Delegat für Hochladen aller Geräte-Parameter
        /// </summary>
        private delegate void DeviceInitialize_Delegate(object sender, ParameterInfoLesenProgressEventArg arg);

        /// <summary>
        /// Delegat für Hochladen alle Geräte-Parameter
        /// </summary>
        private delegate void ReadAllParameterValues_Delegate(object sender, ParameterInfoLesenProgressEventArg arg);
        #endregion
    }
}
