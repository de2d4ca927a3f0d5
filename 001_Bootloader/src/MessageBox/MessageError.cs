using System;
using System.Windows.Forms;

namespace KWL_Update.MessageBox
{
    /// <summary>
    /// Inhalt der Fehlermeldung; Form1 legt ihn in ein eigenes Fenster und zeigt es modal
    /// </summary>
    public partial class MessageError : UserControl
    {
        private Form HostForm;

        TranslationManager Translator = new TranslationManager();

        public MessageError(String ErrorText, String ErrorInfo)
        {
            InitializeComponent();
            LBL_ErrorText.Text = ErrorText;
            LBL_ErrorInfo.Text = ErrorInfo;
            BTN_OK.ButtonSelectText(Translator.GetString("OK"));
            BTN_OK.ButtonPressed += BTN_OK_Clicked;
        }

        /// <summary>
        /// Fenster, das die Meldung traegt; OK schliesst es
        /// </summary>
        public void AssignForm(Form Host)
        {
            HostForm = Host;
        }

        private void BTN_OK_Clicked(object sender, EventArgs e)
        {
            if (HostForm != null)
                HostForm.Close();
        }
    }
}
