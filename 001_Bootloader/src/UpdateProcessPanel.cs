/*
 * Shows the progress of a running update: a bar for the current step, a bar for the whole update
 * and a growing list of step descriptions. Labels are translated once in the constructor. After
 * that the caller pushes values through the Show and Add methods.
 */
using System;
using System.Windows.Forms;

namespace KWL_Update
{
    public partial class UpdateProcessPanel : UserControl
    {
        TranslationManager Translator = new TranslationManager();

        public UpdateProcessPanel()
        {
            InitializeComponent();
            LBL_UpdateLaeuft.Text = Translator.GetString("UpdateLaeuft");
            LBL_Schrittfortschritt.Text = Translator.GetString("Schrittfortschritt");
            LBL_Gesamtfortschritt.Text = Translator.GetString("Gesamtfortschritt");
            LBL_Updateschritte.Text = Translator.GetString("Updateschritte");
        }

        public void ResizeToFit()
        {
            PanelLayout.ResizeToFit(this, splitContainer1, false);
        }

        /// <summary>
        /// Fortschritt des laufenden Schritts in Prozent
        /// </summary>
        public void ShowStepProgres(int Progress)
        {
            // ProgressBar.Value throws ArgumentOutOfRangeException for values outside the bar's
            // Minimum..Maximum, so the caller must stay within that range.
            PBR_Schritt.Value = Progress;
        }

        /// <summary>
        /// Fortschritt des ganzen Updates in Prozent
        /// </summary>
        public void ShowOverallProgres(int Progress)
        {
            PBR_Gesamt.Value = Progress;
        }

        /// <summary>
        /// neuen Updateschritt in die Liste eintragen
        /// </summary>
        public void UpdateInfoItemAdd(string Text)
        {
            LBX_Updateschritte.Items.Add(Text);
            // Scrolls so the newest entry stays visible. For example, after the fifth item,
            // TopIndex becomes 4.
            LBX_Updateschritte.TopIndex = LBX_Updateschritte.Items.Count - 1;
        }
    }
}
