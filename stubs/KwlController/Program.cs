// Stand-in fuer das KWL-Steuergeraet (DRATELIO KWL): Einstiegspunkt des Programms.
using System;
using System.Threading;

namespace KwlStandIn
{
    static class Program
    {
        /// <summary>
        /// Startet das Stand-in-Geraet mit den Einstellungen aus den Umgebungsvariablen und laeuft, bis es beendet wird.
        /// </summary>
        static void Main(string[] args)
        {
            Controller controller = new Controller();
            controller.Start();
            Console.WriteLine("KWL-Stand-in laeuft ({0}-Modus, Seriennummer {1}, USB 127.0.0.1:{2})",
                controller.Bootloader ? "Bootloader" : "Applikations", controller.Serial, controller.UsbPort);
            new ManualResetEvent(false).WaitOne();
        }
    }
}
