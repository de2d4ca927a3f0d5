/*
 * Shows the firmware before and after the update in two lists. Labels are translated in the
 * constructor. CreateView fills both lists from the two Device_Info objects through
 * PanelLayout.ShowFirmwareInfo, then lays out the panel.
 */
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
            PanelLayout.ShowFirmwareInfo(LBX_FirmwareVorher, OldDeviceInfo, Translator);
            PanelLayout.ShowFirmwareInfo(LBX_FirmwareNachher, NewDeviceInfo, Translator);

            // Layout runs after both lists are filled, so it uses their final content.
            ResizeToFit();
        }

        public void ResizeToFit()
        {
            PanelLayout.ResizeToFit(this, splitContainer1, false);
        }
    }
}
