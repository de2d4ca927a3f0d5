// Stand-in fuer USB_hid, den Wrapper der Windows-HID/SetupAPI-Aufrufe, den UsbParaInterface benutzt und den es
// hier nicht gibt. Nur die Member, die UsbParaInterface aufruft. Als HID-Geraet gelistet wird das laufende
// KWL-Stand-in-Geraet (stubs/KwlController), erreichbar ueber TCP 127.0.0.1:KWL_USB_PORT (Vorgabe 47211):
// im Applikationsmodus unter einem Pfad mit vid_1252, im Bootloader-Modus mit vid_24a8; laeuft keins, ist die
// Liste leer. Jeder 65-Byte-Report geht ueber diese Verbindung hin und die Antwort zurueck (Ablauf siehe
// stubs/KwlController/UsbFrontEnd.cs).
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace TALTEDEX.Interface
{
    public class USB_hid
    {
        public struct HIDD_ATTRIBUTES
        {
            public int Size;
            public short VendorID;
            public short ProductID;
            public short VersionNumber;
        }

        const short PRODUCT_ID = 350;

        public string DevicePathName = "";
        public int HidHandle;
        public HIDD_ATTRIBUTES myHIDD_ATTRIBUTES;

        List<string> devicePaths = new List<string>();
        int deviceIndex;
        TcpClient client;
        NetworkStream stream;

        static int Port
        {
            get
            {
                string wert = Environment.GetEnvironmentVariable("KWL_USB_PORT");
                return string.IsNullOrEmpty(wert) ? 47211 : int.Parse(wert);
            }
        }

        public void CT_HidGuid()
        {
        }

        /// <summary>
        /// Fragt das Stand-in-Geraet nach seiner Betriebsart und legt die Liste der Geraetepfade an.
        /// </summary>
        public int CT_SetupDiGetClassDevs()
        {
            devicePaths.Clear();
            try
            {
                using (TcpClient c = new TcpClient("127.0.0.1", Port))
                {
                    NetworkStream s = c.GetStream();
                    s.WriteByte((byte)'Q');
                    int modus = s.ReadByte();
                    if (modus == 1 || modus == 2)
                        devicePaths.Add(string.Format("\\\\?\\hid#vid_{0}&pid_{1:x4}#kwl-standin:{2}",
                            modus == 1 ? "1252" : "24a8", PRODUCT_ID, Port));
                }
            }
            catch (Exception)
            {
            }
            return 1;
        }

        public int CT_SetupDiEnumDeviceInterfaces(int index)
        {
            deviceIndex = index;
            return index < devicePaths.Count ? 1 : 0;
        }

        public int CT_SetupDiGetDeviceInterfaceDetail(ref int requiredSize, int size)
        {
            requiredSize = deviceIndex < devicePaths.Count ? devicePaths[deviceIndex].Length + 1 : 0;
            return 0;
        }

        public int CT_SetupDiGetDeviceInterfaceDetailx(ref int requiredSize, int size)
        {
            DevicePathName = deviceIndex < devicePaths.Count ? devicePaths[deviceIndex] : "";
            return DevicePathName != "" ? 1 : 0;
        }

        /// <summary>
        /// Oeffnet das Geraet des Pfads; gelingt nur, solange es erreichbar ist und in der Betriebsart des Pfads laeuft.
        /// </summary>
        public int CT_CreateFile(string path)
        {
            CT_CloseHandle();
            try
            {
                string p = path.ToLower();
                int port = int.Parse(p.Substring(p.LastIndexOf(':') + 1));
                byte modus = p.Contains("vid_1252") ? (byte)1 : p.Contains("vid_24a8") ? (byte)2 : (byte)0;
                client = new TcpClient("127.0.0.1", port);
                client.NoDelay = true;
                client.ReceiveTimeout = 3000;
                stream = client.GetStream();
                stream.Write(new byte[] { (byte)'O', modus }, 0, 2);
                if (stream.ReadByte() == 1)
                {
                    HidHandle = 1;
                    myHIDD_ATTRIBUTES.VendorID = (short)(modus == 1 ? 0x1252 : 0x24a8);
                    myHIDD_ATTRIBUTES.ProductID = PRODUCT_ID;
                    return HidHandle;
                }
            }
            catch (Exception)
            {
            }
            CT_CloseHandle();
            return 0;
        }

        public int CT_HidD_GetAttributes(int handle)
        {
            myHIDD_ATTRIBUTES.Size = 10;
            return handle != 0 ? 1 : 0;
        }

        public int CT_CloseHandle()
        {
            if (client != null) client.Close();
            client = null;
            stream = null;
            HidHandle = 0;
            return 1;
        }

        public int CT_WriteFile(byte[] report, int length)
        {
            if (stream == null) return 0;
            try
            {
                stream.Write(report, 0, length);
                return 1;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public bool CT_ReadFile(byte[] report, int length)
        {
            if (stream == null) return false;
            try
            {
                int gelesen = 0;
                while (gelesen < length)
                {
                    int n = stream.Read(report, gelesen, length - gelesen);
                    if (n <= 0) return false;
                    gelesen += n;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
