using System;
using System.Windows.Forms;

namespace KWL_Update
{
    public partial class ErrorPanel : UserControl
    {
        public EventHandler OnSelectionNext;
        public EventHandler OnSelectionBack;

        TranslationManager Translator = new TranslationManager();

        public ErrorPanel()
        {
            InitializeComponent();
            LBL_Fehler.Text = Translator.GetString("Fehler");
            LBL_FehlerText.Text = Translator.GetString("UpdateNichtMoeglich");
        }

        public void CreateView()
        {
            ButtonWithoutIcon btn_Beenden = new ButtonWithoutIcon();

            btn_Beenden.BTN_Index = 0;
            btn_Beenden.IsSelected = false;
            btn_Beenden.ButtonSelectText(Translator.GetString("Beenden"));
            btn_Beenden.ButtonPressed -= BTN_Next_Clicked;
            btn_Beenden.ButtonPressed += BTN_Next_Clicked;

            splitContainer1.Panel2.Controls.Clear();
            splitContainer1.Panel2.Controls.Add(btn_Beenden);
            splitContainer1.Panel2.Show();

            ResizeToFit();
        }

        public void ResizeToFit()
        {
            int n = 1;

            // Form1 passt die Groesse schon im InitializeComponent an, bevor das Panel eingefuegt ist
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

        private void BTN_Next_Clicked(object sender, EventArgs e)
        {
            this.OnSelectionNext.Invoke(this, EventArgs.Empty);
        }
    }
}
