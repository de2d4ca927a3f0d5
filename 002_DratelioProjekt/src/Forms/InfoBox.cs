/*
 * A small dialog with three text lines, an optional progress bar and an optional OK button that
 * other threads can drive while it is open. The constructor fixes which parts show. The progress
 * setters and MoveProgress send each change through SetProgress, which moves it onto the window's
 * thread. Show opens a modal instance.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TALTEDEX.Interface.Forms
{
    /// <summary>
    /// Informations- und Fortschrittsfenster der Bibliothek (Gerätesuche, Initialisierung, Lesen der Werte).
    /// </summary>
    public class InfoBox : Form
    {
        public enum InfoBoxButtons
        {
            NONE,
            OK
        }

        public enum InfoBoxIcons
        {
            NORMAL,
            NORMAL_PROGRESS,
            ERROR
        }

        private Label labelLine1;
        private Label labelLine2;
        private Label labelLine3;
        private ProgressBar progressBar;
        private Button buttonOk;

        public InfoBox(String title, String line1, String line2, String line3, InfoBoxButtons buttons, InfoBoxIcons icon)
        {
            InitializeComponent();
            this.Text = title;
            labelLine1.Text = line1;
            labelLine2.Text = line2;
            labelLine3.Text = line3;
            // Only ERROR changes the text: line one turns red. NORMAL and NORMAL_PROGRESS differ
            // only in whether the bar shows.
            if (icon == InfoBoxIcons.ERROR) labelLine1.ForeColor = Color.Red;
            progressBar.Visible = (icon == InfoBoxIcons.NORMAL_PROGRESS);
            // With NONE there is no button; code can still close the box through a MoveProgress
            // argument with Quit set.
            buttonOk.Visible = (buttons == InfoBoxButtons.OK);
        }

        private void InitializeComponent()
        {
            this.labelLine1 = new Label();
            this.labelLine2 = new Label();
            this.labelLine3 = new Label();
            this.progressBar = new ProgressBar();
            this.buttonOk = new Button();
            this.SuspendLayout();

            this.labelLine1.Font = new Font(this.Font, FontStyle.Bold);
            this.labelLine1.SetBounds(12, 12, 360, 20);
            this.labelLine2.SetBounds(12, 36, 360, 20);
            this.labelLine3.SetBounds(12, 60, 360, 20);
            this.progressBar.SetBounds(12, 88, 360, 20);
            this.buttonOk.SetBounds(297, 116, 75, 25);
            this.buttonOk.Text = "OK";
            this.buttonOk.Click += new EventHandler(this.buttonOk_Click);

            this.ClientSize = new Size(384, 152);
            this.Controls.Add(this.labelLine1);
            this.Controls.Add(this.labelLine2);
            this.Controls.Add(this.labelLine3);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.buttonOk);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ResumeLayout(false);
        }

        private void buttonOk_Click(object sender, EventArgs e)
        {
            Close();
        }

        public int ProgressMinValue
        {
            get { return progressBar.Minimum; }
            set { SetProgress(delegate { progressBar.Minimum = value; }); }
        }

        public int ProgressMaxValue
        {
            get { return progressBar.Maximum; }
            set { SetProgress(delegate { progressBar.Maximum = value; }); }
        }

        public int ProgressValue
        {
            get { return progressBar.Value; }
            // Clamped to the bounds that hold when the change runs, because ProgressBar.Value
            // rejects values outside them; with 0..100, 150 becomes 100 and -5 becomes 0.
            set { SetProgress(delegate { progressBar.Value = Math.Max(progressBar.Minimum, Math.Min(progressBar.Maximum, value)); }); }
        }

        /// <summary>
        /// Führt eine Änderung im Thread des Fensters aus; Fehler (z.B. Fenster geschlossen) werden ignoriert.
        /// </summary>
        private void SetProgress(MethodInvoker change)
        {
            // A change queued with BeginInvoke runs later, outside this try, so the setter returns
            // before it is applied.
            try
            {
                if (InvokeRequired)
                    BeginInvoke(change);
                else
                    change();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Zeigt den Fortschritt (ParameterInfoLesenProgressEventArg) an und schliesst das Fenster bei Quit.
        /// Darf aus jedem Thread aufgerufen werden.
        /// </summary>
        public void MoveProgress(object sender, EventArgs e)
        {
            ParameterInfoLesenProgressEventArg arg = e as ParameterInfoLesenProgressEventArg;
            if (arg == null) return;
            SetProgress(delegate
            {
                if (arg.Quit)
                {
                    Close();
                    return;
                }
                // A Maximum of zero or less keeps the old maximum. Setting the maximum before the
                // value lets the clamp use it: old maximum 100 with Maximum 250, Value 200 shows
                // 200, not 100.
                if (arg.Maximum > 0) progressBar.Maximum = arg.Maximum;
                progressBar.Value = Math.Max(progressBar.Minimum, Math.Min(progressBar.Maximum, arg.Value));
                // An empty or null Info keeps the third line's text.
                if (!String.IsNullOrEmpty(arg.Info)) labelLine3.Text = arg.Info;
            });
        }

        /// <summary>
        /// Zeigt eine modale Meldung.
        /// </summary>
        public static void Show(String title, String line1, String line2, String line3, InfoBoxButtons buttons, InfoBoxIcons icon)
        {
            // ShowDialog does not dispose the form on close, so using releases it.
            using (InfoBox box = new InfoBox(title, line1, line2, line3, buttons, icon))
            {
                box.ShowDialog();
            }
        }
    }
}
