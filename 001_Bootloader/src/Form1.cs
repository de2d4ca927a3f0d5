using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.IO;
using System.IO.Compression;
using KwlInbetriebnahme.Generic;

using TALTEDEX.Interface;
using TALTEDEX.Bootloader;

namespace KWL_Update
{
    public partial class Form1 : Form
    {
        #region variables
        /// <summary>
        /// Selects the panel in ShowPanels and the action in OnGuiStateNext and OnGuiStateBack.
        /// ShowMessageError always forces it to GUI_STATE_ERROR.
        /// </summary>
        private GUI_States_e GUI_State = GUI_States_e.GUI_STATE_INTRO;
        /// <summary>
        /// The current update step. BG_Worker_UpdateProcess_DoWork runs exactly one step,
        /// RunWorkerCompleted picks the next one, and the three restart steps hand over to
        /// DeviceConnectTimer, which picks the step after the reconnect.
        /// </summary>
        private UpdateProcessInfo_e UpdateState = UpdateProcessInfo_e.UPDATE_PROCESS_START;
        private String UpdateImageFileName;
        /// <summary>
        /// Replaced on every successful ConnectToDeviceUSB; all parameter access during the update
        /// goes through whichever device was found last.
        /// </summary>
        private Device updateDevice = new Device();

        // GUI Panels
        private IntroPanel PanelIntro = new IntroPanel();
        private ErrorPanel PanelError = new ErrorPanel ();
        private InfoPanel  PanelInfo = new InfoPanel ();
        private FileOpenPanel PanelFileOpen = new FileOpenPanel ();
        private UpdateProcessPanel PanelUpdateProcess = new UpdateProcessPanel ();
        private UpdateSummayPanel PanelSummary = new UpdateSummayPanel ();

        // TALTEDEX Interface
        private TALTEDEXParaInterface ParaIfc = new TALTEDEXParaInterface ();
        private Bootloader myBootloader = new Bootloader ();

        
        // detect statements
        private bool FirmwareFileLoaded             = false;
        /// <summary>
        /// Set only when the bootloader description matched. It makes UpdateProcessStart skip the
        /// parameter backup and the bootloader start, and it skips both serial checks in
        /// OnGuiStateNext.
        /// </summary>
        private bool DeviceInBooloaderMode          = false;
        private bool DeviceConnected                = false;

        /// <summary>
        /// MyDeviceInfo is refreshed on every reconnect. OldDeviceInfo is a snapshot from before
        /// flashing. UpdateInfo comes from the package header. The summary shows OldDeviceInfo
        /// against MyDeviceInfo.
        /// </summary>
        private Device_Info MyDeviceInfo    = new Device_Info();
        private Device_Info OldDeviceInfo   = new Device_Info();
        private Device_Info UpdateInfo      = new Device_Info();


        // used for device connect
        private System.Windows.Forms.Timer DeviceConnectTimer = new System.Windows.Forms.Timer ();

        // CRC Funktion
        const uint CRC32POLYREV = 0xEDB88320;

        // File List
        private List<ApplicationFile> FileList = new List<ApplicationFile> ();

        // Translation Manager
        private TranslationManager TextTranslator = new TranslationManager ();


        private bool IsValidFirmwareInfo = true;

        
        // progress bar
        ShowOverallProgressEvent ShowOverallProgressEvt;
        /// <summary>
        /// Shared by all steps: Maximum is set when the package is loaded, and Value only grows, by
        /// 1000 per step, 1 per firmware chunk and FileSize per application file.
        /// </summary>
        ParameterInfoLesenProgressEventArg OverallArg = new ParameterInfoLesenProgressEventArg ();

        #endregion
        // constructor
        public Form1()
        {
            InitializeComponent();
            
            this.Text = "KWL " + TextTranslator.GetString ("Update");
            ShowOverallProgressEvt = new ShowOverallProgressEvent(ShowOverallProgress);

            // intro
            PanelIntro.OnSelectionNext += new EventHandler(this.OnGuiStateNext);
            PanelIntro.OnSelectionBack += new EventHandler(this.OnGuiStateBack);

            // info
            PanelInfo.OnSelectionNext += new EventHandler(this.OnGuiStateNext);
            PanelInfo.OnSelectionBack += new EventHandler(this.OnGuiStateBack);

            // file open
            PanelFileOpen.OnSelectionNext += new EventHandler(this.OnGuiStateNext);
            PanelFileOpen.OnSelectionBack += new EventHandler(this.OnGuiStateBack);

            // error panel
            PanelError.OnSelectionNext += new EventHandler(this.OnGuiStateNext);
            PanelError.OnSelectionBack += new EventHandler(this.OnGuiStateBack);

            // timer creation

            DeviceConnectTimer.Tick += OnDeviceConnectTimer;
            // The timer stops itself on each tick and is restarted only when no device was found,
            // so ticks never overlap a running connect or update step.
            DeviceConnectTimer.Interval = 1000;
            
            ShowPanels();

            // create data folder
            String UserProfilePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // Parameter backups are written here as "<guid0>_<guid1>.xml", and later reads of the
            // backup rebuild the same path.
            UserProfilePath = Path.Combine (UserProfilePath, "HERMESelectronic");
            if (System.IO.Directory.Exists(UserProfilePath) == false)
            {
                System.IO.Directory.CreateDirectory(UserProfilePath);
            }
        }

        #region GUI functions
        /// <summary>
        /// Only the panel for the current GUI_State is placed in splitContainer2.Panel1; the
        /// previous one is removed by Controls.Clear.
        /// </summary>
        private void ShowPanels()
        {
            switch (GUI_State)
            {

                case GUI_States_e.GUI_STATE_INTRO:
                    ShowPanelIntro();
                break;
                case GUI_States_e.GUI_STATE_INFO:
                    ShowPanelInfo();
                break;
                case GUI_States_e.GUI_STATE_FILE_OPEN_DIALOG:
                    ShowPanelFileOpenDialog();
                break;
                case GUI_States_e.GUI_STATE_UPDATE_PROCESS:
                    ShowPanelUpdateProcess();
                    break;
                case GUI_States_e.GUI_STATE_SUMMARY:
                    ShowPanelSummary();
                    break;
                case GUI_States_e.GUI_STATE_ERROR:
                    ShowPanelError();
                    break;
            }
        }
        private void ShowPanelIntro()
        {
            splitContainer2.Panel1.Controls.Clear();
            splitContainer2.Panel1.Controls.Add(PanelIntro);
            splitContainer2.Panel1.Show();
            splitContainer2.Update();
            PanelIntro.CreateView();
            PanelIntro.ResizeToFit();

        }
        private void ShowPanelInfo()
        {
            splitContainer2.Panel1.Controls.Clear();
            splitContainer2.Panel1.Controls.Add(PanelInfo);
            splitContainer2.Panel1.Show();
            splitContainer2.Update();
            PanelInfo.CreateView(MyDeviceInfo);
            PanelInfo.ResizeToFit();
        }
        private void ShowPanelFileOpenDialog()
        {
            splitContainer2.Panel1.Controls.Clear();
            splitContainer2.Panel1.Controls.Add(PanelFileOpen);
            splitContainer2.Panel1.Show();
            splitContainer2.Update();
            PanelFileOpen.CreateView(MyDeviceInfo, UpdateInfo);
            PanelFileOpen.ResizeToFit();
        }
        private void ShowPanelUpdateProcess()
        {
            splitContainer2.Panel1.Controls.Clear();
            splitContainer2.Panel1.Controls.Add(PanelUpdateProcess);
            splitContainer2.Panel1.Show();
            splitContainer2.Update();
            PanelUpdateProcess.ResizeToFit();
        }
        private void ShowPanelSummary()
        {
            splitContainer2.Panel1.Controls.Clear();
            splitContainer2.Panel1.Controls.Add(PanelSummary);
            splitContainer2.Panel1.Show();
            PanelSummary.CreateView(OldDeviceInfo, MyDeviceInfo);
            splitContainer2.Update();
            PanelSummary.ResizeToFit();
        }
        private void ShowPanelError()
        {
            splitContainer2.Panel1.Controls.Clear();
            splitContainer2.Panel1.Controls.Add(PanelError);
            splitContainer2.Panel1.Show();
            splitContainer2.Update();
            PanelError.CreateView();
            PanelError.ResizeToFit();
        }

        private void ResizeToFit(object sender, EventArgs e)
        {
            switch (GUI_State)
            {

                case GUI_States_e.GUI_STATE_INTRO:
                    if (PanelIntro != null)
                        PanelIntro.ResizeToFit ();
                    break;
                case GUI_States_e.GUI_STATE_INFO:
                    if (PanelInfo != null)
                        PanelInfo.ResizeToFit();
                    break;
                case GUI_States_e.GUI_STATE_FILE_OPEN_DIALOG:
                    if (PanelFileOpen != null)
                        PanelFileOpen.ResizeToFit();
                    break;
                case GUI_States_e.GUI_STATE_UPDATE_PROCESS:
                    if (PanelUpdateProcess != null)
                        PanelUpdateProcess.ResizeToFit();
                    break;
                case GUI_States_e.GUI_STATE_SUMMARY:
                    if (PanelSummary != null)
                        PanelSummary.ResizeToFit();
                    break;

                case GUI_States_e.GUI_STATE_ERROR:
                    if (PanelError != null)
                        PanelError.ResizeToFit();
                    break;
            }
        }

        /// <summary>
        /// Picks the entry step. A device already in bootloader mode cannot deliver its parameters,
        /// so it goes straight to the compatibility check. A package without firmware only replaces
        /// application files, so it starts by deleting the old ones.
        /// </summary>
        private void UpdateProcessStart()
        {
            if (DeviceInBooloaderMode == true)
                UpdateState = UpdateProcessInfo_e.UPDATE_PROCESS_START_FIRMWARE_UPLOAD;
            else
            {
                if (FirmwareFileLoaded == false)
                {
                    UpdateState = UpdateProcessInfo_e.UPDATE_PROCESS_DELETE_OLD_FILES;
                }
                else
                    UpdateState = UpdateProcessInfo_e.UPDATE_PROCESS_START;
            }
            // The worker must not be busy here; RunWorkerAsync throws InvalidOperationException
            // while a step is still running.
            BG_Worker_UpdateProcess.RunWorkerAsync();

        }
        /// <summary>
        /// The INTRO to INFO transition does not happen here: it happens when
        /// BG_Worker_LoadFirmwareInfo completes, and ConnectToDeviceUSB starts that worker.
        /// </summary>
        private void OnGuiStateNext(object sender, System.EventArgs e)
        {

            switch (GUI_State)
            {
                case GUI_States_e.GUI_STATE_INTRO:

                    ConnectToDeviceUSB();
                    if (DeviceConnected == true)
                    {
                        if (DeviceInBooloaderMode == false)
                        {
                            // Parameter 94 holds the device serial as a string; it is read fresh
                            // from the device instead of using the cached value.
                            updateDevice.Parameters[94].ReadFromDevice();
                            String ReadSerial = updateDevice.Parameters[94].RawValue(0);
                            KwlDataset    FactorySettings = new KwlDataset();
                            // If the dataset file cannot be read, the serial check is skipped and
                            // the connection is accepted.
                            if (FactorySettings.ReadDatasetFromFile("KWL_Werkseinstellungen.Dataset") == true)
                            {
                                if (FactorySettings.CheckSerialForKnownDataset(ReadSerial) != KwlDatasetError_e.ERROR_NONE)
                                {
                                    // ShowMessageError already switches to GUI_STATE_ERROR and
                                    // redraws; the next two lines repeat that.
                                    ShowMessageError ( TextTranslator.GetString ("Verbindungsfehler"), TextTranslator.GetString("UnbekanntesGeraet"));
                                    GUI_State = GUI_States_e.GUI_STATE_ERROR;
                                    ShowPanels();
                                }
                            }
                        }

                    }
                    else
                    {
                        // show messagebox connection failed
                        ShowMessageError(TextTranslator.GetString ("Verbindungsfehler"), TextTranslator.GetString("NichtAlleVerbindungen"));
                        GUI_State = GUI_States_e.GUI_STATE_ERROR;
                        ShowPanels();
                       
                    }
                    break;

                case GUI_States_e.GUI_STATE_INFO:
                    // Set before loading, so that a load failure, which goes through
                    // ShowMessageError, replaces it with GUI_STATE_ERROR and the check below sees
                    // that.
                    GUI_State = GUI_States_e.GUI_STATE_FILE_OPEN_DIALOG;
                    UpdateImageFileName = PanelInfo.FileName;
                    UpdateProcessLoadFirmwareFile();
                    // A package without a firmware entry has nothing to confirm on the file-open
                    // panel, so the update starts directly with the application files.
                    if ((FirmwareFileLoaded == false) && (GUI_State != GUI_States_e.GUI_STATE_ERROR))
                    {
                        GUI_State = GUI_States_e.GUI_STATE_UPDATE_PROCESS;
                        UpdateProcessStart();
                    }
                    ShowPanels();

                    break;

                case GUI_States_e.GUI_STATE_FILE_OPEN_DIALOG:
                    // check if correct firmware image is loaded
                    if (DeviceInBooloaderMode == false)
                    {
                        updateDevice.Parameters[94].ReadFromDevice();
                        String ReadSerial = updateDevice.Parameters[94].RawValue(0);
                        // Only headers of file format version 2 carry a serial number. Other
                        // versions pass without a check, and Contains accepts the header serial as
                        // any part of the device serial.
                        if (myBootloader.FwHeader.FirmwareFileFormatVersion == 2)
                        {
                            if (ReadSerial.Contains(myBootloader.FwHeader.SerialNumber) == false)
                            {
                                ShowMessageError (TextTranslator.GetString ("Verbindungsfehler"), TextTranslator.GetString ("FehlerSeriennummer"));
                                GUI_State = GUI_States_e.GUI_STATE_ERROR;
                                ShowPanels();
                                break;
                            }

                        }

                    }
                    // The panel switch happens before the worker starts, so the first progress and
                    // list entries land on the update panel.
                    GUI_State = GUI_States_e.GUI_STATE_UPDATE_PROCESS;
                    ShowPanels();

                    UpdateProcessStart();

                    break;
                // The error panel's Next button ends the program; there is no way back into the
                // flow.
                case GUI_States_e.GUI_STATE_ERROR:
                    this.Close();
                    break;

            }
        }
        /// <summary>
        /// Back is only handled on the file-open panel; in every other state it does nothing.
        /// </summary>
        private void OnGuiStateBack(object sender, System.EventArgs e)
        {
            switch (GUI_State)
            {
                case GUI_States_e.GUI_STATE_FILE_OPEN_DIALOG:
                    GUI_State = GUI_States_e.GUI_STATE_INFO;
                    ShowPanels();
                    break;
            }

        }
        /// <summary>
        /// Loads either a plain firmware file or an encrypted archive holding firmware and
        /// application files. Any failure leaves FirmwareFileLoaded false and shows the error
        /// panel.
        /// </summary>
        private void UpdateProcessLoadFirmwareFile()
        {
            try
            {
                // FileList stays null for a plain firmware file. The reconnect after the parameter
                // upload relies on that to finish without any file transfer.
                FileList = null;
                FirmwareFileLoaded = false;
                myBootloader = new Bootloader();    // keine Firmware einer zuvor gewaehlten Datei uebernehmen
                FileStream FirmwareStream = new FileStream(UpdateImageFileName, FileMode.Open, FileAccess.Read);

                // The path is tested with Contains, not by extension, so any path containing
                // ".firmware" anywhere is read unencrypted.
                if (UpdateImageFileName.Contains(".firmware"))
                {
                    if (myBootloader.LoadFirmwareStream(FirmwareStream) == false)
                        throw new InvalidDataException();
                }
                else
                {
                    // Key and IV must be exactly 32 and 16 bytes to match KeySize 256 and
                    // BlockSize 128, otherwise assigning them throws. Mode and padding stay at the
                    // provider defaults, CBC and PKCS7.
                    AesCryptoServiceProvider myAes = new AesCryptoServiceProvider();
                    myAes.BlockSize = 128;
                    myAes.KeySize = 256;
                    myAes.Key = System.Text.Encoding.ASCII.GetBytes("YOUR-32-BYTE-AES-KEY-PLACEHOLDER");
                    myAes.IV = System.Text.Encoding.ASCII.GetBytes("HalloWillkommen0");

                    // Create a CryptoStream using the FileStream
                    // and the passed key and initialization vector (IV).
                    CryptoStream CryptStreamRead = new CryptoStream(
                           FirmwareStream,
                           myAes.CreateDecryptor(),
                           CryptoStreamMode.Read);

                    // The archive is read straight from the decrypting stream. A wrong key or a
                    // damaged file ends in an exception that the catch below turns into the load
                    // error.
                    ZipArchive archive = new ZipArchive(CryptStreamRead, ZipArchiveMode.Read);


                    FileList = new List<ApplicationFile>();
                    
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {

                        // Entries are sorted by name only: anything whose name contains
                        // ".firmware" goes to the bootloader, and every other entry, including
                        // ones in subfolders, becomes an application file.
                        if (entry.Name.Contains(".firmware"))
                        {
                            if (myBootloader.LoadFirmwareStream(entry.Open()) == false)
                                throw new InvalidDataException();
                        }
                        else
                        {
                            ApplicationFile NewFile = new ApplicationFile();
                            NewFile.FileName = entry.FullName;
                            NewFile.FileSize = entry.Length;
                            BinaryReader   BinaryData = new BinaryReader (entry.Open ());
                            // The whole entry is held in memory; its length is cast to int for
                            // ReadBytes.
                            NewFile.FileData = BinaryData.ReadBytes((int)entry.Length);
                            FileList.Add(NewFile);

                        }
                    }
                }
                FirmwareStream.Close();
                

                // update max count
                if (myBootloader.firmware != null)
                {
                    // One unit per firmware chunk, matching the OverallArg.Value += 1 per chunk in
                    // UploadFirmwareFile.
                    OverallArg.Maximum = myBootloader.firmware.Keys.Count;
                    UpdateInfo.FirmwareName = myBootloader.FwHeader.DeviceIdentifikation;
                    UpdateInfo.FirmwareChecksum = myBootloader.FwHeader.FirmwareCrc;
                    UpdateInfo.FirmwareSize = myBootloader.FwHeader.FirmwareSize;
                    UpdateInfo.FirmwareVersionHigh = myBootloader.FwHeader.VersionHigh;
                    UpdateInfo.FirmwareVersionLow = myBootloader.FwHeader.VersionLow;
                    UpdateInfo.DeviceInfoText = myBootloader.FwHeader.CreationDate.ToString();

                    FirmwareFileLoaded = true;
                }

                if (FileList != null)
                {
                    // Matches the OverallArg.Value += FileSize per file in UploadApplicationData.
                    foreach (ApplicationFile file in FileList)
                        OverallArg.Maximum += (int)file.FileSize;
                }
                // Reserve for the fixed steps, each of which adds 1000. Example: 300 chunks and
                // two files of 4096 bytes give 300 + 8192 + 15000 = 23492. FINISCH sets Value to
                // Maximum in any case.
                OverallArg.Maximum += 15000;
                OverallArg.Value = 0;
                this.Invoke(ShowOverallProgressEvt, new object[] { this, OverallArg }); // progress bar 

            }
            catch (Exception)
            {
                // ShowMessageError switches to the error panel, so OnGuiStateNext sees
                // GUI_STATE_ERROR and does not start the update.
                FirmwareFileLoaded = false;
                ShowMessageError(TextTranslator.GetString("FehlerUpdateDatei"), TextTranslator.GetString("FehlerUpdateDateiInfo"));
            }
        }

        /// <summary>
        /// Polls for the device after a restart step. START_BOOTLOADER continues with the
        /// compatibility check, START_FIRMWARE with the factory defaults, the restart after the
        /// parameter upload with the file transfer or the finish, and the restart after the file
        /// upload with the finish.
        /// </summary>
        private void OnDeviceConnectTimer(object sender, System.EventArgs e)
        {
            DeviceConnectTimer.Stop();
            if (ConnectToDeviceUSB() == true)
            {
                if (UpdateState == UpdateProcessInfo_e.UPDATE_PROCESS_START_BOOTLOADER)
                    UpdateState = UpdateProcessInfo_e.UPDATE_PROCESS_START_FIRMWARE_UPLOAD;
                else if (UpdateState == UpdateProcessInfo_e.UPDATE_PROCESS_START_FIRMWARE)
                    UpdateState = UpdateProcessInfo_e.UPDATE_PROCESS_RESTORE_DEFAULT_VALUES;
                else if (UpdateState == UpdateProcessInfo_e.UPDATA_PROCESS_RESTART_AFTER_PARAMETER_UPLOAD)
                {
                    // A null FileList means the package held no application files.
                    if (FileList == null)
                        UpdateState = UpdateProcessInfo_e.UPDATE_PROCESS_FINISCH;
                    else
                        UpdateState = UpdateProcessInfo_e.UPDATE_PROCESS_DELETE_OLD_FILES;
                }
                else if (UpdateState == UpdateProcessInfo_e.UPDATE_PROCESS_RESTART_AFTER_FILE_UPLOAD)
                    UpdateState = UpdateProcessInfo_e.UPDATE_PROCESS_FINISCH;
                // Runs even if the state matched none of the cases above; the worker then repeats
                // the current step.
                BG_Worker_UpdateProcess.RunWorkerAsync(); 
            }
            else
            {
                DeviceConnectTimer.Start();
            }

        }

        /// <summary>
        /// Returns true for the first device whose description matches application or bootloader
        /// mode, and sets DeviceConnected and DeviceInBooloaderMode to match. With no match both
        /// are false.
        /// </summary>
        private bool ConnectToDeviceUSB()
        {
            
            try
            {
                // Clears devices from the previous scan so that Devices holds only this scan;
                // errors while dropping are ignored.
                while (ParaIfc.Devices.Count > 0)
                    ParaIfc.DropDevice(0);
                
            }
            catch
            {
            }

            // check for app mode
            if (ParaIfc.UsbLookForDevices(4690, -1) > 0)
            {
                // app mode found
            }
            // Both scans always run; their results collect in ParaIfc.Devices and the return
            // values are not used.
            if (ParaIfc.UsbLookForDevices(9384, -1) > 0)
            {
                // boot mode found
            }

            // check connection result
            if (ParaIfc.Devices.Count == 0)
            {
                DeviceConnected = false;
                DeviceInBooloaderMode = false;
                return false;
            }
            else
            {
                // check connection mode
                foreach (Device dev in ParaIfc.Devices)
                {
                    // Devices without a connection are neither initialised nor chosen below.
                    if (dev.ConnectionType != ParaIfcType.Null)
                        dev.DeviceInitialize(true, true);

                    // In application mode all parameter values are read before returning, which
                    // blocks the calling thread; the serial and GUID reads later rely on these
                    // values.
                    if ((dev.Description.Contains("DRATELIO KWL") == true) && (dev.ConnectionType != ParaIfcType.Null))
                    {

                        dev.ReadAllParameterValues(true);
                        updateDevice = dev;
                        // When this worker completes in INTRO, the GUI moves to INFO. After a
                        // reconnect during the update it refreshes MyDeviceInfo, which the summary
                        // shows as the new state.
                        BG_Worker_LoadFirmwareInfo.RunWorkerAsync();
                        DeviceConnected = true;
                        DeviceInBooloaderMode = false;
                        return true;

                    }
                    else if ((dev.Description.Contains("Bootloader") == true) && (dev.ConnectionType != ParaIfcType.Null))
                    {

                        updateDevice = dev;
                        BG_Worker_LoadFirmwareInfo.RunWorkerAsync();
                        DeviceInBooloaderMode = true;            // wenn Gerät im Bootloader-Modus ist
                        DeviceConnected = true;
                        return true;
                    }
                }
            }// endif DeviceFound

            DeviceConnected = false;
            DeviceInBooloaderMode = false;

            return false;

        }

        /// <summary>
        /// Shows the error as a modal dialog and always leaves the GUI in GUI_STATE_ERROR,
        /// whichever state it was in before.
        /// </summary>
        private void ShowMessageError(String ErrorText, String ErrorInfo)
        {
            Form MessageBox = new Form();
            KWL_Update.MessageBox.MessageError NewMessageError = new KWL_Update.MessageBox.MessageError (ErrorText, ErrorInfo);

            MessageBox.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            MessageBox.AutoScroll = false;
            MessageBox.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;

            // Height and Width include the border and title bar, so the form is resized one pixel
            // at a time until its client area equals the error control's size.
            while (MessageBox.ClientSize.Height != NewMessageError.Height)
            {

                if (MessageBox.ClientSize.Height > NewMessageError.Height)
                    MessageBox.Height--;
                else if (MessageBox.ClientSize.Height < NewMessageError.Height)
                    MessageBox.Height++;
                else
                    break;
            }
            while (MessageBox.ClientSize.Width != NewMessageError.Width)
            {

                if (MessageBox.ClientSize.Width > NewMessageError.Width)
                    MessageBox.Width--;
                else if (MessageBox.ClientSize.Width < NewMessageError.Width)
                    MessageBox.Width++;
                else
                    break;
            }
            MessageBox.StartPosition = FormStartPosition.CenterParent;
            MessageBox.Controls.Add(NewMessageError);
            NewMessageError.AssignForm(MessageBox);
            MessageBox.ShowDialog();

            GUI_State = GUI_States_e.GUI_STATE_ERROR;
            ShowPanels();
        }

        #endregion
        #region Backgroundworker
        /// <summary>
        /// Any exception marks the info invalid. Fields read before the failure keep their new
        /// values; the rest keep whatever the previous read left.
        /// </summary>
        private void BG_WorkerLoadFirmwareInfo_DoWork(object sender, DoWorkEventArgs e)
        {
            if (updateDevice == null)
            {
                MyDeviceInfo.IsValidFirmwareInfo = false;
                return;
            }


            try
            {
                MyDeviceInfo.FirmwareName = updateDevice.Parameters[(ushort)UpdateProcessParameter_e.UPDATE_PARAMETER_FW_NAME].ReadFromDevice<String>(0);
                // An empty name marks the info invalid, but the remaining reads still run.
                if (MyDeviceInfo.FirmwareName == "")
                    MyDeviceInfo.IsValidFirmwareInfo = false;
                MyDeviceInfo.FirmwareChecksum = updateDevice.Parameters[(ushort)UpdateProcessParameter_e.UPDATE_PARAMETER_FW_CHECKSUM].ReadFromDevice<UInt32>(0);
                MyDeviceInfo.FirmwareSize = updateDevice.Parameters[(ushort)UpdateProcessParameter_e.UPDATE_PARAMETER_FW_SIZE].ReadFromDevice<UInt32>(0);
                MyDeviceInfo.FirmwareVersionHigh = updateDevice.Parameters[(ushort)UpdateProcessParameter_e.UPDATE_PARAMETER_FW_VERSION_HIGH].ReadFromDevice<UInt32>(0);
                MyDeviceInfo.FirmwareVersionLow = updateDevice.Parameters[(ushort)UpdateProcessParameter_e.UPDATE_PARAMETER_FW_VERSION_LOW].ReadFromDevice<UInt32>(0);
                // A packed date value in the layout written by WriteFirmwareInfo.
                MyDeviceInfo.FirmwareUpdateDateTime = updateDevice.Parameters[(ushort)UpdateProcessParameter_e.UPDATE_PARAMETER_FW_LAST_UPDATE].ReadFromDevice<UInt32>(0);
            }
            catch
            {
                MyDeviceInfo.IsValidFirmwareInfo = false;
            }
        }


        private void BG_Worker_LoadFirmwareInfo_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            switch (GUI_State)
            {
                case GUI_States_e.GUI_STATE_INTRO:
                    GUI_State = GUI_States_e.GUI_STATE_INFO;
                    ShowPanels();
                    break;
            }
        }

        /// <summary>
        /// Runs the single step in UpdateState on the worker thread. A failing step reports through
        /// BgInfo.ErrorCode; an exception that escapes arrives as e.Error in RunWorkerCompleted. UI
        /// updates must go through Invoke.
        /// </summary>
        private void BG_Worker_UpdateProcess_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorkerInfo BgInfo = new BackgroundWorkerInfo(); // returned by any sub function
            ShowProgressEvent ShowProgressEvt = new ShowProgressEvent(ShowProgress);  // progress bar 
            ParameterInfoLesenProgressEventArg arg = new ParameterInfoLesenProgressEventArg(); // progress value
            AddString DelegateAddstring = new AddString(AddStringToListBox);
            switch (UpdateState)
            {
                case UpdateProcessInfo_e.UPDATE_PROCESS_START:
                    this.Invoke(DelegateAddstring, new object[] { TextTranslator.GetString("StarteUpdate") });
                    OverallArg.Value += 1000;
                    this.Invoke(ShowOverallProgressEvt, new object[] { this, OverallArg }); 
                    break;

                case UpdateProcessInfo_e.UPDATE_PROCESS_READ_PARAMETER_VALUES: 
                    this.Invoke(DelegateAddstring, new object[] { TextTranslator.GetString("LeseParameterDaten") });
                    try
                    {
                        updateDevice.ReadAllParameterValues(true);
                        // The two GUID values name the backup file; RestoreDefaults,
                        // IsParameterFileSaved and UploadParameterData rebuild the same name from
                        // the device GUID.
                        String GuidHigh = updateDevice.Parameters[(ushort)UpdateProcessParameter_e.UPDATE_PARAMETER_DEVICE_GUID].Value(0);
                        String GuidLow = updateDevice.Parameters[(ushort)UpdateProcessParameter_e.UPDATE_PARAMETER_DEVICE_GUID].Value(1);
                        String WriteParPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                        String FileName = GuidHigh + "_" + GuidLow + ".xml";
                        updateDevice.WriteToFile(Path.Combine(WriteParPath, "HERMESelectronic", FileName));
                        arg.Maximum = 100;
                        arg.Value = 100;
                        this.Invoke(ShowProgressEvt, new object[] { this, arg });
                        OverallArg.Value += 1000;
                        this.Invoke(ShowOverallProgressEvt, new object[] { this, OverallArg });
                    }
                    catch
                    {
                        BgInfo.ErrorCode = ApplicationErrorCodes_e.ERROR_READ_PARAMETER_DATA;
                    }
                   break;

                case UpdateProcessInfo_e.UPDATE_PROCESS_START_BOOTLOADER: 
                    this.Invoke(DelegateAddstring, new object[] { TextTranslator.GetString("StarteBootloaderModus") });
                    arg.Maximum = 100;
                    arg.Value = 100;
                    this.Invoke(ShowProgressEvt, new object[] { this, arg });
                    if (StartBootloader() == false)
                        BgInfo.ErrorCode = ApplicationErrorCodes_e.ERROR_START_BOOTLOADER;

                    OverallArg.Value += 1000;
                    this.Invoke(ShowOverallProgressEvt, new object[] { this, OverallArg }); 
                    break;

                case UpdateProcessInfo_e.UPDATE_PROCESS_START_FIRMWARE_UPLOAD: 
                    this.Invoke(DelegateAddstring, new object[] { TextTranslator.GetString("PruefeKompatibilitaet") });
                    arg.Maximum = 100;
                    arg.Value = 100;
                    this.Invoke(ShowProgressEvt, new object[] { this, arg });
                    if (WriteFirmwareSupport() == false)
                        BgInfo.ErrorCode = ApplicationErrorCodes_e.ERROR_FIRMWARE_NOT_COMPATIBLE;
                    OverallArg.Value += 1000;
                    this.Invoke(ShowOverallProgressEvt, new object[] { this, OverallArg }); 
                    break;

                case UpdateProcessInfo_e.UPDATE_PROCESS_ERASE_FLASH_MEMORY: 
                    this.Invoke(DelegateAddstring, new object[] { TextTranslator.GetString("LoescheFlash") });
                    arg.Maximum = 100;
                    arg.Value = 100;
                    this.Invoke(ShowProgressEvt, new object[] { this, arg });
                    if (DeleteFlashMemory(myBootloader.FwHeader.StartAdr, myBootloader.FwHeader.EndAdr) == false)
                        BgInfo.ErrorCode = ApplicationErrorCodes_e.ERROR_ERASE_FLASH_MEMORY;
                    OverallArg.Value += 1000;
                    this.Invoke(ShowOverallProgressEvt, new object[] { this, OverallArg }); 

                    break;

                case UpdateProcessInfo_e.UPDATE_PROCESS_UPLOAD_FIRMWARE_FILE: 
                    this.Invoke(DelegateAddstring, new object[] { TextTranslator.GetString("UebertrageFirmware") });
                    if (UploadFirmwareFile() == false)
                        BgInfo.ErrorCode = ApplicationErrorCodes_e.ERROR_WRITE_FIRMWARE;
                    OverallArg.Value += 1000;
                    this.Invoke(ShowOverallProgressEvt, new object[] { this, OverallArg }); 

                    break;

                case UpdateProcessInfo_e.UPDATE_PROCESS_WRITE_FIRMWARE_INFO: 
                    this.Invoke(DelegateAddstring, new object[] { TextTranslator.GetString("SchreibeFirmwareInformationen") });
                    if (WriteFirmwareInfo() == false)
                        BgInfo.ErrorCode = ApplicationErrorCodes_e.ERROR_WRITE_FIRMWARE_INFO;
                    OverallArg.Value += 1000;
                    this.Invoke(ShowOverallProgressEvt, new object[] { this, OverallArg }); 
                    break;

                // firmware update abgeschlossen

                case UpdateProcessInfo_e.UPDATE_PROCESS_START_FIRMWARE: 
                    this.Invoke(DelegateAddstring, new object[] { TextTranslator.GetString("StarteFirmware") });
                    if (RestartDevice () == false)
                        BgInfo.ErrorCode = ApplicationErrorCodes_e.ERROR_RESTART_DEVICE;
                    OverallArg.Value += 1000;
                    this.Invoke(ShowOverallProgressEvt, new object[] { this, OverallArg }); 

                    break;

                case UpdateProcessInfo_e.UPDATE_PROCESS_RESTORE_DEFAULT_VALUES: 
                    this.Invoke(DelegateAddstring, new object[] { TextTranslator.GetString("WerkseinstellungenWerdenWiederhergestellt") });
                    if (RestoreDefaults () == false)
                        BgInfo.ErrorCode = ApplicationErrorCodes_e.ERROR_RESTORE_DEFAULTS;
                    OverallArg.Value += 1000;
                    this.Invoke(ShowOverallProgressEvt, new object[] { this, OverallArg }); 
                    break;

                case UpdateProcessInfo_e.UPDATE_PROCESS_UPLOAD_PARAMETER_DATA: 
                    // Without a backup file the step passes without error and only the progress
                    // advances.
                    if (IsParameterFileSaved() == true)
                    {
                        this.Invoke(DelegateAddstring, new object[] { TextTranslator.GetString("ParameterdatenWerdenUebertragen") });
                        if (UploadParameterData() == false)
                            BgInfo.ErrorCode = ApplicationErrorCodes_e.ERROR_UPLOAD_PARAMETER_DATA;
                    }
                    OverallArg.Value += 1000;
                    this.Invoke(ShowOverallProgressEvt, new object[] { this, OverallArg }); 
                    break;

                case UpdateProcessInfo_e.UPDATA_PROCESS_RESTART_AFTER_PARAMETER_UPLOAD : 
                    this.Invoke(DelegateAddstring, new object[] { TextTranslator.GetString("NeustartSystem")});
                    if (RestartFirmware () == false)
                        BgInfo.ErrorCode = ApplicationErrorCodes_e.ERROR_RESTART_DEVICE;
                    OverallArg.Value += 1000;
                    this.Invoke(ShowOverallProgressEvt, new object[] { this, OverallArg }); 
                    break;

                case UpdateProcessInfo_e.UPDATE_PROCESS_DELETE_OLD_FILES :
                    this.Invoke(DelegateAddstring, new object[] { TextTranslator.GetString("AppDatenWerdenGeloescht") });
                    if (DeleteApplicationData() == false)
                        BgInfo.ErrorCode = ApplicationErrorCodes_e.ERROR_DELETE_APPLICATION_DATA;
                    OverallArg.Value += 1000;
                    this.Invoke(ShowOverallProgressEvt, new object[] { this, OverallArg }); 
                    break;

                case UpdateProcessInfo_e.UPDATE_PROCESS_UPLOAD_NEW_FILES:
                    this.Invoke(DelegateAddstring, new object[] { TextTranslator.GetString("NeueAppDatenWerdenUebertragen") });
                    if (UploadApplicationData() == false)
                        BgInfo.ErrorCode = ApplicationErrorCodes_e.ERROR_WRITE_APPLICATION_FILES;
                    OverallArg.Value += 1000;
                    this.Invoke(ShowOverallProgressEvt, new object[] { this, OverallArg }); 
                    break;

                case UpdateProcessInfo_e.UPDATE_PROCESS_RESTART_AFTER_FILE_UPLOAD :
                    this.Invoke(DelegateAddstring, new object[] { TextTranslator.GetString("SystemNeustartWirdDurchgefuehrt") });
                    if (RestartFirmware () == false)
                        BgInfo.ErrorCode = ApplicationErrorCodes_e.ERROR_RESTART_DEVICE;
                    OverallArg.Value += 1000;
                    this.Invoke(ShowOverallProgressEvt, new object[] { this, OverallArg });
                    break;

                case UpdateProcessInfo_e.UPDATE_PROCESS_FINISCH: 
                    this.Invoke(DelegateAddstring, new object[] { TextTranslator.GetString("UpdateAbgeschlossen") });
                    // Sets the bar to exactly 100 %, whatever the sum of the previous increments.
                    OverallArg.Value = OverallArg.Maximum;
                    this.Invoke(ShowOverallProgressEvt, new object[] { this, OverallArg }); 
                    break;

            }
               
            // The result is always set, also on error, so RunWorkerCompleted can tell success from
            // failure.
            e.Result = BgInfo;
        }
        /// <summary>
        /// Advances the state machine on the UI thread. Every non-error step either starts the
        /// worker again or hands over to DeviceConnectTimer; on error the flow stops at the error
        /// panel.
        /// </summary>
        private void BG_Worker_UpdateProcess_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                ShowMessageError(TextTranslator.GetString("Fehler"), TextTranslator.GetString("UpdateNichtMoeglich"));
                return;
            }
            BackgroundWorkerInfo BgInfo = e.Result as BackgroundWorkerInfo;
            if (BgInfo == null)
                return;

            if (BgInfo.ErrorCode != ApplicationErrorCodes_e.ERROR_NONE)
            {
                ShowMessageError(BgInfo.GetErrorText(), BgInfo.GetErrorInfo());
                GUI_State = GUI_States_e.GUI_STATE_ERROR;
                ShowPanels();
                return;
            }

            switch (UpdateState)
            {
                case UpdateProcessInfo_e.UPDATE_PROCESS_START:

                    // When the device already runs the package's checksum and version, flashing is
                    // skipped. The restart after the parameter upload then leads on to the file
                    // transfer or the finish.
                    if ((MyDeviceInfo.FirmwareChecksum == UpdateInfo.FirmwareChecksum) &&
                        (MyDeviceInfo.FirmwareVersionHigh == UpdateInfo.FirmwareVersionHigh) &&
                        (MyDeviceInfo.FirmwareVersionLow == UpdateInfo.FirmwareVersionLow))
                        UpdateState = UpdateProcessInfo_e.UPDATA_PROCESS_RESTART_AFTER_PARAMETER_UPLOAD;
                    else
                        UpdateState = UpdateProcessInfo_e.UPDATE_PROCESS_READ_PARAMETER_VALUES;

                    BG_Worker_UpdateProcess.RunWorkerAsync(); 
                    break;

                case UpdateProcessInfo_e.UPDATE_PROCESS_READ_PARAMETER_VALUES:
                    UpdateState = UpdateProcessInfo_e.UPDATE_PROCESS_START_BOOTLOADER;
                    // Snapshot taken after the backup and before the bootloader starts, so the
                    // summary compares against the firmware that was running before the update.
                    OldDeviceInfo =  DeepClone(MyDeviceInfo);
                    BG_Worker_UpdateProcess.RunWorkerAsync(); 
                    break;

                case UpdateProcessInfo_e.UPDATE_PROCESS_START_BOOTLOADER:
                    // The device restarts into the bootloader; the timer waits for it to reappear.
                    DeviceConnectTimer.Start();
                    break;

                case UpdateProcessInfo_e.UPDATE_PROCESS_START_FIRMWARE_UPLOAD:
                    UpdateState = UpdateProcessInfo_e.UPDATE_PROCESS_ERASE_FLASH_MEMORY;
                    BG_Worker_UpdateProcess.RunWorkerAsync();
                    break;

                case UpdateProcessInfo_e.UPDATE_PROCESS_ERASE_FLASH_MEMORY:
                    UpdateState = UpdateProcessInfo_e.UPDATE_PROCESS_UPLOAD_FIRMWARE_FILE;
                    BG_Worker_UpdateProcess.RunWorkerAsync();
                    break;

                case UpdateProcessInfo_e.UPDATE_PROCESS_UPLOAD_FIRMWARE_FILE:
                    UpdateState = UpdateProcessInfo_e.UPDATE_PROCESS_WRITE_FIRMWARE_INFO;
                    BG_Worker_UpdateProcess.RunWorkerAsync();
                    break;

                // firmware update abgeschlossen

                case UpdateProcessInfo_e.UPDATE_PROCESS_WRITE_FIRMWARE_INFO:
                    UpdateState = UpdateProcessInfo_e.UPDATE_PROCESS_START_FIRMWARE;
                    BG_Worker_UpdateProcess.RunWorkerAsync();
                    break;

                case UpdateProcessInfo_e.UPDATE_PROCESS_START_FIRMWARE:
                    // The new firmware restarts in application mode; the timer waits for it before
                    // the defaults are restored.
                    DeviceConnectTimer.Start();
                    break;

                case UpdateProcessInfo_e.UPDATE_PROCESS_RESTORE_DEFAULT_VALUES:
                    UpdateState = UpdateProcessInfo_e.UPDATE_PROCESS_UPLOAD_PARAMETER_DATA;
                    BG_Worker_UpdateProcess.RunWorkerAsync();
                    break;

                case UpdateProcessInfo_e.UPDATE_PROCESS_UPLOAD_PARAMETER_DATA:
                    UpdateState = UpdateProcessInfo_e.UPDATA_PROCESS_RESTART_AFTER_PARAMETER_UPLOAD;
                    BG_Worker_UpdateProcess.RunWorkerAsync();
                    break;

                case UpdateProcessInfo_e.UPDATA_PROCESS_RESTART_AFTER_PARAMETER_UPLOAD :
                    DeviceConnectTimer.Start();
                    break;

                case UpdateProcessInfo_e.UPDATE_PROCESS_DELETE_OLD_FILES:
                    UpdateState = UpdateProcessInfo_e.UPDATE_PROCESS_UPLOAD_NEW_FILES;
                    BG_Worker_UpdateProcess.RunWorkerAsync();
                    break;

                case UpdateProcessInfo_e.UPDATE_PROCESS_UPLOAD_NEW_FILES:
                    UpdateState = UpdateProcessInfo_e.UPDATE_PROCESS_RESTART_AFTER_FILE_UPLOAD;
                    BG_Worker_UpdateProcess.RunWorkerAsync();
                    break;

                case UpdateProcessInfo_e.UPDATE_PROCESS_RESTART_AFTER_FILE_UPLOAD :
                    DeviceConnectTimer.Start();
                    break;

                case UpdateProcessInfo_e.UPDATE_PROCESS_FINISCH:
                    // Summary
                    GUI_State = GUI_States_e.GUI_STATE_SUMMARY;
                    ShowPanels();
                    break;

            }

        }

        // progress bar
        private delegate void ShowProgressEvent(object sender, ParameterInfoLesenProgressEventArg arg);

        /// <summary>
        /// Percentage rounded to whole numbers and capped at 100. Example: Value 1 of Maximum 3
        /// gives 33.33, which becomes 33. A Maximum of 0 shows 0 %.
        /// </summary>
        private void ShowProgress(object sender, System.EventArgs e)
        {
            ParameterInfoLesenProgressEventArg arg = (ParameterInfoLesenProgressEventArg)e;
            float fProgress = 0;
            if (arg.Maximum != 0)
            {
                fProgress = (((float)(arg.Value)) / ((float)(arg.Maximum))) * 100;
                fProgress = Convert.ToInt32(fProgress);
                if (fProgress > 100)
                    fProgress = 100;
                String ProgressText = fProgress.ToString() + @"% written";
            }
            PanelUpdateProcess.ShowStepProgres((int)fProgress);
        }


        // overall progress bar
        private delegate void ShowOverallProgressEvent(object sender, ParameterInfoLesenProgressEventArg arg);
        private void ShowOverallProgress(object sender, System.EventArgs e)
        {
            ParameterInfoLesenProgressEventArg arg = (ParameterInfoLesenProgressEventArg)e;
            float fProgress = 0;
            if (arg.Maximum != 0)
            {
                fProgress = (((float)(arg.Value)) / ((float)(arg.Maximum))) * 100;
                fProgress = Convert.ToInt32(fProgress);
                if (fProgress > 100)
                    fProgress = 100;
                String ProgressText = fProgress.ToString() + @"% written";
            }
            PanelUpdateProcess.ShowOverallProgres((int)fProgress);
        }


        // add to listbox
        private delegate void AddString(string str);
        private void AddStringToListBox(string str)
        {
            PanelUpdateProcess.UpdateInfoItemAdd(str);
        }
        #endregion

        #region updatemethods

        // go in bootloader mode
        private Boolean StartBootloader()
        {

            // Sends the start command and then drops the connection, because the device comes back
            // as a bootloader device, which DeviceConnectTimer finds. The loop body always
            // returns, so it runs at most once. Returns false if the parameter is missing or the
            // write or disconnect throws.
            if (updateDevice.Parameters.TryGetValue((ushort)UpdateProcessParameter_e.UPDATE_PARAMETER_START_BOOTLOADER, out Parameter StartBlCmdPara) == true)
            {
                try
                {
                    StartBlCmdPara.WriteToDevice<UInt32>(0x14124994);  // start bootloader
                    while (updateDevice != null)
                    {
                        // close con
                        if (updateDevice.ConnectionType != ParaIfcType.Null)
                            updateDevice.Disconnect();
                        else
                            ParaIfc.DropDevice(updateDevice);
                        return true;
                    }

                }
                catch
                {
                    return false;
                }
                System.Threading.Thread.Sleep(1000);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes the package's compatibility data from the firmware header to the device and lets
        /// the device decide with command 0x7753. Returns false if any parameter is missing, any
        /// write fails, or the device rejects the package.
        /// </summary>
        private Boolean WriteFirmwareSupport()
        {

            if (updateDevice.Parameters.TryGetValue((ushort)UpdateProcessParameter_e.UPDATE_PARAMETER_BOOTLOADER_CMD, out Parameter FWCmdPara) == false)
                return false;
            if (updateDevice.Parameters.TryGetValue((ushort)UpdateProcessParameter_e.UPDATE_PARAMETER_DEVICE_CRC, out Parameter DeviceCrcPara) == false)
                return false;
            if (updateDevice.Parameters.TryGetValue((ushort)UpdateProcessParameter_e.UPDATE_PARAMETER_DEVICE_PRODUCT_ID_BEGIN, out Parameter FWSTartProdPara) == false)
                return false;
            if (updateDevice.Parameters.TryGetValue((ushort)UpdateProcessParameter_e.UPDATE_PARAMETER_DEVICE_PRODUCT_ID_END, out Parameter FWEndProdPara) == false)
                return false;
            if (updateDevice.Parameters.TryGetValue((ushort)UpdateProcessParameter_e.UPDATE_PARAMETER_DEVICE_HARDWARE_VERSION_BEGIN, out Parameter FWSTartHardwarePara) == false)
                return false;
            if (updateDevice.Parameters.TryGetValue((ushort)UpdateProcessParameter_e.UPDATE_PARAMETER_DEVICE_HARDWARE_VERSION_END, out Parameter FWEndHardwarePara) == false)
                return false;
            if (updateDevice.Parameters.TryGetValue((ushort)UpdateProcessParameter_e.UPDATE_PARAMETER_DEVICE_SERIALNUMBERS, out Parameter DeviceSerialPara) == false)
                return false;

            // write firmware crc
            bool ret;
            // The 64-bit DeviceCRC is split into two words: the high 32 bits go to index 0, the
            // low 32 bits to index 1.
            ret  = DeviceCrcPara.WriteToDevice(((UInt32)(myBootloader.FwHeader.DeviceCRC >> 32)), 0);
            ret &= DeviceCrcPara.WriteToDevice(((UInt32)(myBootloader.FwHeader.DeviceCRC)), 1);
            // write product start
            ret &= FWSTartProdPara.WriteToDevice(myBootloader.FwHeader.DeviceProductIdBegin);
            // write product end
            ret &= FWEndProdPara.WriteToDevice(myBootloader.FwHeader.DeviceProductIdEnd);
            // write hardware begin
            ret &= FWSTartHardwarePara.WriteToDevice(myBootloader.FwHeader.DeviceHardwareVersionBegin);
            // write hardware end
            ret &= FWEndHardwarePara.WriteToDevice(myBootloader.FwHeader.DeviceHardwareVersionEnd);
            // write serial no
            ret &= DeviceSerialPara.WriteToDevice<String>(myBootloader.FwHeader.DeviceSerialNumber);
            // The serial is written twice: once as a whole string and once into element 0.
            ret &= DeviceSerialPara.WriteToDevice(myBootloader.FwHeader.DeviceSerialNumber, 0);

            // copy support file
            ret &= FWCmdPara.WriteToDevice((UInt32)0x7753);

            if (ret == false)
                return false;
            // wait for device finish write;
            System.Threading.Thread.Sleep(100);
            // Polls up to 100 times at 100 ms, about 10 s. 0 means accepted, 1 or 2 means
            // rejected, and any other value means still busy.
            int RetryCnt = 100;
            while (RetryCnt-- > 0)
            {
                UInt32 result = FWCmdPara.ReadFromDevice<UInt32>(0);
                if (result == 0)
                    return true;
                else if (result == 1)
                    return false;
                else if (result == 2)
                    return false;

                System.Threading.Thread.Sleep(100);
            }
            if (RetryCnt <= 0)
                return false;
            // check state
            return true;
        }
        /// <summary>
        /// Erases the flash range [startAdr, endAdr] with up to 4 attempts. Each attempt writes the
        /// start address to index 0 and the end address to index 1, sends 0x55aa, then polls every
        /// 5 s up to 100 times. Worst case that is about 500 s per attempt, about 33 minutes in
        /// total.
        /// </summary>
        private Boolean DeleteFlashMemory(UInt32 startAdr, UInt32 endAdr)
        {
            if (ParaIfc.Devices.Count == 0)
                return false;

            for (int loop = 0; loop < 4; loop++)
            {
                // A missing parameter or a failed write uses up one of the 4 attempts instead of
                // ending the erase.
                if ((updateDevice.Parameters.TryGetValue((ushort)UpdateProcessParameter_e.UPDATE_PARAMETER_BOOTLOADER_ADR, out Parameter AdrPara) == false) ||
                    (updateDevice.Parameters.TryGetValue((ushort)UpdateProcessParameter_e.UPDATE_PARAMETER_BOOTLOADER_CMD, out Parameter CmdPara) == false))
                    continue;

                System.Threading.Thread.Sleep(10);
                if (AdrPara.WriteToDevice(startAdr, 0) == false)
                    continue;
                System.Threading.Thread.Sleep(10);
                if (AdrPara.WriteToDevice(endAdr, 1) == false)
                    continue;
                System.Threading.Thread.Sleep(10);
                if (CmdPara.WriteToDevice((UInt32)0x55aa) == false)
                    continue;

                int RetryCnt = 100;
                while (RetryCnt-- > 0)
                {
                    try
                    {
                        // Exceptions while polling are ignored and count as one poll, so a device
                        // that does not answer for a while does not end the attempt.
                        Thread.Sleep(5000);
                        if (CmdPara.ReadFromDevice<UInt32>(0) == 0)
                            return true;
                    }
                    catch
                    {

                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Writes each firmware chunk as 128 UInt32 values (512 bytes) in the enumeration order of
        /// firmware.Keys. A chunk shorter than 512 bytes makes ReadUInt32 throw, which the catch
        /// turns into false.
        /// </summary>
        private Boolean UploadFirmwareFile()
        {
            ShowProgressEvent ShowProgressEvt = new ShowProgressEvent(ShowProgress);  // progress bar 
            ParameterInfoLesenProgressEventArg arg = new ParameterInfoLesenProgressEventArg(); // progress value
            AddString DelegateAddstring = new AddString(AddStringToListBox);

            int Count = 0;
            // first calculate amount of returns
            arg.Maximum = myBootloader.firmware.Keys.Count;
            arg.Value = 0;
            this.Invoke(ShowProgressEvt, new object[] { this, arg });  // update progress bar
            try
            {
                foreach (UInt32 adr in myBootloader.firmware.Keys)
                {
                    Count++;
                    Byte[] fwchunk = myBootloader.firmware[adr];
                    UInt32[] intValues = new UInt32[128];
                    using (MemoryStream m = new MemoryStream(fwchunk))
                    {
                        BinaryReader Fw = new BinaryReader(m);
                        for (int cn = 0; cn < 0x80; cn++)
                            intValues[cn] = Fw.ReadUInt32();
                    }
                    // Fixed 100 ms per chunk. Example: 300 chunks take at least 30 s before any
                    // write time is counted.
                    Thread.Sleep(100);
                    int retryCount = 0;
                    // Up to 4 write attempts per chunk; retryCount reaches 4 only when all of them
                    // failed.
                    for (; retryCount < 4; retryCount++)
                    {
                        if (WriteDataToFlashMemory(adr, intValues) == true)
                            break;
                    }
                    if (retryCount == 4)
                    {
                        System.Windows.Forms.MessageBox.Show("Daten konnten nach 4 Versuchen nicht geschrieben werden");
                        return false;
                    }
                    arg.Value = Count;
                    this.Invoke(ShowProgressEvt, new object[] { this, arg });      // update progress bar
                    OverallArg.Value += 1;
                    this.Invoke(ShowOverallProgressEvt, new object[] { this, OverallArg }); 
                }
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message);
                System.Windows.Forms.MessageBox.Show("Zugriffsfehler im Memory Stream");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sets the address, fills the buffer parameter and sends write command 0xaffe, then waits
        /// until the command parameter reads 0. With updateDevice null nothing is written and true
        /// is returned.
        /// </summary>
        private Boolean WriteDataToFlashMemory(UInt32 startAdr, UInt32[] data)
        {
            if (updateDevice != null)
            {
                if ((updateDevice.Parameters.TryGetValue((ushort)UpdateProcessParameter_e.UPDATE_PARAMETER_BOOTLOADER_ADR, out Parameter FlWriteAdrPara) == true) &&
                (updateDevice.Parameters.TryGetValue((ushort)UpdateProcessParameter_e.UPDATE_PARAMETER_BOOTLOADER_BUFFER, out Parameter FlWriteDataPara) == true) &&
                (updateDevice.Parameters.TryGetValue((ushort)UpdateProcessParameter_e.UPDATE_PARAMETER_BOOTLOADER_CMD, out Parameter FlWriteCmdPara) == true))
                {

                    int DataLength = data.Length;
                    Boolean valid = true;

                    System.Threading.Thread.Sleep(10);
                    valid &= FlWriteAdrPara.WriteToDevice(startAdr);
                    System.Threading.Thread.Sleep(10);
                    valid &= FlWriteDataPara.WriteToDevice(data);

                    // start write prozess
                    if (valid == false)
                    {
                        System.Windows.Forms.MessageBox.Show("Fehler beim Schreiben der Adresse oder Daten");
                        return false;
                    }
                    System.Threading.Thread.Sleep(10);
                    // The result of the command write is not checked; only the status poll below
                    // decides success.
                    FlWriteCmdPara.WriteToDevice((UInt32)0xaffe); // write command
                    // check prozess status until ready
                    int retrycnt;
                    // The pre-decrement gives at most 99 polls of about 20 ms, roughly 2 s.
                    // retrycnt reaches 0 only if no poll returned 0.
                    for (retrycnt = 100; (--retrycnt) > 0; )
                    {

                        System.Threading.Thread.Sleep(10);
                        if (FlWriteCmdPara.ReadFromDevice<UInt32>(0) == 0)
                        {
                            break;
                        }
                        System.Threading.Thread.Sleep(10);
                    }
                    if (retrycnt <= 0)
                    {

                        System.Windows.Forms.MessageBox.Show("Timeout beim Schreiben der Daten ins Flash");
                        return false;
                    }
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show("Parameterzugriff gescheitert");
                    return false;
                }
            }

            return true;

        }

        /// <summary>
        /// Stores the header's size, checksum, version and name on the device, and 0x2912 applies
        /// them. LoadFirmwareInfo reads these parameters back, and the START step compares them to
        /// decide whether flashing can be skipped.
        /// </summary>
        private Boolean WriteFirmwareInfo()
        {
            Boolean valid = true;
            if (updateDevice.Parameters.TryGetValue((ushort)UpdateProcessParameter_e.UPDATE_PARAMETER_FW_SIZE, out Parameter FirmwareSizePara) == false)
                return false;
            if (updateDevice.Parameters.TryGetValue((ushort)UpdateProcessParameter_e.UPDATE_PARAMETER_FW_CHECKSUM, out Parameter FirmwareChecksumPara) == false)
                return false;
            if (updateDevice.Parameters.TryGetValue((ushort)UpdateProcessParameter_e.UPDATE_PARAMETER_FW_VERSION_HIGH, out Parameter FirmwareVersionHighPara) == false)
                return false;
            if (updateDevice.Parameters.TryGetValue((ushort)UpdateProcessParameter_e.UPDATE_PARAMETER_FW_VERSION_LOW, out Parameter FirmwareVersionLowPara) == false)
                return false;
            if (updateDevice.Parameters.TryGetValue((ushort)UpdateProcessParameter_e.UPDATE_PARAMETER_FW_NAME, out Parameter FirmwareNamePara) == false)
                return false;
            if (updateDevice.Parameters.TryGetValue((ushort)UpdateProcessParameter_e.UPDATE_PARAMETER_FW_LAST_UPDATE, out Parameter FirmwareUpdateDateTimePara) == false)
                return false;
            if (updateDevice.Parameters.TryGetValue((ushort)UpdateProcessParameter_e.UPDATE_PARAMETER_BOOTLOADER_CMD, out Parameter FirmwareUpdateCmdPara) == false)
                return false;


            valid &= FirmwareSizePara.WriteToDevice(myBootloader.FwHeader.FirmwareSize);
            valid &= FirmwareChecksumPara.WriteToDevice(myBootloader.FwHeader.FirmwareCrc);
            valid &= FirmwareVersionHighPara.WriteToDevice((UInt32)myBootloader.FwHeader.VersionHigh);
            valid &= FirmwareVersionLowPara.WriteToDevice((UInt32)myBootloader.FwHeader.VersionLow);
            valid &= FirmwareNamePara.WriteToDevice<String>(myBootloader.FwHeader.DeviceIdentifikation);
            // Uses the local time of this PC.
            DateTime timestamp = DateTime.Now;
            // Packed layout: minute in bits 0-5, hour in 6-10, day in 11-15, month in 16-19, year
            // from bit 20 on. Example: hour 14 and minute 30 fill the low 11 bits with (14 << 6) |
            // 30 = 926.
            UInt32 time = (UInt32)(timestamp.Year << 4);

            time |= (UInt32)(timestamp.Month);
            time <<= 5;
            time |= (UInt32)timestamp.Day;
            time <<= 5;
            time |= (UInt32)timestamp.Hour;
            time <<= 6;
            time |= (UInt32)timestamp.Minute;
            valid &= FirmwareUpdateDateTimePara.WriteToDevice(time);
            // command to copy infos in ram
            valid &= FirmwareUpdateCmdPara.WriteToDevice((UInt32)0x2912);
            return valid;
        }


        /// <summary>
        /// Leaves the bootloader through BOOTLOADER_CMD; the command is sent as a 16-bit value. The
        /// connection is then dropped and DeviceConnectTimer waits for the application to appear.
        /// </summary>
        private Boolean RestartDevice()
        {
            if (updateDevice.Parameters.TryGetValue((ushort)UpdateProcessParameter_e.UPDATE_PARAMETER_BOOTLOADER_CMD, out Parameter CmdPara) == true)
            {
                try
                {
                    CmdPara.WriteToDevice((UInt16)0x1911);  // restart device
                    System.Threading.Thread.Sleep(1000);
                    while (updateDevice != null)
                    {
                        // close con
                        if (updateDevice.ConnectionType != ParaIfcType.Null)
                            updateDevice.Disconnect();
                        else
                            ParaIfc.DropDevice(updateDevice);
                        return true;
                    }

                }
                catch
                {
                    return false;
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Restarts the running application through RESET_DEVICE and drops the connection;
        /// DeviceConnectTimer reconnects afterwards.
        /// </summary>
        private Boolean RestartFirmware()
        {
            if (updateDevice.Parameters.TryGetValue((ushort)UpdateProcessParameter_e.UPDATE_PARAMETER_RESET_DEVICE, out Parameter RestartCmdPara) == true)
            {
                try
                {
                    RestartCmdPara.WriteToDevice((UInt32)0x14124994);  // yes i want to start a firmware
                    System.Threading.Thread.Sleep(1000);
                    while (updateDevice != null)
                    {
                        // close con
                        if (updateDevice.ConnectionType != ParaIfcType.Null)
                            updateDevice.Disconnect();
                        else
                            ParaIfc.DropDevice(updateDevice);
                        return true;
                    }

                }
                catch
                {
                    return false;
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Loads a factory dataset into the device tables in parameters 2000 to 2002, with 2003
        /// enabling the upload, and then stores it. Returns false if a parameter is missing or the
        /// dataset has more entries than the device table holds.
        /// </summary>
        public Boolean UploadFactorySettings(KwlDataset.ExportDataStructure Data, String Serial)
        {
            Boolean valid = true;
            UInt16 index = 0;
            if (updateDevice.Parameters.TryGetValue(2003, out Parameter SetFactorySettingsPara) == false)
                valid = false;
            if (updateDevice.Parameters.TryGetValue(2004, out Parameter DatasetSizePara) == false)
                valid = false;
            if (updateDevice.Parameters.TryGetValue(2000, out Parameter ParaIdPara) == false)
                valid = false;
            if (updateDevice.Parameters.TryGetValue(2001, out Parameter ParaSubIdPara) == false)
                valid = false;
            if (updateDevice.Parameters.TryGetValue(2002, out Parameter ParaFacSettPara) == false)
                valid = false;
            if (updateDevice.Parameters.TryGetValue((ushort)UpdateProcessParameter_e.UPDATE_PARAMETER_FLASH_CMD, out Parameter CmdParameter) == false)
                valid = false;
            if (updateDevice.Parameters.TryGetValue(94, out Parameter SerialPara) == false)
                valid = false;
            if (valid == true)
            {
                // Capacity of the device tables; as a Byte it is at most 255.
                Byte dataCount = DatasetSizePara.ReadFromDevice<Byte>(0);
                // The dataset must fit the table. All three tables are zeroed at full capacity
                // first, so slots past the dataset's last entry read as zero.
                if (dataCount >= Data.ParameterData.Count)
                {


                    // enable fac set
                    SetFactorySettingsPara.WriteToDevice((Byte)0x01);
                    // clear data
                    ParaIdPara.WriteToDevice(new UInt16[dataCount]);
                    ParaSubIdPara.WriteToDevice(new UInt16[dataCount]);
                    ParaFacSettPara.WriteToDevice(new UInt32[dataCount]);

                    // Entry i of the id, sub-id and value tables belong together; each entry is
                    // followed by a 150 ms pause, so 100 entries take at least 15 s.
                    foreach (var item in Data.ParameterData)
                    {
                        ParaIdPara.WriteToDevice(item.ParameterId, index);
                        ParaSubIdPara.WriteToDevice(item.ParameterSubId, index);
                        ParaFacSettPara.WriteToDevice(item.Werkseinstellungen, index);
                        index++;
                        System.Threading.Thread.Sleep(150);
                    }

                    // disable fac set
                    SetFactorySettingsPara.WriteToDevice((Byte)0x00);

                    // After command 12345 the parameter is read every 2 s until it reads "0", at
                    // most 11 times, about 22 s. A timeout still returns true.
                    int wait_counter = 10;
                    CmdParameter.WriteToDevice((UInt32)12345);
                    do
                    {
                        CmdParameter.ReadFromDevice();
                        System.Threading.Thread.Sleep(2000);
                    } while (CmdParameter.RawValue(0) != "0" && wait_counter-- > 0);
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Restores the serial from the backup if needed, uploads the factory dataset that belongs
        /// to the serial, and stores the configuration. Fails without a dataset file or for a
        /// serial not in the dataset.
        /// </summary>
        private Boolean RestoreDefaults()
        {
            Boolean valid = true;
            updateDevice.Parameters[94].ReadFromDevice();
            String ReadSerial = updateDevice.Parameters[94].RawValue(0);

            KwlDataset FactorySettings = new KwlDataset();
            KwlSerial KWLSerial = new KwlSerial(ReadSerial);
           
            // With an invalid serial, the serial from the parameter backup (if one exists) is
            // written back and stored, and the serial is read again before the dataset lookup.
            if (KWLSerial.IsSerialValid == false)
            {
                
                if (IsParameterFileSaved() == true)
                {
                    if (updateDevice.Parameters.TryGetValue((ushort)UpdateProcessParameter_e.UPDATE_PARAMETER_DEVICE_GUID, out Parameter GuidPara) == false)
                        return false;
                    String WriteParPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    String FileName = GuidPara.Value(0) + "_" + GuidPara.Value(1) + ".xml";
                    
                    Device DeviceData = Device.ReadFromFile(Path.Combine(WriteParPath, "HERMESelectronic", FileName ));

                    // set serial
                    updateDevice.Parameters[94].WriteToDevice(DeviceData.Parameters[94].Values);

                    System.Threading.Thread.Sleep(200);
             

                    updateDevice.Parameters.TryGetValue((ushort)UpdateProcessParameter_e.UPDATE_PARAMETER_FLASH_CMD, out Parameter ActionPara);

                    // start write back
                    int wait_counter = 10;
                    ActionPara.WriteToDevice((UInt32)12345);
                    do
                    {
                        ActionPara.ReadFromDevice();
                        System.Threading.Thread.Sleep(2000);
                    } while (ActionPara.RawValue(0) != "0" && wait_counter-- > 0);

                   }
                updateDevice.Parameters[94].ReadFromDevice();
                ReadSerial = updateDevice.Parameters[94].RawValue(0);
            }
            // The dataset lookup uses the serial read last, which is the restored one when the
            // branch above ran.
            if (FactorySettings.ReadDatasetFromFile("KWL_Werkseinstellungen.Dataset") == true)
            {

                if (FactorySettings.CheckSerialForKnownDataset(ReadSerial) == KwlDatasetError_e.ERROR_NONE)
                {
                    UploadFactorySettings(FactorySettings.GetDatasetFromSerial(ReadSerial), ReadSerial);
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
          
            
          

            // Command sequence 0x55aa, 0xaa55, 1, 2 with waits totalling about 9.1 s; only the
            // write results count, nothing is polled.
            if (updateDevice.Parameters.TryGetValue((ushort)UpdateProcessParameter_e.UPDATE_PARAMETER_FLASH_CMD, out Parameter CmdPara) == true)
            {
          
                // write config to flash (speichern fehlerzähler)
                valid &= CmdPara.WriteToDevice((UInt32)0x55aa);
                // wait for write speichern // save errors
                Thread.Sleep(100);
                valid &= CmdPara.WriteToDevice((UInt32)0xaa55);
                Thread.Sleep(3000);
                valid &= CmdPara.WriteToDevice((UInt32)1);
                Thread.Sleep(3000);
                valid &= CmdPara.WriteToDevice((UInt32)2);
                Thread.Sleep(3000);
                return valid;
            }
            return false;
        }
        /// <summary>
        /// Reads the GUID from the device and checks whether a backup file with that name exists.
        /// Any error while building the path gives false.
        /// </summary>
        private Boolean IsParameterFileSaved()
        {
            if (updateDevice.Parameters.TryGetValue((ushort)UpdateProcessParameter_e.UPDATE_PARAMETER_DEVICE_GUID, out Parameter GuidPara) == false)
                return false;
            GuidPara.ReadFromDevice();
            String WriteParPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            String FileName = GuidPara.Value(0) + "_" + GuidPara.Value(1) + ".xml";
            try
            {
                FileInfo FileReading = new FileInfo(Path.Combine(WriteParPath, "HERMESelectronic", FileName));
                if (FileReading.Exists == true)
                    return true;
            }
            catch
            {

            }
            return false;
        }
        /// <summary>
        /// Writes the parameter backup back to the device and deletes the backup file only after a
        /// complete upload. A backup that cannot be read returns false and the file is kept.
        /// </summary>
        private Boolean UploadParameterData()
        {
            ShowProgressEvent ShowProgressEvt = new ShowProgressEvent(ShowProgress);  // progress bar 
            ParameterInfoLesenProgressEventArg arg = new ParameterInfoLesenProgressEventArg(); // progress value
            AddString DelegateAddstring = new AddString(AddStringToListBox);
            TALTEDEX.Interface.Device Dev = updateDevice;
            Parameter DevModePara, GuidPara;
            int ParaIndex = 0;
            Boolean Finish = false;
            Boolean Result = true;
            try
            {
                if (updateDevice.Parameters.TryGetValue((ushort)UpdateProcessParameter_e.UPDATE_PARAMETER_UPLOAD_IN_PROGRESS, out DevModePara) == false)
                    return false;

                if (updateDevice.Parameters.TryGetValue((ushort)UpdateProcessParameter_e.UPDATE_PARAMETER_DEVICE_GUID, out GuidPara) == false)
                    return false;
                // The upload-in-progress flag is set before any parameter is written.
                Result &= DevModePara.WriteToDevice((UInt16)1);
                Result &= GuidPara.ReadFromDevice();

                if (Result == false)
                    return false;

                String WriteParPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                String FileName = GuidPara.Value(0) + "_" + GuidPara.Value(1) + ".xml";

                Device WriteDevice = Device.ReadFromFile(Path.Combine(WriteParPath, "HERMESelectronic", FileName));
                if (WriteDevice != null)
                {
                    arg.Maximum = WriteDevice.Parameters.Values.Count;
                    
                    // iterate through all parameter data
                    foreach (Parameter para in WriteDevice.Parameters.Values)
                    {
                        ParaIndex++;

                        // Parameters that the device no longer has are skipped without error.
                        if (Dev.Parameters.TryGetValue(para.ParameterID, out Parameter DevPara) == true)
                        {
                            Boolean WriteParameter = true;

                            // check for unwanted parameters
                            if ((para.ParameterID == 720) || (para.ParameterID == 721) || (para.ParameterID == 722) || // no upload of error list
                                (para.ParameterID == 723) || (para.ParameterID == 724) || (para.ParameterID == 725) || // no upload of error list
                                (para.ParameterID == 726) || (para.ParameterID == 727) || (para.ParameterID == 728) || // no upload of error list
                                (para.ParameterID == 730) || (para.ParameterID == 731) ) // no upload user name
                            {
                                WriteParameter = false;
                            }
                            else
                            {
                                // check for constant parameters
                                WriteParameter &= ((DevPara.AccessModes & ParameterAccess.Flag.Write) != 0);
                                // These two are the triggers that RestartFirmware and
                                // StartBootloader write; restoring them could restart the device
                                // in the middle of the upload.
                                WriteParameter &= (para.ParameterID != (ushort)UpdateProcessParameter_e.UPDATE_PARAMETER_RESET_DEVICE);
                                WriteParameter &= (para.ParameterID != (ushort)UpdateProcessParameter_e.UPDATE_PARAMETER_START_BOOTLOADER);
                            }
                            // write to device
                            if (WriteParameter == true)
                            {
                                // 200 ms per written parameter. Example: 500 writable parameters
                                // take at least 100 s.
                                DevPara.WriteToDevice(para.Values);
                                System.Threading.Thread.Sleep(200);
                            }
                        }
                        // add progress output
                        arg.Value = ParaIndex;
                        this.Invoke(ShowProgressEvt, new object[] { this, arg });  // update progress bar
                    }
                    // update progress bar with final state
                    this.Invoke(ShowProgressEvt, new object[] { this, arg });
                    this.Invoke(DelegateAddstring, new object[] { TextTranslator.GetString("EinstellungenWerdenGespeichert") });

                    // write device parameters to flash
                    Dev.Parameters[(ushort)UpdateProcessParameter_e.UPDATE_PARAMETER_FLASH_CMD].WriteToDevice((UInt32)1);
                    Thread.Sleep(1000);
                    Dev.Parameters[(ushort)UpdateProcessParameter_e.UPDATE_PARAMETER_FLASH_CMD].WriteToDevice((UInt32)1);
                    Thread.Sleep(1000);
                    Dev.Parameters[(ushort)UpdateProcessParameter_e.UPDATE_PARAMETER_FLASH_CMD].WriteToDevice((UInt32)2);
                    Thread.Sleep(1000);
                    Dev.Parameters[(ushort)UpdateProcessParameter_e.UPDATE_PARAMETER_FLASH_CMD].WriteToDevice((UInt32)2);
                    Thread.Sleep(1000);
                    Dev.Parameters[(ushort)UpdateProcessParameter_e.UPDATE_PARAMETER_FLASH_CMD].WriteToDevice((UInt32)2);
                    Thread.Sleep(1000);

                    Finish = true;
                }
            }
            catch
            {
                return false;
            }
            // Finish is false when the backup could not be read. A failed delete is ignored and
            // still returns true.
            if (Finish == true)
            {
                try
                {
                    System.IO.File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HERMESelectronic", GuidPara.Value(0) + "_" + GuidPara.Value(1) + ".xml"));
                }
                catch (Exception)
                {
                }
                return true;
            }

            return false;

        }
        /// <summary>
        /// Formats the application file system. Only for firmware with a version number above 127;
        /// older versions return true without touching the device.
        /// </summary>
        private Boolean DeleteApplicationData()
        {
            ShowProgressEvent ShowProgressEvt = new ShowProgressEvent(ShowProgress);  // progress bar 
            ParameterInfoLesenProgressEventArg arg = new ParameterInfoLesenProgressEventArg(); // progress value
            Boolean valid = true;
            valid &= updateDevice.Parameters.TryGetValue(2, out Parameter FirmwareMajorPara);
            valid &= updateDevice.Parameters.TryGetValue(3, out Parameter FirmwareMinorPara);
            uint VersionNumber = 0;
            // Version number = major * 100 + minor. Example: 1.28 gives 128 and is formatted; 1.27
            // gives 127 and is skipped.
            VersionNumber = (uint)(FirmwareMajorPara.ReadFromDevice<byte>(0)) * 100;
            VersionNumber += FirmwareMinorPara.ReadFromDevice<byte>(0);
            if (valid == false)
                return true;
            if (VersionNumber <= 127)
                return true;

            AddString DelegateAddstring = new AddString(AddStringToListBox);
            Byte FileSystemStateRead = 0;



            if (updateDevice.Parameters.TryGetValue((ushort)FT_Parameter.PARA_ID_FT_Filename, out Parameter FsFilePara) == false)
                return false;

            if (updateDevice.Parameters.TryGetValue((ushort)FT_Parameter.PARA_ID_FT_Cmd, out Parameter FsStatePara) == false)
                return false;

            if (updateDevice.Parameters.TryGetValue((ushort)FT_Parameter.PARA_ID_FT_Data, out Parameter FsWriteDataPara) == false)
                return false;

            if (updateDevice.Parameters.TryGetValue((ushort)FT_Parameter.PARA_ID_FT_DataLength, out Parameter FsWriteLengthPara) == false)
                return false;
            if (updateDevice.Parameters.TryGetValue((ushort)FT_Parameter.PARA_ID_FT_Crc, out Parameter FsCrcPara) == false)
                return false;


            // Progress counts polls, not bytes; 5000 matches the poll limit below.
            arg.Maximum = 5000;
            arg.Value = 0;
            this.Invoke(ShowProgressEvt, new object[] { this, arg });      // update progress bar


            valid &= FsStatePara.WriteToDevice((Byte)FileSystemWriteState.FS_STATE_DELETE);
            int Count = 0;
            // Polls up to 5000 times while the state still reads FS_STATE_DELETE, each poll 10 ms
            // plus the read time, so at least 50 s.
            do
            {
                arg.Value = Count;
                this.Invoke(ShowProgressEvt, new object[] { this, arg });      // update progress bar
                FileSystemStateRead = FsStatePara.ReadFromDevice<byte>(0);
                System.Threading.Thread.Sleep(10);
            } while (FileSystemStateRead == (byte)FileSystemWriteState.FS_STATE_DELETE && Count++ < 5000);
            arg.Value = arg.Maximum;
            this.Invoke(ShowProgressEvt, new object[] { this, arg });      // update progress bar
            // Fixed 5 s pause after the format, also when it failed.
            System.Threading.Thread.Sleep(5000);
            // Count reaching 5000 means the format never finished within the poll limit.
            if ((FileSystemStateRead == (byte)FileSystemWriteState.FS_STATE_ERROR) || (valid == false) || (Count >= 5000))
                return false;
            return true;
        }
        /// <summary>
        /// Uploads each application file in 256-byte blocks, closes it and compares the device CRC
        /// with the local one. Each file gets up to 4 attempts; the first file that fails them all
        /// ends the upload with false.
        /// </summary>
        private Boolean UploadApplicationData()
        {
            ShowProgressEvent ShowProgressEvt = new ShowProgressEvent(ShowProgress);  // progress bar 
            ParameterInfoLesenProgressEventArg arg = new ParameterInfoLesenProgressEventArg(); // progress value

            AddString DelegateAddstring = new AddString(AddStringToListBox);
            Byte[] fsWriteData = new Byte[256];
            Byte[] fsReadData = new Byte[256];
            int readout = 0;
            int retry;
            Byte FileSystemStateRead = 0;
            String FileName;
            Boolean valid = true;
            // Stays S:\ when the version parameters are missing.
            String AppPath = "S:\\";

            valid &= updateDevice.Parameters.TryGetValue(2, out Parameter FirmwareMajorPara);
            valid &= updateDevice.Parameters.TryGetValue(3, out Parameter FirmwareMinorPara);
            uint VersionNumber = 0;
            VersionNumber  = (uint)(FirmwareMajorPara.ReadFromDevice<byte>(0)) * 100;
            VersionNumber += FirmwareMinorPara.ReadFromDevice<byte>(0);
            if (valid == true)
            {
                // Same version threshold as DeleteApplicationData, so the formatted file system
                // and the target drive agree.
                if (VersionNumber > 127)
                    AppPath = "F0:\\";
                else
                    AppPath = "S:\\";
            }
        
            // upload file to CF Path
            valid = true;

            if (updateDevice.Parameters.TryGetValue((ushort)FT_Parameter.PARA_ID_FT_Filename, out Parameter FsFilePara) == false)
                return false;

            if (updateDevice.Parameters.TryGetValue((ushort)FT_Parameter.PARA_ID_FT_Cmd, out Parameter FsStatePara) == false)
                return false;

            if (updateDevice.Parameters.TryGetValue((ushort)FT_Parameter.PARA_ID_FT_Data, out Parameter FsWriteDataPara) == false)
                return false;

            if (updateDevice.Parameters.TryGetValue((ushort)FT_Parameter.PARA_ID_FT_DataLength, out Parameter FsWriteLengthPara) == false)
                return false;
            if (updateDevice.Parameters.TryGetValue((ushort)FT_Parameter.PARA_ID_FT_Crc, out Parameter FsCrcPara) == false)
                return false;

            foreach (ApplicationFile File in FileList )
            {
                // Every attempt starts again at file creation and rewrites the whole file.
                retry = 4;
                Boolean FinishOk = true;
                 // Subfolders are flattened into the file name. Example: "img/logo.bmp" with
                 // version 128 becomes "F0:\img_logo.bmp".
                 FileName = AppPath + File.FileName;

                // windows
                FileName = FileName.Replace("/", "_");  // linux trenner -> windows  trenner

                do
                {
                    retry--;
                    int Count = 0;
                    FinishOk = true; // reset status  
                    // init upload
                    arg.Maximum = (int)File.FileSize;
                    arg.Value = 0;
                    this.Invoke(ShowProgressEvt, new object[] { this, arg });      // update progress bar
                    valid &= FsFilePara.WriteToDevice<String>(FileName);
                    valid &= FsStatePara.WriteToDevice((Byte)FileSystemWriteState.FS_STATE_CREATE);

                    // Waits up to about 1000 polls of 10 ms while the state still reads
                    // FS_STATE_CREATE; Count at or below 0 means it never left that state.
                    Count = 1000;
                    do
                    {
                        FileSystemStateRead = FsStatePara.ReadFromDevice<byte>(0);
                        System.Threading.Thread.Sleep(10);

                    } while ((FileSystemStateRead == (Byte)FileSystemWriteState.FS_STATE_CREATE) && (Count-- > 0));
                    // wait for create prozess
                    if ((FileSystemStateRead == (byte)FileSystemWriteState.FS_STATE_ERROR) || (valid == false) || (Count<=0))
                    {
                        FinishOk = false;
                    }

                    // write file into device
                    MemoryStream WriteFile = new MemoryStream(File.FileData);
                    WriteFile.Seek(0, System.IO.SeekOrigin.Begin);
                    UInt32 WriteCnt = 0;
                    if (FinishOk == true)
                    {
                        // write file begins
                        do
                        {
                            // The last block is usually short. Example: 600 bytes go out as 256,
                            // 256 and 88. Bytes past readout are left over from the previous block
                            // and are still sent; the length parameter tells the device how many
                            // count.
                            readout = WriteFile.Read(fsWriteData, 0, 256);
                            WriteCnt += (UInt32)readout;
                            if (readout > 0)
                            {

                                // Each block is written and read back up to 5 times; only its
                                // first readout bytes are compared.
                                Count = 4;
                                do
                                {
                                    valid = FsWriteDataPara.WriteToDevice(fsWriteData);
                                    valid &= FsWriteLengthPara.WriteToDevice((UInt32)readout);
                                    fsReadData = FsWriteDataPara.ReadFromDevice<byte>();
                                    for (int cn = 0; cn < readout; cn++)
                                        valid &= fsReadData[cn] == fsWriteData[cn];
                                   
                                } while ((valid == false) && (Count-- > 0));
                                // The write command is sent even after 5 failed read-backs; the
                                // failure is carried in valid and marks the attempt as failed.
                                valid &= FsStatePara.WriteToDevice((byte)FileSystemWriteState.FS_STATE_WRITE);
                                Count = 1000;

                                do
                                {
                                    System.Threading.Thread.Sleep(10);
                                    FileSystemStateRead = FsStatePara.ReadFromDevice<byte>(0);
                                } while ((FileSystemStateRead == (Byte)FileSystemWriteState.FS_STATE_WRITE) && (Count-- > 0));

                                if ((FileSystemStateRead == (byte)FileSystemWriteState.FS_STATE_ERROR) || (valid == false) || (Count<=0))
                                {
                                    FinishOk = false;
                                }
                            }
                            // Progress in bytes, so Value ends at FileSize once the end of the
                            // stream is reached.
                            arg.Value += readout;
                            this.Invoke(ShowProgressEvt, new object[] { this, arg });      // update progress bar

                        } while (readout != 0);
                        // wait for close file
                        valid = FsStatePara.WriteToDevice((byte)FileSystemWriteState.FS_STATE_CLOSE);

                        // The close command is sent even when a block failed, so the device does
                        // not keep the file open.
                        Count = 1000;
                        do
                        {
                            System.Threading.Thread.Sleep(10);
                            FileSystemStateRead = updateDevice.Parameters[(ushort)FT_Parameter.PARA_ID_FT_Cmd].ReadFromDevice<byte>(0);
                        } while ((FileSystemStateRead == (Byte)FileSystemWriteState.FS_STATE_CLOSE) && (Count-- > 0));
                        if ((FileSystemStateRead == (byte)FileSystemWriteState.FS_STATE_ERROR) || (valid == false) || (Count <= 0))
                        {
                            FinishOk = false;
                        }
                    }
                    System.Threading.Thread.Sleep(50);

                    WriteFile.Seek(0, System.IO.SeekOrigin.Begin);
                    // CRC over the whole file from the start of the stream, seeded with all ones
                    // and without a final inversion. It must equal what the device reports in the
                    // CRC parameter after FS_STATE_CHECK_FILE.
                    UInt32 calcCrcValue = UInt32.MaxValue;
                    UInt32 readCrcValue;
                    if (FinishOk == true)
                    {
                        WriteCnt = 0;
                        do
                        {
                            readout = WriteFile.Read(fsWriteData, 0, 256);
                            WriteCnt += (UInt32)readout;
                            int InnerCount = 0;
                            for (InnerCount = 0; InnerCount < readout; InnerCount++)
                                calcCrcValue = CRC32AddInt( calcCrcValue, fsWriteData[InnerCount]);

                        } while (readout != 0);
                     
                        valid = FsStatePara.WriteToDevice((Byte)FileSystemWriteState.FS_STATE_CHECK_FILE);

                        Count = 1000;
                        do
                        {
                            System.Threading.Thread.Sleep(10);
                            FileSystemStateRead = updateDevice.Parameters[(ushort)FT_Parameter.PARA_ID_FT_Cmd].ReadFromDevice<byte>(0);
                        } while ((FileSystemStateRead == (Byte)FileSystemWriteState.FS_STATE_CHECK_FILE) && (Count-- > 0));
                        if ((FileSystemStateRead == (byte)FileSystemWriteState.FS_STATE_ERROR) || (valid == false) || (Count <= 0))
                        {
                            FinishOk = false;
                        }
                    }
                    if (FinishOk == true)
                    {
                        readCrcValue = FsCrcPara.ReadFromDevice<UInt32>(0);
                        if (readCrcValue != calcCrcValue)
                            FinishOk = false;
                    }
                    // A new MemoryStream is created for each attempt, so closing it here does not
                    // affect a retry.
                    WriteFile.Close();


                } while ((retry > 0) && (FinishOk == false));
                // Files written before the failing one stay on the device.
                if (FinishOk == false)
                    return false;

                // Added only once per file, whatever the number of attempts.
                OverallArg.Value += (int)File.FileSize;
                this.Invoke(ShowOverallProgressEvt, new object[] { this, OverallArg });

            }
            return true;

        }

        /// <summary>
        /// Bitwise CRC-32 with the reflected polynomial, LSB first, always over 32 bits of data.
        /// Fed one byte per call, each byte is followed by 24 zero bits in the shift, so the result
        /// differs from the usual byte-wise CRC-32; the device must compute it the same way for the
        /// comparison to pass.
        /// </summary>
        private UInt32 CRC32AddInt(UInt32 crc, UInt32 data)
        {
            // adsd byte with reversing
            for (uint cn = 0; cn < 32; cn++)
            {
                UInt32 local_data = ((data >> 0x00) & 1);
                UInt32 local_crc = (crc >> 0x00) & 1;
                if (local_crc != local_data)
                    crc = (crc >> 1) ^ CRC32POLYREV;
                else
                    crc >>= 1;
                data >>= 1;
            }
            return crc;
        }
        /// <summary>
        /// length is the exclusive end index, not a count: it covers Adr[StartIndex] to Adr[length
        /// - 1].
        /// </summary>
        private UInt32 CalcCRC32(UInt32 StartValue, UInt32[] Adr, UInt32 length, UInt32 StartIndex)
        {
            for (UInt32 cn = StartIndex; cn < length; cn++)
            {
                UInt32 temp = Adr[cn];
                StartValue = CRC32AddInt(StartValue, temp);
            }
            return StartValue;
        }
        /// <summary>
        /// Copies through BinaryFormatter, so T and everything it references must be marked
        /// serializable; otherwise Serialize throws. The copy shares no references with obj.
        /// </summary>
        public static T DeepClone<T>(T obj)
        {
            using (var ms = new MemoryStream())
            {
                var formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                formatter.Serialize(ms, obj);
                ms.Position = 0;

                return (T)formatter.Deserialize(ms);
            }
        }

        #endregion
    }
}
