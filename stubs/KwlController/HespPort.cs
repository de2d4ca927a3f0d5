// Stand-in fuer die HESP-Schnittstelle (HESP V1) eines KWL-Steuergeraets (DRATELIO KWL), das es hier nicht gibt:
// das Geraet als HESP-Teilnehmer an seinem Ende eines Pseudo-Terminal-Paars (stubs/SerialLine, socat).
//
// Rahmen: 0x04, gestopftes Paket, 0x05; die Bytes 04/05/55 stehen im Paket als 55 und das invertierte Byte.
// Paket (14 Bytes, little-endian): 24 Bit W = (Empfaenger<<14)|(Absender<<4)|Typ, u16 ParaId, u16 SubId,
//   u8 (Laenge<<4)|Datentyp, u32 Daten, u16 CRC ueber die Bytes 0-11 (Start 0xFFFF, 16 Schritte je Byte, Polynom 0x8048).
// Typen: READ 0, WRITE 1, READ_ACK 2, WRITE_ACK 3, READ_NAK 4, WRITE_NAK 5.
// Das Geraet beantwortet nur Pakete an seine Adresse (Absender = seine Adresse, Empfaenger = Absender der Anfrage):
// READ/WRITE mit READ_ACK/WRITE_ACK, einen Parameter, den es nicht hat (oder nicht schreiben laesst), mit dem NAK.
// Strings: String s belegt die SubIds s*256+k: k=0 Laenge, k>=1 Zeichen k-1 (hinter dem Ende 0);
// beim Schreiben beendet eine 0 bei k den String, der dann gespeichert wird.
//
// Einstellungen (Umgebungsvariablen, gelesen in Start; in Tests im Prozess auch per Code ueber die Felder):
//   KWL_HESP_PTY      Pfad des Geraete-Endes des pty-Paars; ohne ihn bleibt HESP aus
//   KWL_HESP_ADDRESS  HESP-Adresse des Geraets (Vorgabe 1)
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace KwlStandIn
{
    /// <summary>
    /// HESP-V1-Front-end des Stand-in-Geraets am Pseudo-Terminal.
    /// </summary>
    public class HespPort : PtyFrontEnd
    {
        #region Konstanten
        const byte EOT = 0x04;
        const byte ENQ = 0x05;
        const byte EMPTY = 0x55;
        #endregion

        /// <summary>HESP-Adresse des Geraets (0: aus KWL_HESP_ADDRESS, Vorgabe 1).</summary>
        public ushort Adresse;

        HespTeilnehmer teilnehmer;
        MemoryStream paket = new MemoryStream();
        bool gestopft;

        public override void Start(Controller c)
        {
            if (!PtyAngegeben("KWL_HESP_PTY")) return;
            if (Adresse == 0) Adresse = checked((ushort)Controller.Einstellung("KWL_HESP_ADDRESS", 1));
            teilnehmer = new HespTeilnehmer(c.Table, Adresse);
            Oeffnen();
        }

        /// <summary>
        /// Sammelt die Bytes eines Rahmens und beantwortet jedes vollstaendige Paket.
        /// </summary>
        protected override byte[] Empfangen(byte b)
        {
            byte[] antwort = null;
            if (b == EOT)
            {
                paket.SetLength(0);
                gestopft = false;
            }
            else if (b == ENQ)
            {
                antwort = teilnehmer.Beantworten(paket.ToArray());
                paket.SetLength(0);
            }
            else if (b == EMPTY)
            {
                gestopft = true;
            }
            else
            {
                paket.WriteByte(gestopft ? (byte)~b : b);
                gestopft = false;
            }
            return antwort == null ? null : Rahmen(antwort);
        }

        /// <summary>
        /// Rahmt ein Paket: EOT, gestopfte Bytes, ENQ.
        /// </summary>
        static byte[] Rahmen(byte[] paket)
        {
            MemoryStream m = new MemoryStream();
            m.WriteByte(EOT);
            foreach (byte b in paket)
            {
                if (b == EOT || b == ENQ || b == EMPTY)
                {
                    m.WriteByte(EMPTY);
                    m.WriteByte((byte)~b);
                }
                else
                    m.WriteByte(b);
            }
            m.WriteByte(ENQ);
            return m.ToArray();
        }
    }

    /// <summary>
    /// Ein HESP-Teilnehmer: beantwortet HESP-Pakete an seine Adresse aus einer Parametertabelle.
    /// Dient dem Stand-in-Geraet am pty und dem simulierten Geraet hinter dem HESP-Tunnel.
    /// </summary>
    public class HespTeilnehmer
    {
        #region Konstanten
        public const byte READ = 0;
        public const byte WRITE = 1;
        public const byte READ_ACK = 2;
        public const byte WRITE_ACK = 3;
        public const byte READ_NAK = 4;
        public const byte WRITE_NAK = 5;
        public const int PAKET_LAENGE = 14;
        const byte TYP_STRING = 11;
        #endregion

        ParameterTable table;
        ushort adresse;
        /// <summary>Strings, die gerade zeichenweise geschrieben werden, nach (ParaId, String-Index).</summary>
        Dictionary<uint, StringBuilder> offeneStrings = new Dictionary<uint, StringBuilder>();

        public HespTeilnehmer(ParameterTable table, ushort adresse)
        {
            this.table = table;
            this.adresse = adresse;
        }

        /// <summary>
        /// Baut ein Paket (ungestopft, mit CRC).
        /// </summary>
        public static byte[] Paket(ushort empfaenger, ushort absender, byte typ, ushort paraId, ushort subId, byte laengeTyp, uint daten)
        {
            byte[] p = new byte[PAKET_LAENGE];
            uint w = ((uint)empfaenger << 14) | ((uint)absender << 4) | typ;
            p[0] = (byte)w;
            p[1] = (byte)(w >> 8);
            p[2] = (byte)(w >> 16);
            BitConverter.GetBytes(paraId).CopyTo(p, 3);
            BitConverter.GetBytes(subId).CopyTo(p, 5);
            p[7] = laengeTyp;
            BitConverter.GetBytes(daten).CopyTo(p, 8);
            BitConverter.GetBytes(Crc(p, 12)).CopyTo(p, 12);
            return p;
        }

        /// <summary>
        /// CRC16 wie die Bibliothek (MathCrc16.Calc mit Start 0xFFFF): je Byte 16 Schritte, Polynom 0x8048 gespiegelt.
        /// </summary>
        public static ushort Crc(byte[] daten, int laenge)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < laenge; i++)
            {
                ushort d = daten[i];
                for (int j = 0; j < 16; j++)
                {
                    if ((crc & 1) != (d & 1))
                        crc = (ushort)((crc >> 1) ^ 0x8048);
                    else
                        crc >>= 1;
                    d >>= 1;
                }
            }
            return crc;
        }

        /// <summary>
        /// Beantwortet ein ungestopftes Paket; null, wenn es fehlerhaft ist oder nicht an diesen Teilnehmer geht.
        /// </summary>
        public byte[] Beantworten(byte[] paket)
        {
            if (paket.Length < PAKET_LAENGE || Crc(paket, 12) != BitConverter.ToUInt16(paket, 12)) return null;
            uint w = (uint)(paket[0] | paket[1] << 8 | paket[2] << 16);
            byte typ = (byte)(w & 0x0F);
            ushort absender = (ushort)((w >> 4) & 0x3FF);
            if ((ushort)(w >> 14) != adresse || (typ != READ && typ != WRITE)) return null;
            ushort paraId = BitConverter.ToUInt16(paket, 3);
            ushort subId = BitConverter.ToUInt16(paket, 5);
            uint daten = BitConverter.ToUInt32(paket, 8);
            byte laengeTyp = paket[7];
            bool ok;
            lock (table.Sync)
            {
                StandInParameter p = table.Find(paraId);
                if (p == null)
                    ok = false;
                else if (p.Type == TYP_STRING)
                    ok = StringZugriff(p, typ, subId, ref daten);
                else if (typ == READ)
                {
                    object wert = table.Read(paraId, subId);
                    ok = wert != null;
                    if (ok) daten = Kodieren(wert);
                }
                else
                    ok = table.Write(paraId, subId, Dekodieren(p.Type, daten));
                if (p != null) laengeTyp = (byte)(StandInParameter.TypeSize(p.Type) << 4 | p.Type);
            }
            byte antwortTyp = (byte)(typ + (ok ? READ_ACK : READ_NAK));
            return Paket(absender, adresse, antwortTyp, paraId, subId, laengeTyp, daten);
        }

        /// <summary>
        /// Ein Zeichen eines Strings lesen oder schreiben (SubId = String-Index * 256 + k).
        /// </summary>
        bool StringZugriff(StandInParameter p, byte typ, ushort subId, ref uint daten)
        {
            ushort index = (ushort)(subId / 256);
            int k = subId % 256;
            if (index >= p.Count) return false;
            uint schluessel = (uint)p.Id << 16 | index;
            if (typ == READ)
            {
                string s = (string)p.Values[index];
                daten = k == 0 ? (uint)Math.Min(s.Length, 255) : (k <= s.Length ? (uint)(byte)s[k - 1] : 0);
                return true;
            }
            if (!p.Writable) return false;
            if (k == 0) return true;
            StringBuilder text;
            bool offen = offeneStrings.TryGetValue(schluessel, out text);
            if ((daten & 0xFF) == 0)
            {
                // eine 0 hinter einem schon beendeten String (Rest eines Tunnel-Pakets) aendert nichts
                if (!offen && k > 1) return true;
                offeneStrings.Remove(schluessel);
                return table.Write(p.Id, index, offen ? text.ToString(0, Math.Min(k - 1, text.Length)) : "");
            }
            if (!offen || k == 1)
            {
                text = new StringBuilder();
                offeneStrings[schluessel] = text;
            }
            if (text.Length < k) text.Length = k;
            text[k - 1] = (char)(daten & 0xFF);
            return true;
        }

        /// <summary>
        /// Wert in die 4 Datenbytes (little-endian, der Wert in den unteren Bytes).
        /// </summary>
        public static uint Kodieren(object wert)
        {
            byte[] daten = new byte[4];
            StandInParameter.WriteValue(new BinaryWriter(new MemoryStream(daten)), wert);
            return BitConverter.ToUInt32(daten, 0);
        }

        /// <summary>
        /// Die 4 Datenbytes als Wert des Geraetetyps.
        /// </summary>
        public static object Dekodieren(byte typ, uint daten)
        {
            return StandInParameter.ReadValue(new BinaryReader(new MemoryStream(BitConverter.GetBytes(daten))), typ);
        }
    }
}
