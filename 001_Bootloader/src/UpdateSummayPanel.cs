using System;
using System.Windows.Forms;

namespace KWL_Update
{
    public partial class UpdateSummayPanel : UserControl
    {
        TranslationManager Translator = new TranslationManager();

        public UpdateSummayPanel()
        {
            InitializeComponent();
            LBL_FirmwareVorher.Text = Translator.GetString("FirmwareVorher");
            LBL_FirmwareNachher.Text = Translator.GetString("FirmwareNachher");
            LBL_UpdateAbgeschlossen.Text = Translator.GetString("UpdateAbgeschlossen");
        }

        public void CreateView(Device_Info OldDeviceInfo, Device_Info NewDeviceInfo)
        {
            ShowFirmwareInfo(LBX_FirmwareVorher, OldDeviceInfo);
            ShowFirmwareInfo(LBX_FirmwareNachher, NewDeviceInfo);

            ResizeToFit();
        }

        /// <summary>
        /// Firmware-Informationen in die Liste eintragen; ohne Firmware-Name (z.B. kein Flashen noetig) nur Striche
        /// </summary>
        private void ShowFirmwareInfo(ListBox Liste, Device_Info Info)
        {
            Liste.Items.Clear();

            if ((Info.IsValidFirmwareInfo) && (Info.FirmwareName != null))
            {
                Liste.Items.Add(Translator.GetString("Typ") + " " + Info.FirmwareName);
                Liste.Items.Add(Info.GetFirmwareVersionString());
                Liste.Items.Add(Translator.GetString("Groesse") + " " + Info.FirmwareSize.ToString());
                Liste.Items.Add(Translator.GetString("Checksum") + " 0x" + Info.FirmwareChecksum.ToString("X8"));
                Liste.Items.Add(Translator.GetString("LetztesUpdate") + " " + Info.GetUpdateDateTime());
            }
            else
            {
                Liste.Items.Add(Translator.GetString("Typ") + " -");
                Liste.Items.Add("Version -");
                Liste.Items.Add(Translator.GetString("Groesse") + " -");
                Liste.Items.Add(Translator.GetString("Checksum") + " -");
                Liste.Items.Add(Translator.GetString("LetztesUpdate") + " -");
            }

            Liste.Update();
        }

        public void ResizeToFit()
        {
            if (this.Parent == null)
                return;

            this.Width = this.Parent.Width;
            this.Height = this.Parent.Height;

            splitContainer1.Width = this.Parent.Width;
            splitContainer1.Height = this.Parent.Height;
            splitContainer1.SplitterDistance = this.Parent.Width / 2;

            foreach (Control c in splitContainer1.Panel1.Controls)
            {
                c.Left = (this.Parent.Width / 4) - c.Width / 2;
            }
        }
    }
}
