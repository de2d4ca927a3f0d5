using System;
using System.IO;
using System.Windows.Forms;

namespace KWL_Update
{
    public partial class InfoPanel : UserControl
    {
        public EventHandler OnSelectionNext;
        public EventHandler OnSelectionBack;

        /// <summary>
        /// vom Benutzer gewaehlte Update-Datei (.firmware oder Update-Paket)
        /// </summary>
        public string FileName = "";

        TranslationManager Translator = new TranslationManager();

        public InfoPanel()
        {
            InitializeComponent();
            LBL_Anlageninformationen.Text = Translator.GetString("Anlageninformationen");
            LBL_UpdateDatei.Text = Translator.GetString("UpdateDatei");
            LBL_DateiName.Text = Translator.GetString("KeineDateiGewaehlt");
        }

        public void CreateView(Device_Info MyDeviceInfo)
        {
            ButtonWithoutIcon btn_Datei = new ButtonWithoutIcon();
            ButtonWithoutIcon btn_Next = new ButtonWithoutIcon();

            btn_Datei.BTN_Index = 0;
            btn_Datei.IsSelected = false;
            btn_Datei.ButtonSelectText(Translator.GetString("DateiAuswaehlen"));
            btn_Datei.ButtonPressed -= BTN_Datei_Clicked;
            btn_Datei.ButtonPressed += BTN_Datei_Clicked;

            btn_Next.BTN_Index = 1;
            btn_Next.IsSelected = false;
            btn_Next.ButtonSelectText(Translator.GetString("Weiter"));
            btn_Next.ButtonPressed -= BTN_Next_Clicked;
            btn_Next.ButtonPressed += BTN_Next_Clicked;

            splitContainer1.Panel2.Controls.Clear();
            splitContainer1.Panel2.Controls.Add(btn_Datei);
            splitContainer1.Panel2.Controls.Add(btn_Next);

            LBX_AnlagenInfo.Items.Clear();

            if (MyDeviceInfo.IsValidFirmwareInfo)
            {
                LBX_AnlagenInfo.Items.Add(Translator.GetString("Typ") + " " + MyDeviceInfo.FirmwareName);
                LBX_AnlagenInfo.Items.Add(MyDeviceInfo.GetFirmwareVersionString());
                LBX_AnlagenInfo.Items.Add(Translator.GetString("Groesse") + " " + MyDeviceInfo.FirmwareSize.ToString());
                LBX_AnlagenInfo.Items.Add(Translator.GetString("Checksum") + " 0x" + MyDeviceInfo.FirmwareChecksum.ToString("X8"));
                LBX_AnlagenInfo.Items.Add(Translator.GetString("LetztesUpdate") + " " + MyDeviceInfo.GetUpdateDateTime());
            }
            else
            {
                LBX_AnlagenInfo.Items.Add(Translator.GetString("Typ") + " -");
                LBX_AnlagenInfo.Items.Add(MyDeviceInfo.GetFirmwareVersionString());
                LBX_AnlagenInfo.Items.Add(Translator.GetString("Groesse") + " -");
                LBX_AnlagenInfo.Items.Add(Translator.GetString("Checksum") + " -");
                LBX_AnlagenInfo.Items.Add(Translator.GetString("LetztesUpdate") + " -");
            }

            LBX_AnlagenInfo.Update();

            splitContainer1.Panel2.Show();

            ResizeToFit();
        }

        public void ResizeToFit()
        {
            int n = 1;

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
            foreach (Control c in splitContainer1.Panel2.Controls)
            {
                c.Left = (this.Parent.Width / 4) - c.Width / 2;
                c.Top = ((this.Parent.Height / (splitContainer1.Panel2.Controls.Count) / 2) * n) - c.Height / 2;
                n++;
            }
        }

        /// <summary>
        /// Update-Datei auswaehlen
        /// </summary>
        private void ChooseFile()
        {
            OpenFileDialog Dialog = new OpenFileDialog();
            Dialog.Filter = "Alle Dateien (*.*)|*.*|Firmware (*.firmware)|*.firmware";
            if (Dialog.ShowDialog() == DialogResult.OK)
            {
                FileName = Dialog.FileName;
                LBL_DateiName.Text = Path.GetFileName(FileName);
            }
        }

        private void BTN_Datei_Clicked(object sender, EventArgs e)
        {
            ChooseFile();
        }

        private void BTN_Next_Clicked(object sender, EventArgs e)
        {
            if (FileName == "")
                ChooseFile();
            if (FileName == "")
                return;
            this.OnSelectionNext.Invoke(this, EventArgs.Empty);
        }
    }
}
