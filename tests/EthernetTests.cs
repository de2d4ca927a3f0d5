/*
 * Tests the Ethernet path against the device started by KwlGeraet on the loopback address: search,
 * initialisation, and reading and writing numbers, arrays and strings, plus the UDP search. Values
 * are checked on both sides, through the client and directly in the device's parameter table. The
 * static switches EthernetPort.GeteiltSenden and EthernetDeviceFinder.BroadcastAddress are reset
 * in finally blocks, because every later test shares them.
 */
using System;
using System.Collections.Generic;
using System.Net;
using KwlStandIn;
using TALTEDEX.Interface;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Ethernet (L2) gegen das Stand-in-Geraet: Parameterprotokoll auf 127.0.0.1:2905, Suche ueber UDP 2904.
    /// </summary>
    public class EthernetTests
    {
        /// <summary>
        /// L2: gefunden wird nur, wo jemand auf 2905 hoert; danach Parameterliste, Zahl, Array und String, Disconnect.
        /// </summary>
        [Fact]
        public void EthernetFindetInitialisiertLiestUndSchreibt()
        {
            // With no device listening, the search on loopback must find nothing. Once the device
            // is started, it must find exactly one.
            KwlGeraet.Stoppen();
            TALTEDEXParaInterface ifc = new TALTEDEXParaInterface();
            Assert.Equal(0, ifc.EthernetLookForDevices(IPAddress.Loopback));
            Controller geraet = KwlGeraet.Starten(false);
            Assert.Equal(1, ifc.EthernetLookForDevices(IPAddress.Loopback));
            Device dev = ifc.Devices[0];
            Assert.Equal(Device.CommInterfaceType.ETH, dev.ConnectionType);
            // The original name of parameter 108 is restored in finally, so later tests see it
            // unchanged.
            object name = geraet.Table.Read(108, 0);
            try
            {
                Assert.True(dev.DeviceInitialize(false, true));
                Assert.Equal("DRATELIO KWL 350", dev.Name);
                Assert.Equal("{0} m3/h", dev.Parameters[102].Einheit);

                Assert.True(dev.WriteToDevice(104, 0, "654321"));
                Assert.Equal(654321u, geraet.Table.Read(104, 0));
                Assert.Equal("654321", dev.ReadFromDevice(104, 0));
                // Antwort in zwei TCP-Segmenten: gelesen wird die ganze Antwort
                EthernetPort.GeteiltSenden = true;
                geraet.Table.Write(104, 0, 123456u);
                Assert.Equal("123456", dev.ReadFromDevice(104, 0));
                EthernetPort.GeteiltSenden = false;

                Assert.True(dev.WriteToDevice(107, new[] { "7", "6", "5", "4", "3", "2", "1" }));
                // Index 6 holds the last of the seven written values.
                Assert.Equal((ushort)1, geraet.Table.Read(107, 6));
                Assert.Equal(new ushort[] { 7, 6, 5, 4, 3, 2, 1 }, dev.Parameters[107].ReadFromDevice<ushort>());
                // weniger Werte als der Parameter hat: die uebrigen bleiben
                Assert.True(dev.Parameters[107].WriteToDevice(new ushort[] { 9, 8, 7 }));
                // Only indices 0 to 2 are overwritten, while 4, 3, 2 and 1 keep their values.
                Assert.Equal(new ushort[] { 9, 8, 7, 4, 3, 2, 1 }, dev.Parameters[107].ReadFromDevice<ushort>());

                Assert.True(dev.WriteToDevice(108, 0, "Dachgeschoss"));
                Assert.Equal("Dachgeschoss", geraet.Table.Read(108, 0));
                Assert.Equal("Dachgeschoss", dev.ReadFromDevice(108, 0));
                // Plus und Umlaut: ein Byte je Zeichen wie ueber USB
                Assert.True(dev.WriteToDevice(108, 0, "K\u00fcche + Bad"));
                Assert.Equal("K\u00fcche + Bad", geraet.Table.Read(108, 0));
                // The umlaut ü, U+00FC, fits in one byte, so the whole string comes back
                // unchanged.
                Assert.Equal("K\u00fcche + Bad", dev.ReadFromDevice(108, 0));

                Assert.True(dev.Disconnect());
                // After Disconnect, a write is expected to return false rather than throw.
                Assert.False(dev.Parameters[104].WriteToDevice(1u, 0));
            }
            finally
            {
                EthernetPort.GeteiltSenden = false;
                geraet.Table.Write(108, 0, name);
            }
        }

        /// <summary>
        /// L2: die Suche (an 127.0.0.1 statt an den Broadcast) meldet das Geraet mit seinen Daten.
        /// </summary>
        [Fact]
        public void FindAvailableDevicesMeldetDasGeraet()
        {
            Controller geraet = KwlGeraet.Starten(false);
            // The search goes to loopback so that it reaches the local device. Because
            // BroadcastAddress is static, finally restores it to Broadcast.
            EthernetDeviceFinder.BroadcastAddress = IPAddress.Loopback;
            try
            {
                List<EthernetDeviceFinder.EthernetDeviceInfo> geraete = EthernetDeviceFinder.FindAvailableDevices(false);
                EthernetDeviceFinder.EthernetDeviceInfo info = Assert.Single(geraete);
                Assert.Equal(IPAddress.Loopback, info.IpAdress);
                Assert.Equal(geraet.ProductId, info.ProductId);
                // The firmware fields must match parameters 40, 41 and 42 in the device's table.
                Assert.Equal(geraet.Table.Read(40, 0), info.FirmwareVersionHigh);
                Assert.Equal(geraet.Table.Read(41, 0), info.FirmwareVersionLow);
                Assert.Equal(geraet.Table.Read(42, 0), info.FirmwareChecksum);
                Assert.Equal("DRATELIO KWL 350", info.Identification);
                Assert.Equal(geraet.Serial, info.SerialNumber);
            }
            finally
            {
                EthernetDeviceFinder.BroadcastAddress = IPAddress.Broadcast;
            }
        }
    }
}
