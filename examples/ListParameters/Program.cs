/*
 * Command-line tool. It picks USB or Ethernet search from the arguments, initializes the first
 * device found, reads all of its parameter values and prints one line per parameter. Exit code 2
 * means wrong arguments, 1 means no device was found or initialization failed, and 0 means the
 * list was printed.
 */
using System;
using System.Net;
using TALTEDEX.Interface;

namespace ListParameters
{
    /// <summary>
    /// Sucht ein Gerät über die auf der Kommandozeile genannte Verbindung, initialisiert es und gibt seine Parameter aus.
    /// Aufruf: ListParameters usb | ListParameters eth ADRESSE
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            TALTEDEXParaInterface ParaInterface = new TALTEDEXParaInterface();
            // Receives the number of devices the chosen search found. Zero stops the program with
            // exit code 1.
            int found;
            if (args.Length == 1 && args[0] == "usb")
            {
                found = ParaInterface.UsbLookForDevices(4690, -1);
            }
            else if (args.Length == 2 && args[0] == "eth")
            {
                // IPAddress.Parse throws FormatException on a malformed address, which ends the
                // program.
                found = ParaInterface.EthernetLookForDevices(IPAddress.Parse(args[1]));
            }
            else
            {
                Console.Error.WriteLine("Aufruf: ListParameters usb | ListParameters eth ADRESSE");
                return 2;
            }
            if (found == 0)
            {
                Console.Error.WriteLine("Kein Gerät gefunden.");
                return 1;
            }

            // Index 0 is the first device found. The same index is used to fetch the device below.
            if (!ParaInterface.DeviceInitialize(0, false, false))
            {
                Console.Error.WriteLine("Das Gerät ließ sich nicht initialisieren.");
                return 1;
            }
            Device dev = ParaInterface.Devices[0];
            dev.ReadAllParameterValues(false);

            Console.WriteLine(dev.Description);
            foreach (Parameter para in dev.Parameters.Values)
            {
                // A parameter can carry several values. All of them are read and printed on one
                // line, separated by ", ".
                string[] werte = new string[para.AnzahlWerte];
                for (int i = 0; i < werte.Length; i++)
                    werte[i] = para.Value(i);
                // Prints the ID right-aligned in 5 characters, the name left-aligned in 30, then
                // the values.
                Console.WriteLine("{0,5} {1,-30} {2}", para.ParaID, para.Name, String.Join(", ", werte));
            }
            // Releases the interface before the successful exit.
            ParaInterface.ShutDown();
            return 0;
        }
    }
}
