// Stand-in fuer die seriellen Schnittstellen eines KWL-Steuergeraets (DRATELIO KWL), das es hier nicht gibt: der
// gemeinsame Teil von HespPort und SerialBusPort am Geraete-Ende eines Pseudo-Terminal-Paars (stubs/SerialLine, socat).
using System;
using System.IO;
using System.Threading;

namespace KwlStandIn
{
    /// <summary>
    /// Front-end am Pseudo-Terminal: liest Byte fuer Byte und schreibt die Antworten zurueck.
    /// </summary>
    public abstract class PtyFrontEnd : IFrontEnd
    {
        /// <summary>Pfad des Geraete-Endes des pty-Paars (null: aus der Umgebungsvariablen, siehe PtyAngegeben).</summary>
        public string Pty;

        FileStream leitung;

        public abstract void Start(Controller c);

        public void Stop()
        {
            if (leitung != null) leitung.Close();
        }

        /// <summary>
        /// Nimmt Pty, sonst die Umgebungsvariable; false, wenn kein pty angegeben ist (das Front-end bleibt aus).
        /// </summary>
        protected bool PtyAngegeben(string variable)
        {
            if (Pty == null) Pty = Environment.GetEnvironmentVariable(variable);
            return !string.IsNullOrEmpty(Pty);
        }

        /// <summary>
        /// Oeffnet das pty und empfaengt im Hintergrund.
        /// </summary>
        protected void Oeffnen()
        {
            leitung = new FileStream(Pty, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            Thread t = new Thread(Lesen);
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Gibt jedes Byte von der Leitung an Empfangen und schreibt dessen Antwort.
        /// </summary>
        void Lesen()
        {
            byte[] puffer = new byte[256];
            try
            {
                while (true)
                {
                    int n = leitung.Read(puffer, 0, puffer.Length);
                    if (n <= 0) return;
                    for (int i = 0; i < n; i++)
                    {
                        byte[] antwort = Empfangen(puffer[i]);
                        if (antwort == null) continue;
                        leitung.Write(antwort, 0, antwort.Length);
                        leitung.Flush();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Ein empfangenes Byte; gibt die Bytes zurueck, die das Geraet dann sendet (null: keine).
        /// </summary>
        protected abstract byte[] Empfangen(byte b);
    }
}
