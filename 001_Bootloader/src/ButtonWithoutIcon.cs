/*
 * A user control wrapping a button that forwards each click to subscribers of ButtonPressed, with
 * the control itself as sender.
 */
using System;
using System.Windows.Forms;

namespace KWL_Update
{
    public partial class ButtonWithoutIcon : UserControl
    {
        public UInt16 BTN_Index;
        public UInt16 BTN_SubIndex;

        public EventHandler ButtonPressed;

        public bool IsSelected;

        public ButtonWithoutIcon()
        {
            InitializeComponent();
        }
        public void ButtonSelectText(string Text)
        {
            BTN.Text = Text;
        }

        private void BTN_Click(object sender, EventArgs e)
        {
            // ButtonPressed must be assigned before the first click, since Invoke is called here
            // without a null check.
            ButtonPressed.Invoke(this,EventArgs.Empty);
        }
    }
}
