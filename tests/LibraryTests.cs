/*
 * These tests cover the library's device list filtering, licence files, the transfer log window,
 * the progress windows and a separately run example program. The device tests share one device
 * that KwlGeraet starts or reboots into application mode. Each test builds its own
 * TALTEDEXParaInterface and finds that device over USB with ID 4690, or over Ethernet on the
 * loopback address. The window tests need a visible desktop, because they pump messages with
 * Application.DoEvents and read pixels back from the screen.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using TALTEDEX.Interface;
using TALTEDEX.Interface.Forms;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Geraeteliste (L13), Lizenzen (L14), TransferLog (L15), Fortschrittsfenster (L16) und das Beispiel der Bibliothek.
    /// </summary>
    public class LibraryTests
    {
        /// <summary>
        /// L15: nach InitTransferLog steht je eine Zeile fuer ein Lesen und ein Schreiben ueber die Schnittstelle,
        /// mit dem Bild ihres Eintrags.
        /// </summary>
        [Fact]
        public void TransferLogZeigtEinLesenUndEinSchreiben()
        {
            // Starts the shared device in application mode, or reboots it into that mode, so that
            // the USB search with 4690 finds exactly one device.
            KwlGeraet.Starten(false);
            TALTEDEXParaInterface ifc = new TALTEDEXParaInterface();
            Assert.Equal(1, ifc.UsbLookForDevices(4690, -1));
            Device dev = ifc.Devices[0];
            // Initialization loads the parameter table without forcing it and without a progress
            // window; the read of 102 and the write to 100 depend on it.
            Assert.True(dev.DeviceInitialize(false, false));

            using (TransferLog log = new TransferLog())
            {
                // The log must be attached to the interface before the transfers, or the read and
                // write below would produce no rows.
                log.InitTransferLog(ifc);
                log.Show();
                Assert.True(dev.Parameters[102].ReadFromDevice());
                Assert.True(dev.WriteToDevice(100, 0, "3"));
                // Lets the form handle pending messages so the rows added by both transfers exist
                // before the list is inspected.
                Application.DoEvents();

                // Reaches the ListView through three nested container levels of the log form, so a
                // change to that layout breaks this cast.
                ListView liste = (ListView)log.Controls[0].Controls[0].Controls[0];
                // Column 2 holds the parameter ID, and rows appear in transfer order: the read of
                // 102 first, then the write to 100.
                Assert.Equal(new[] { "102", "100" }, liste.Items.Cast<ListViewItem>().Select(i => i.SubItems[2].Text));
                // For the read row, column 3 shows the value read in brackets followed by a space.
                Assert.Equal("[120] ", liste.Items[0].SubItems[3].Text);
                Assert.Equal(3, liste.SmallImageList.Images.Count);

                // die erste Spalte zeigt das Bild des Eintrags (0, OK), nicht das Fehlerbild (1)
                Bitmap ok = new Bitmap(16, 16), fehler = new Bitmap(16, 16);
                using (Graphics g = Graphics.FromImage(ok)) g.Clear(Color.Lime);
                using (Graphics g = Graphics.FromImage(fehler)) g.Clear(Color.Red);
                // Filling entries 0 and 1 with solid colours lets the test tell from the screen
                // pixels which image a row drew.
                liste.SmallImageList.Images[0] = ok;
                liste.SmallImageList.Images[1] = fehler;
                liste.Invalidate(true);
                Application.DoEvents();
                // CopyFromScreen reads screen pixels, so the client area is converted to screen
                // coordinates; the list must be visible and uncovered.
                Rectangle bereich = liste.RectangleToScreen(liste.ClientRectangle);
                using (Bitmap bild = new Bitmap(bereich.Width, bereich.Height))
                {
                    using (Graphics g = Graphics.FromImage(bild)) g.CopyFromScreen(bereich.Location, Point.Empty, bereich.Size);
                    // Flattens the pixels row by row: index i maps to x = i % Width and y = i /
                    // Width, so with width 200, i = 450 gives (50, 2).
                    int[] farben = Enumerable.Range(0, bild.Width * bild.Height).Select(i => bild.GetPixel(i % bild.Width, i / bild.Width).ToArgb()).ToArray();
                    // Lime present and red absent means the rows drew image 0 and not the error
                    // image 1.
                    Assert.Contains(Color.Lime.ToArgb(), farben);
                    Assert.DoesNotContain(Color.Red.ToArgb(), farben);
                }
            }
        }

        /// <summary>
        /// L16: Initialisierung und Lesen aller Werte mit show = true oeffnen ihr Fortschrittsfenster, schliessen es und kehren zurueck.
        /// </summary>
        [Fact]
        public void FortschrittsfensterOeffnenUndSchliessenSich()
        {
            // Returns the device found over USB in application mode, still uninitialized.
            Device dev = KwlGeraet.Verbinden(false);
            List<string> offen = new List<string>();
            bool fertig = false;
            // das Fenster ist nur kurz offen: ein eigener Thread sieht alle paar Millisekunden nach
            Thread beobachter = new Thread(() =>
            {
                // fertig is set only after both calls below have returned, which ends polling.
                while (!fertig)
                {
                    try
                    {
                        // OpenForms may change while this thread enumerates it; the resulting
                        // InvalidOperationException is swallowed and the next poll retries.
                        foreach (Form f in Application.OpenForms)
                            if (f is InfoBox && f.Visible && !offen.Contains(f.Text)) offen.Add(f.Text);
                    }
                    catch (InvalidOperationException)
                    {
                    }
                    // A 1 ms poll is short enough to catch a window that stays open only briefly.
                    Thread.Sleep(1);
                }
            });
            beobachter.Start();
            // show = true on both calls makes each one open its InfoBox.
            Assert.True(dev.DeviceInitialize(true, true));
            Assert.True(dev.ReadAllParameterValues(true));
            fertig = true;
            beobachter.Join();

            // The Contains check records each title once, in order of first sighting.
            Assert.Equal(new[] { "Initializing Device", "Reading parameter values" }, offen);
            Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f is InfoBox && f.Visible);
            // Shows that ReadAllParameterValues filled the first value of parameter 102.
            Assert.Equal("120", dev.Parameters[102].RawValue(0));
        }

        /// <summary>
        /// L14: ReadLicenseFiles nimmt keine Lizenz, deren Code nicht passt (eine "General"-Lizenz bricht unter Mono
        /// mit System.Management ab); eine ungueltige Lizenz erlaubt keinen Zugriff; die Datei behaelt alle Felder.
        /// </summary>
        [Fact]
        public void LizenzMitFalschemCodeWirdAbgelehnt()
        {
            // A GUID-based folder name keeps runs apart; the folder is deleted at the end.
            string ordner = Path.Combine(Path.GetTempPath(), "kwl-lic-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ordner);
            LicenseCode lizenz = new LicenseCode();
            lizenz.Type = "Device";
            lizenz.Device = "DRATELIO KWL 350";
            lizenz.Version = "V1.30";
            lizenz.AccessLevel = "USER_READ USER_WRITE DEVELOPER_READ DEVELOPER_WRITE";
            lizenz.Code = 12345;
            lizenz.WriteLicenseFile(Path.Combine(ordner, "kwl.lic"));
            // The same object is written again, so the two files differ only in Type.
            lizenz.Type = "General";
            lizenz.WriteLicenseFile(Path.Combine(ordner, "general.lic"));

            LicenseCode gelesen = new LicenseCode();
            gelesen.ReadLicenseFile(Path.Combine(ordner, "kwl.lic"));
            Assert.Equal(new object[] { "Device", "DRATELIO KWL 350", "V1.30", "USER_READ USER_WRITE DEVELOPER_READ DEVELOPER_WRITE", 12345 },
                new object[] { gelesen.Type, gelesen.Device, gelesen.Version, gelesen.AccessLevel, gelesen.Code });
            // Code 12345 does not pass the check, so the licence is invalid.
            Assert.False(gelesen.TestLicense());
            Parameter p = new Parameter(1);
            // Access 255 sets every bit, so the denials below come from the invalid licence and
            // not from the parameter.
            p.Access = 255;
            Assert.False(gelesen.ReadAccessAllowed(p));
            Assert.False(gelesen.WriteAccessAllowed(p));

            TALTEDEXParaInterface ifc = new TALTEDEXParaInterface();
            // The folder holds both files, and neither may end up in Licenses.
            ifc.ReadLicenseFiles(ordner);
            Assert.Empty(ifc.Licenses);
            Directory.Delete(ordner, true);
        }

        /// <summary>
        /// L13: GetDevices filtert nach Name, Version und Seriennummer; DropDevice entfernt das Geraet und meldet DeviceLost.
        /// </summary>
        [Fact]
        public void GetDevicesFiltertUndDropDeviceMeldetDenVerlust()
        {
            KwlGeraet.Starten(false);
            TALTEDEXParaInterface ifc = new TALTEDEXParaInterface();
            Assert.Equal(1, ifc.UsbLookForDevices(4690, -1));
            Assert.Equal(1, ifc.EthernetLookForDevices(IPAddress.Loopback));
            // USB was searched first, so it sits at index 0 and Ethernet at index 1.
            Device usb = ifc.Devices[0], eth = ifc.Devices[1];
            foreach (Device d in ifc.Devices)
            {
                Assert.True(d.DeviceInitialize(false, false));
                Assert.True(d.Parameters[38].ReadFromDevice());
            }
            // Changing only the Ethernet device's local copy of parameter 38 leaves the USB device
            // as the single match for the serial filter below.
            eth.Parameters[38]._Data[0] = "S0000000000000000000";

            // An empty string means no filter, so both devices match on name and version.
            Assert.Equal(2, ifc.GetDevices("DRATELIO KWL 350", "V1.30", String.Empty).Length);
            Assert.Empty(ifc.GetDevices("KWL Bootloader", String.Empty, String.Empty));
            Assert.Empty(ifc.GetDevices(String.Empty, "V1.31", String.Empty));
            Assert.Equal(new[] { usb }, ifc.GetDevices(String.Empty, String.Empty, "S2301123450000011F64"));

            List<Device> verloren = new List<Device>();
            // The handler casts the event arguments to DeviceEventArg to get the dropped device.
            ifc.DeviceLost += (s, e) => verloren.Add(((DeviceEventArg)e).Device);
            Assert.True(ifc.DropDevice(1));
            Assert.Equal(new[] { eth }, verloren);
            Assert.Equal(new[] { usb }, ifc.Devices);
            // Index 1 no longer exists after the drop; the exception type is compared by name
            // only.
            Assert.Equal("DeviceNotExistException", Record.Exception(() => ifc.DropDevice(1)).GetType().Name);
            ifc.ShutDown();
        }

        /// <summary>
        /// Das Beispiel examples/ListParameters findet das Stand-in-Geraet ueber USB und Ethernet und gibt seine Parameter aus.
        /// </summary>
        [Fact]
        public void BeispielListetDieParameterDesGeraets()
        {
            KwlGeraet.Starten(false);
            foreach (string verbindung in new[] { "usb", "eth 127.0.0.1" })
            {
                // Runs the example from the test output directory; the argument selects USB or
                // Ethernet at 127.0.0.1.
                ProcessStartInfo start = new ProcessStartInfo("mono", "ListParameters.exe " + verbindung);
                start.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
                start.UseShellExecute = false;
                start.RedirectStandardOutput = true;
                using (Process beispiel = Process.Start(start))
                {
                    // Reading all output before WaitForExit keeps the child from blocking on a
                    // full pipe.
                    string ausgabe = beispiel.StandardOutput.ReadToEnd();
                    beispiel.WaitForExit();
                    Assert.Equal(0, beispiel.ExitCode);
                    Assert.Contains("DRATELIO KWL 350 V1.30 on ", ausgabe);
                    // The expected line fixes the exact column spacing of the example's output.
                    Assert.Contains("  102 Nennvolumenstrom               120 m3/h", ausgabe);
                }
            }
        }
    }
}
