/*
 * Shows, side by side, the firmware the device reports and the firmware in the update file, with
 * Start and Back buttons in the right half. The constructor translates the two headings once.
 * CreateView fills both list boxes and rebuilds the buttons, then calls ResizeToFit, which sizes
 * the control to its parent and centers the children of each half. A host reacts to the buttons
 * only through OnSelectionNext and OnSelectionBack, which receive this panel as sender.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace KWL_Update
{
    public partial class FileOpenPanel : UserControl
    {
        /// <summary>
        /// Public delegate fields, so the host assigns or adds handlers directly; Start raises
        /// OnSelectionNext and Back raises OnSelectionBack.
        /// </summary>
        public EventHandler OnSelectionNext;
        public EventHandler OnSelectionBack;
        
        TranslationManager Translator = new TranslationManager();

        public FileOpenPanel()
        {
            InitializeComponent();
            LBL_Anlageninformationen.Text = Translator.GetString("Anlageninformationen");
            LBL_UpdateInformationen.Text = Translator.GetString("UpdateInformationen");
        }

        /// <summary>
        /// MyDeviceInfo fills the left list and UpdateInfo the right. When the device firmware info
        /// is not valid, each row shows "-" except the version row, which always comes from
        /// GetFirmwareVersionString.
        /// </summary>
        public void CreateView(Device_Info MyDeviceInfo, Device_Info UpdateInfo)
        {
            ButtonWithoutIcon btn_Start = new ButtonWithoutIcon();
            ButtonWithoutIcon btn_Back = new ButtonWithoutIcon();

            btn_Start.BTN_Index = 0;
            btn_Start.IsSelected = false;
            btn_Start.ButtonSelectText(Translator.GetString("Start"));
            // Removing before adding keeps a single subscription per handler; on a freshly created
            // button the removal does nothing.
            btn_Start.ButtonPressed -= BTN_Start_Clicked;
            btn_Start.ButtonPressed += BTN_Start_Clicked;

            btn_Back.BTN_Index = 1;
            btn_Back.IsSelected = false;
            btn_Back.ButtonSelectText(Translator.GetString("Zurueck"));
            btn_Back.ButtonPressed -= BTN_Back_Clicked;
            btn_Back.ButtonPressed += BTN_Back_Clicked;

            // In WinForms, disposing a child also removes it from its parent, so index 0 moves to
            // the next old control until the panel is empty.
            while (splitContainer1.Panel2.Controls.Count > 0)
                splitContainer1.Panel2.Controls[0].Dispose();
            splitContainer1.Panel2.Controls.Clear();
            // Adding order sets the vertical order in ResizeToFit: Start lands in slot 1 and Back
            // in slot 2.
            splitContainer1.Panel2.Controls.Add(btn_Start);
            splitContainer1.Panel2.Controls.Add(btn_Back);

            LBX_AnlagenInfo.Items.Clear();

            if (MyDeviceInfo.IsValidFirmwareInfo)
            {
                LBX_AnlagenInfo.Items.Add(Translator.GetString("Typ") + " " + MyDeviceInfo.FirmwareName);
                LBX_AnlagenInfo.Items.Add(MyDeviceInfo.GetFirmwareVersionString());
                LBX_AnlagenInfo.Items.Add(Translator.GetString("Groesse") + " " + MyDeviceInfo.FirmwareSize.ToString());
                // X8 gives eight upper-case hex digits with leading zeros, for example 0x0001ABCD.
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

            LBX_UpdateInfo.Items.Clear();
            LBX_UpdateInfo.Items.Add(Translator.GetString("Typ") + " " + UpdateInfo.FirmwareName);
            LBX_UpdateInfo.Items.Add(UpdateInfo.GetFirmwareVersionString());
            LBX_UpdateInfo.Items.Add(Translator.GetString("Groesse") + " " + UpdateInfo.FirmwareSize.ToString());
            LBX_UpdateInfo.Items.Add(Translator.GetString("Checksum") + " 0x"+UpdateInfo.FirmwareChecksum.ToString("X8"));
            LBX_UpdateInfo.Items.Add(Translator.GetString("Erstellt") + " " + UpdateInfo.DeviceInfoText);
            LBX_UpdateInfo.Update();

            splitContainer1.Panel2.Show();

            ResizeToFit();
        }

        /// <summary>
        /// With the splitter at half the parent width, Parent.Width / 4 is the horizontal middle of
        /// each half in panel coordinates. Children in the left half are only moved sideways.
        /// Children in the right half are also spaced vertically. For a 500-wide parent, a 238-wide
        /// button gets Left = 125 - 119 = 6.
        /// </summary>
        public void ResizeToFit()
        {
            int n=1;

            this.Width = this.Parent.Width;
            this.Height = this.Parent.Height;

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
                // Slot height is Parent.Height / count / 2, using integer division, and child n is
                // centered at slot * n. For height 500 and two 56-high buttons, the slot is 125,
                // Start's Top is 125 - 28 = 97 and Back's Top is 250 - 28 = 222.
                c.Top = ((this.Parent.Height / (splitContainer1.Panel2.Controls.Count) / 2) * n) - c.Height / 2;
                n++;
            }
        }

        private void BTN_Start_Clicked(object sender, EventArgs e)
        {

            ButtonWithoutIcon btn = sender as ButtonWithoutIcon;
            
            // The handler gets this panel as sender, not the button, and EventArgs.Empty.
            this.OnSelectionNext.Invoke(this, EventArgs.Empty);
        }

        private void BTN_Back_Clicked(object sender, EventArgs e)
        {
            ButtonWithoutIcon btn = sender as ButtonWithoutIcon;
            this.OnSelectionBack.Invoke(this, EventArgs.Empty);
        }
    }
}
