// Stand-in fuer den seriellen Bus (9600 7E1) eines KWL-Steuergeraets (DRATELIO KWL), das es hier nicht gibt:
// das Geraet als Busteilnehmer an seinem Ende eines Pseudo-Terminal-Paars (stubs/SerialLine, socat).
//
// ASCII-Telegramme, je mit CR abgeschlossen (Gegenstueck: SerialParaInterface der Bibliothek):
//   Lesen "AAM?" -> "AAM=Wert", Schreiben "AAM=Wert" -> "AAM=Wert" (gespeicherter Wert), Fehler -> "AAM!".
//   AA = Busadresse zweistellig dezimal (das Geraet antwortet nur auf seine), M = Mnemonic:
//   "II" Kennung (Seriennummer, Parameter 38), "V0"/"V1" Version (Parameter 2/3),
//   "P<ParaID>.<SubID>" Parameterwert (Strings: der SubID-te String). Zahlen invariant ("61.5"), bool "True"/"False".
//
// Einstellungen (Umgebungsvariablen, gelesen in Start; in Tests im Prozess auch per Code ueber die Felder):
//   KWL_SERIAL_PTY      Pfad des Geraete-Endes des pty-Paars; ohne ihn bleibt der serielle Bus aus
//   KWL_SERIAL_ADDRESS  Busadresse des Geraets (Vorgabe 1)
using System;
using System.Globalization;
using System.Text;

namespace KwlStandIn
{
    /// <summary>
    /// Front-end des seriellen Busses des Stand-in-Geraets am Pseudo-Terminal.
    /// </summary>
    public class SerialBusPort : PtyFrontEnd
    {
        /// <summary>Busadresse des Geraets (0: aus KWL_SERIAL_ADDRESS, Vorgabe 1).</summary>
        public byte Adresse;

        ParameterTable table;
        StringBuilder zeile = new StringBuilder();

        public override void Start(Controller c)
        {
            if (!PtyAngegeben("KWL_SERIAL_PTY")) return;
            if (Adresse == 0) Adresse = checked((byte)Controller.Einstellung("KWL_SERIAL_ADDRESS", 1));
            table = c.Table;
            Oeffnen();
        }

        /// <summary>
        /// Sammelt ein Telegramm bis CR und beantwortet es, wenn es an die eigene Adresse geht.
        /// </summary>
        protected override byte[] Empfangen(byte b)
        {
            char c = (char)(b & 0x7F);
            if (c != '\r')
            {
                zeile.Append(c);
                return null;
            }
            string antwort = Beantworten(zeile.ToString());
            zeile.Length = 0;
            return antwort == null ? null : Encoding.ASCII.GetBytes(antwort + "\r");
        }

        /// <summary>
        /// Antwort auf ein Telegramm (ohne CR); null, wenn es nicht an dieses Geraet geht.
        /// </summary>
        string Beantworten(string telegramm)
        {
            int adresse;
            if (telegramm.Length < 4 || !int.TryParse(telegramm.Substring(0, 2), NumberStyles.None, CultureInfo.InvariantCulture, out adresse)
                || adresse != Adresse)
                return null;
            int trenner = telegramm.IndexOf('=');
            bool lesen = trenner < 0;
            if (lesen)
            {
                if (!telegramm.EndsWith("?")) return null;
                trenner = telegramm.Length - 1;
            }
            string kopf = telegramm.Substring(0, trenner);
            string mnemonic = kopf.Substring(2);
            ushort id, subId;
            switch (mnemonic)
            {
                case "II":
                    id = 38;
                    subId = 0;
                    break;
                case "V0":
                    id = 2;
                    subId = 0;
                    break;
                case "V1":
                    id = 3;
                    subId = 0;
                    break;
                default:
                    string[] teile = mnemonic.Length > 1 && mnemonic[0] == 'P' ? mnemonic.Substring(1).Split('.') : new string[0];
                    if (teile.Length != 2 || !ushort.TryParse(teile[0], out id) || !ushort.TryParse(teile[1], out subId))
                        return kopf + "!";
                    break;
            }
            lock (table.Sync)
            {
                if (!lesen)
                {
                    string text = telegramm.Substring(trenner + 1);
                    bool b;
                    object wert = bool.TryParse(text, out b) ? (object)b : text;
                    if (mnemonic[0] != 'P' || !table.Write(id, subId, wert)) return kopf + "!";
                }
                object gelesen = table.Read(id, subId);
                if (gelesen == null) return kopf + "!";
                return kopf + "=" + Convert.ToString(gelesen, CultureInfo.InvariantCulture);
            }
        }
    }
}
