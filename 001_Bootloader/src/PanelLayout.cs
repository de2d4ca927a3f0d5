using System.Windows.Forms;

namespace KWL_Update
{
    /// <summary>
    /// Gemeinsames der Panels (wie FileOpenPanel): Anpassen an das Elternelement und Anzeige der Firmware-Informationen
    /// </summary>
    static class PanelLayout
    {
        /// <summary>
        /// Panel auf die Groesse des Elternelements; die Inhalte beider Haelften mittig, Knoepfe rechts auf Wunsch
        /// gleichmaessig uebereinander verteilt. Form1 passt die Groesse schon im InitializeComponent an, bevor das
        /// Panel eingefuegt ist: dann geschieht nichts.
        /// </summary>
        public static void ResizeToFit(UserControl Panel, SplitContainer Split, bool KnoepfeVerteilen)
        {
            // 1-based slot of the current Panel2 control.
            int n = 1;

            if (Panel.Parent == null)
                return;

            Panel.Width = Panel.Parent.Width;
            Panel.Height = Panel.Parent.Height;

            Split.Width = Panel.Parent.Width;
            Split.Height = Panel.Parent.Height;
            // With the splitter in the middle, each half is Width/2 wide, so its centre lies at
            // Width/4.
            Split.SplitterDistance = Panel.Parent.Width / 2;

            foreach (Control c in Split.Panel1.Controls)
            {
                // Centres the control within its half, e.g. parent width 500 and control width 242
                // give Left 125 - 121 = 4.
                c.Left = (Panel.Parent.Width / 4) - c.Width / 2;
            }
            foreach (Control c in Split.Panel2.Controls)
            {
                c.Left = (Panel.Parent.Width / 4) - c.Width / 2;
                if (KnoepfeVerteilen)
                    c.Top = ((Panel.Parent.Height / (Split.Panel2.Controls.Count) * (2 * n - 1) / 2)) - c.Height / 2;
                n++;
            }
        }

        /// <summary>
        /// Firmware-Informationen in die Liste eintragen; ohne gueltige Informationen oder Firmware-Name nur Striche
        /// </summary>
        public static void ShowFirmwareInfo(ListBox Liste, Device_Info Info, TranslationManager Translator)
        {
            Liste.Items.Clear();

            // A missing firmware name shows dashes even when the info is flagged valid.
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
    }
}
