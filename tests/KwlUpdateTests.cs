using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using KWL_Update;
using Xunit;

namespace Tests
{
    /// <summary>
    /// KWL Update (001_Bootloader): Start ohne Geraet und Zeitstempel der Firmware-Informationen
    /// </summary>
    public class KwlUpdateTests
    {
        /// <summary>
        /// P2: Weiter auf dem Intro-Panel ohne Geraet zeigt die Fehlermeldung (modal), danach das Fehler-Panel; dessen Weiter schliesst das Programm.
        /// </summary>
        [Fact]
        public void IntroWeiterOhneGeraetZeigtFehlerPanel()
        {
            List<string> Meldung = new List<string>();
            bool FehlerPanelSichtbar = false;
            bool FensterGeschlossen = false;
            Exception Fehler = null;

            // eigener STA-Thread mit eigener Nachrichtenschleife fuer die Fenster
            Thread Ui = new Thread(() =>
            {
                try
                {
                    Form1 Fenster = new Form1();
                    Fenster.Show();
                    Application.DoEvents();

                    // die Fehlermeldung laeuft modal: ein Timer in ihrer Nachrichtenschleife liest sie und drueckt OK
                    System.Windows.Forms.Timer Schliessen = new System.Windows.Forms.Timer();
                    Schliessen.Interval = 100;
                    Schliessen.Tick += (s, e) =>
                    {
                        foreach (Form f in Application.OpenForms)
                        {
                            KWL_Update.MessageBox.MessageError Box = Find<KWL_Update.MessageBox.MessageError>(f);
                            if (Box == null)
                                continue;
                            Schliessen.Stop();
                            foreach (Control c in Box.Controls)
                                if (c is Label)
                                    Meldung.Add(c.Text);
                            Find<ButtonWithoutIcon>(Box).BTN.PerformClick();
                            return;
                        }
                    };
                    Schliessen.Start();

                    Find<ButtonWithoutIcon>(Find<IntroPanel>(Fenster)).BTN.PerformClick();
                    Schliessen.Stop();

                    ErrorPanel Panel = Find<ErrorPanel>(Fenster);
                    FehlerPanelSichtbar = (Panel != null) && Panel.Visible;
                    if (Panel != null)
                        Find<ButtonWithoutIcon>(Panel).BTN.PerformClick();
                    FensterGeschlossen = Fenster.IsDisposed;
                }
                catch (Exception ex)
                {
                    Fehler = ex;
                }
            });
            Ui.IsBackground = true;
            Ui.SetApartmentState(ApartmentState.STA);

            // der USB-Stand-in sucht das Geraet an KWL_USB_PORT: dort einen Port nennen, an dem keins lauscht
            TcpListener Frei = new TcpListener(IPAddress.Loopback, 0);
            Frei.Start();
            int KeinGeraet = ((IPEndPoint)Frei.LocalEndpoint).Port;
            Frei.Stop();
            string PortVorher = Environment.GetEnvironmentVariable("KWL_USB_PORT");
            Environment.SetEnvironmentVariable("KWL_USB_PORT", KeinGeraet.ToString());
            try
            {
                Ui.Start();
                Assert.True(Ui.Join(TimeSpan.FromSeconds(60)), "Form1 haengt");
            }
            finally
            {
                Environment.SetEnvironmentVariable("KWL_USB_PORT", PortVorher);
            }
            Assert.Null(Fehler);
            TranslationManager Texte = new TranslationManager();
            Assert.Contains(Texte.GetString("Verbindungsfehler"), Meldung);
            Assert.Contains(Texte.GetString("NichtAlleVerbindungen"), Meldung);
            Assert.True(FehlerPanelSichtbar);
            Assert.True(FensterGeschlossen);
        }

        /// <summary>
        /// Zeitstempel gepackt wie Form1.WriteFirmwareInfo; ungueltige Werte (nie geschrieben, Monat 13) zeigen "-"
        /// </summary>
        [Fact]
        public void UpdateZeitWirdEntpackt()
        {
            Device_Info Info = new Device_Info();
            Info.FirmwareUpdateDateTime = Pack(2024, 3, 15, 13, 45);
            Assert.Equal("15.03.2024 13:45", Info.GetUpdateDateTime());

            Info.FirmwareUpdateDateTime = 0;
            Assert.Equal("-", Info.GetUpdateDateTime());
            Info.FirmwareUpdateDateTime = Pack(2024, 13, 1, 0, 0);
            Assert.Equal("-", Info.GetUpdateDateTime());
        }

        private static UInt32 Pack(int Year, int Month, int Day, int Hour, int Minute)
        {
            return (UInt32)((((((((Year << 4) | Month) << 5) | Day) << 5) | Hour) << 6) | Minute);
        }

        private static T Find<T>(Control Parent) where T : Control
        {
            foreach (Control c in Parent.Controls)
            {
                if (c is T)
                    return (T)c;
                T Inner = Find<T>(c);
                if (Inner != null)
                    return Inner;
            }
            return null;
        }
    }
}
