/*
 * Lets the user pick an update file and shows the device's firmware information before moving on.
 * The constructor fills the fixed labels. CreateView rebuilds the right half with a file button
 * and a next button, then fills the list from the given Device_Info. The chosen path stays in
 * FileName, and OnSelectionNext is raised only once that path is non-empty.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace KWL_Update
{
    public partial class InfoPanel : UserControl
    {
        /// <summary>
        /// Raised by the next button, and only once FileName holds a chosen file.
        /// </summary>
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

            // Disposing a control removes it from Panel2, so the loop keeps taking index 0 until
            // the buttons from an earlier CreateView call are gone.
            while (splitContainer1.Panel2.Controls.Count > 0)
                splitContainer1.Panel2.Controls[0].Dispose();
            splitContainer1.Panel2.Controls.Clear();
            splitContainer1.Panel2.Controls.Add(btn_Datei);
            splitContainer1.Panel2.Controls.Add(btn_Next);

            PanelLayout.ShowFirmwareInfo(LBX_AnlagenInfo, MyDeviceInfo, Translator);

            splitContainer1.Panel2.Show();

            // Must run after the buttons are added, because ResizeToFit spreads Panel2's children
            // over its height; with two buttons on a 500-pixel parent, their centres land at 125
            // and 375.
            ResizeToFit();
        }

        public void ResizeToFit()
        {
            PanelLayout.ResizeToFit(this, splitContainer1, true);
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
            // Pressing next without a chosen file opens the dialog first; if the user cancels,
            // FileName stays empty and nothing is raised.
            if (FileName == "")
                ChooseFile();
            if (FileName == "")
                return;
            this.OnSelectionNext.Invoke(this, EventArgs.Empty);
        }
    }
}
