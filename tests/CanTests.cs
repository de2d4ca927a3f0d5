using System;
using System.Diagnostics;
using System.Net;
using System.Threading;
using KwlStandIn;
using Peak.Can.Basic;
using TALTEDEX.Interface;
using Xunit;

namespace Tests
{
    /// <summary>
    /// CAN ueber den PCAN-Stand-in (L7) und CAN-Tunnel (L8) gegen das Stand-in-Geraet
    /// (Vorgaben: Kanal PCAN_USBBUS1 mit Geraetenummer 1, Knotenadresse 1, Tunnel 127.0.0.1:7355).
    /// </summary>
    public class CanTests
    {
        /// <summary>
        /// Parameterliste laden, eine Zahl und einen String schreiben und zuruecklesen, Schreibschutz meldet NAK.
        /// </summary>
        static void LesenUndSchreiben(Controller geraet, Device dev)
        {
            object name = geraet.Table.Read(108, 0);
            try
            {
                // DeviceInitialize loads the parameter list; dev.Parameters[108] below needs it.
                Assert.True(dev.DeviceInitialize(false, true));
                Assert.Contains("DRATELIO KWL", dev.ReadFromDevice(1, 0));

                // Values go over the bus as text, but the device table keeps 104 as a uint, so
                // 654321u is compared.
                Assert.True(dev.WriteToDevice(104, 0, "654321"));
                Assert.Equal(654321u, geraet.Table.Read(104, 0));
                Assert.Equal("654321", dev.ReadFromDevice(104, 0));

                Assert.True(dev.WriteToDevice(108, 0, "Dachgeschoss"));
                Assert.Equal("Dachgeschoss", geraet.Table.Read(108, 0));
                Assert.Equal("Dachgeschoss", dev.ReadFromDevice(108, 0));

                Assert.True(dev.Parameters[108].WriteToDevice<string>(new[] { "Keller" }));
                Assert.Equal("Keller", geraet.Table.Read(108, 0));

                // Parameter 102 is write-protected; the NAK comes back as false, not as an
                // exception.
                Assert.False(dev.WriteToDevice(102, 0, "200"));
            }
            finally
            {
                geraet.Table.Write(108, 0, name);
            }
        }

        /// <summary>
        /// L7: verwalteter Bus; nach ShutDown ist der Kanal frei und wird nur mit seiner Geraetenummer gefunden.
        /// Ohne PCAN-Treiber endet die Suche ohne Fund; antwortet das Geraet nicht mehr, melden Schreiben und
        /// Lesen das; faellt der Bus weg, wartet der Empfang; zwei Geraete am Bus werden beide gefunden.
        /// </summary>
        [Fact]
        public void CanFindetDasGeraetAmVerwaltetenBusUndShutDownGibtDenKanalFrei()
        {
            // The device is started before the search so the later searches on adapters 1 and 2
            // have something to find.
            Controller geraet = KwlGeraet.Starten(false);
            TALTEDEXParaInterface ifc = new TALTEDEXParaInterface();
            TALTEDEXParaInterface ifc2 = new TALTEDEXParaInterface();
            TALTEDEXParaInterface ifc3 = new TALTEDEXParaInterface();
            try
            {
                // Set before the search thread starts so the search never sees a driver. The 10 s
                // Join turns a hanging search into a failure, and IsBackground keeps a stuck
                // thread from holding the process.
                Environment.SetEnvironmentVariable("PCAN_STANDIN_NODRIVER", "1");
                int gefunden = -1;
                Thread suche = new Thread(() => gefunden = ifc.CanLookForDevices(false, false)) { IsBackground = true };
                suche.Start();
                bool beendet = suche.Join(10000);
                // Cleared before the asserts so a failed assert cannot leave the driver missing
                // for the next search. The finally clears it again.
                Environment.SetEnvironmentVariable("PCAN_STANDIN_NODRIVER", null);
                Assert.True(beendet);
                Assert.Equal(0, gefunden);

                Assert.Equal(1, ifc.CanLookForDevices(false, false));
                Device dev = ifc.Devices[0];
                Assert.Equal(Device.CommInterfaceType.CAN, dev.ConnectionType);
                LesenUndSchreiben(geraet, dev);
                Assert.EndsWith(" CAN0: 1", dev.Description);

                // Das Geraet antwortet nicht mehr: der String gilt nicht als geschrieben, das Geraet wird entfernt;
                // ein Array ohne Antwort liest sich als Vorgabewerte
                ParaInterface pi = dev.PInterface;
                // Online is restored in the finally so later steps and tests find the device
                // answering.
                geraet.Table.Online = false;
                try
                {
                    // The failed write also drops the device from ifc.Devices. That is why pi was
                    // taken beforehand.
                    Assert.False(dev.WriteToDevice(108, 0, "EG"));
                    Assert.Empty(ifc.Devices);
                    Assert.Equal(new byte[] { 0 }, pi.ReadFromDevice<byte>(dev.Parameters[100]));
                }
                finally
                {
                    geraet.Table.Online = true;
                }

                // Der Bus faellt weg (Geraet aus): der Empfang wartet, statt die CPU auszulasten
                KwlGeraet.Stoppen();
                // A receive loop that spins without waiting would use close to a full core in this
                // 1 s; at most 250 ms is accepted.
                TimeSpan cpu = Process.GetCurrentProcess().TotalProcessorTime;
                Thread.Sleep(1000);
                Assert.InRange(Process.GetCurrentProcess().TotalProcessorTime - cpu, TimeSpan.Zero, TimeSpan.FromMilliseconds(250));
                KwlGeraet.Starten(false);
                // ShutDown releases the channel so ifc2 can open it again.
                ifc.ShutDown();

                // Only device number 1 exists on the channel, so number 2 finds nothing.
                Assert.Equal(0, ifc2.CanLookForDevicesOnAdapter(false, false, 2));
                Assert.Equal(1, ifc2.CanLookForDevicesOnAdapter(false, false, 1));
                ifc2.ShutDown();

                // Ein zweites Geraet meldet sich gleich nach dem ersten
                Environment.SetEnvironmentVariable("KWL_STANDIN_CAN_SECOND_ADDRESS", "2");
                Assert.Equal(2, ifc3.CanLookForDevices(false, false));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PCAN_STANDIN_NODRIVER", null);
                Environment.SetEnvironmentVariable("KWL_STANDIN_CAN_SECOND_ADDRESS", null);
                // ifc was already shut down above; calling ShutDown a second time is expected to
                // work.
                ifc.ShutDown();
                ifc2.ShutDown();
                ifc3.ShutDown();
            }
            // This runs after the finally, so it sees the channel as left by all three ShutDown
            // calls.
            Assert.Equal(TPCANStatus.PCAN_ERROR_STATE, PCANBasic.Uninitialize(PCANBasic.PCAN_USBBUS1));
        }

        /// <summary>
        /// L7: unverwalteter Bus: das Geraet meldet seine GUID und bekommt Adresse 1 zugewiesen.
        /// </summary>
        [Fact]
        public void CanFindetDasGeraetAmUnverwaltetenBus()
        {
            Controller geraet = KwlGeraet.Starten(false);
            TALTEDEXParaInterface ifc = new TALTEDEXParaInterface();
            // Set before the try and cleared in its finally, so later tests see a managed bus
            // again.
            Environment.SetEnvironmentVariable("KWL_STANDIN_CAN_UNMANAGED", "1");
            try
            {
                Assert.Equal(1, ifc.CanLookForDevices(false, false));
                Device dev = ifc.Devices[0];
                Assert.True(dev.DeviceInitialize(false, false));
                // Parameter 94 read through the assigned address must match the table, which shows
                // the address reaches this device.
                Assert.Equal(geraet.Table.Read(94, 0), dev.ReadFromDevice(94, 0));
                Assert.EndsWith(" CAN0: 1", dev.Description);
            }
            finally
            {
                Environment.SetEnvironmentVariable("KWL_STANDIN_CAN_UNMANAGED", null);
                ifc.ShutDown();
            }
        }

        /// <summary>
        /// L8: CAN-Tunnel auf 127.0.0.1.
        /// </summary>
        [Fact]
        public void TunnelToCanFindetDasGeraetUndLiestUndSchreibt()
        {
            Controller geraet = KwlGeraet.Starten(false);
            TALTEDEXParaInterface ifc = new TALTEDEXParaInterface();
            try
            {
                Assert.Equal(1, ifc.TunnelToCan_LookForDevices(IPAddress.Loopback, false, false));
                Device dev = ifc.Devices[0];
                Assert.Equal(Device.CommInterfaceType.TUNNEL_CAN, dev.ConnectionType);
                LesenUndSchreiben(geraet, dev);
                Assert.EndsWith(" TCAN: 1", dev.Description);

                // Das Geraet geht waehrend einer Suche aus: die Suche endet trotzdem
                int gefunden = -1;
                // The device is stopped 500 ms into the search. The search must still return
                // within 10 s, with no device.
                Thread suche = new Thread(() => gefunden = ifc.TunnelToCan_LookForDevices(IPAddress.Loopback, false, false)) { IsBackground = true };
                suche.Start();
                Thread.Sleep(500);
                KwlGeraet.Stoppen();
                Assert.True(suche.Join(10000));
                Assert.Equal(0, gefunden);
            }
            finally
            {
                ifc.ShutDown();
            }
        }
    }
}
