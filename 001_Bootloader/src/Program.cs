/*
 * Starts the Windows Forms message loop with Form1 as the main window; Run returns when that form
 * closes.
 */
using System;
using System.Windows.Forms;

namespace KWL_Update
{
    static class Program
    {
        /// <summary>
        /// Der Haupteinstiegspunkt fuer die Anwendung.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}
