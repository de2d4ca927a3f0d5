/*
 * Shows a heading, a text and a single button whose click raises OnSelectionNext. The heading and
 * text are translated in the constructor. The button label is stored as a key and translated only
 * when CreateView builds the button. CreateView must run before the panel shows any button.
 */
using System;
using System.Windows.Forms;

namespace KWL_Update
{
    public partial class IntroPanel : UserControl
    {
        /// <summary>
        /// BTN_Next_Clicked invokes this delegate directly. It must be assigned before the button
        /// can be clicked, or Invoke on null throws NullReferenceException.
        /// </summary>
        public EventHandler OnSelectionNext;
        public EventHandler OnSelectionBack;

        TranslationManager Translator = new TranslationManager();

        /// <summary>
        /// Holds the translation key, not the display text. CreateView translates it.
        /// </summary>
        string KnopfText;

        public IntroPanel()
            : this("Willkommen", "IntroText", "Weiter")
        {
        }

        /// <summary>
        /// Panel mit Ueberschrift, Text und einer Schaltflaeche, die OnSelectionNext ausloest (Texte als Schluessel
        /// des TranslationManager); das ErrorPanel ist dasselbe mit anderen Texten.
        /// </summary>
        protected IntroPanel(string Ueberschrift, string Text, string Knopf)
        {
            InitializeComponent();
            LBL_Willkommen.Text = Translator.GetString(Ueberschrift);
            LBL_IntroText.Text = Translator.GetString(Text);
            KnopfText = Knopf;
        }

        public void CreateView()
        {
            ButtonWithoutIcon btn_Next = new ButtonWithoutIcon();

            btn_Next.BTN_Index = 0;
            btn_Next.IsSelected = false;
            btn_Next.ButtonSelectText(Translator.GetString(KnopfText));
            // Removing before adding keeps exactly one subscription, even if this code runs on a
            // button that is already wired.
            btn_Next.ButtonPressed -= BTN_Next_Clicked;
            btn_Next.ButtonPressed += BTN_Next_Clicked;

            // Clearing first replaces the earlier button, so repeated CreateView calls do not
            // stack buttons.
            splitContainer1.Panel2.Controls.Clear();
            splitContainer1.Panel2.Controls.Add(btn_Next);
            splitContainer1.Panel2.Show();

            // Layout runs after the button is added, so its size is taken into account.
            ResizeToFit();
        }

        public void ResizeToFit()
        {
            PanelLayout.ResizeToFit(this, splitContainer1, true);
        }

        private void BTN_Next_Clicked(object sender, EventArgs e)
        {
            this.OnSelectionNext.Invoke(this, EventArgs.Empty);
        }
    }
}
