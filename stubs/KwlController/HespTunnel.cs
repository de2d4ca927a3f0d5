// Stand-in fuer den HESP-Tunnel eines KWL-Steuergeraets (DRATELIO KWL) und fuer das HESP-Geraet an dessen HESP-Bus
// (Adresse 2), die es hier beide nicht gibt.
//
// Parameter des Geraets (auf jedem Weg erreichbar, z.B. USB oder Ethernet):
//   3500 u16[6]: ParaID, erste SubId, Anzahl SubIds, Laenge in Bytes, Tunneladresse, Befehl (1 lesen, 2 schreiben);
//        nach dem Schreiben von [5] fuehrt das Geraet den Zugriff aus und setzt [5] = 4 (fertig) oder 5 (Fehler).
//   3501 u8[16]: Daten des Zugriffs (geschrieben vor dem Befehl, gelesen danach).
// Jeder Wert des Zugriffs (Laenge / Anzahl Bytes) geht als HESP-Paket an den HESP-Teilnehmer (HespPort.cs) mit der
// Tunneladresse; an Adresse 2 antwortet das simulierte Geraet (eine Bedieneinheit) aus seiner eigenen kleinen
// Parametertabelle mit Parameter- und Gruppenliste (50-58, 62-67) wie beim Steuergeraet: 1 Name "KWL Bedieneinheit",
// 2/3 Version 1.4, 42 CRC, 10 Raumtemperatur (nur lesen), 11 Sollwert (u16) und 12 Raumname (String) schreibbar.
// Strings gehen Byte fuer Byte (ein Byte je SubId) an SubId 256 * k + Position: Position 0 die Laenge, dann die Zeichen.
// Ein NAK beendet den Zugriff; schon beim ersten Wert ist es ein Fehler.
// Mit GeraetStumm antwortet das HESP-Geraet nicht (jeder Zugriff endet mit Fehler).
using System;

namespace KwlStandIn
{
    /// <summary>
    /// HESP-Tunnel des Stand-in-Geraets mit dem simulierten HESP-Geraet an Adresse 2.
    /// </summary>
    public class HespTunnel : IFrontEnd
    {
        #region Konstanten
        const ushort PARA_ID_TunnelCmd = 3500;
        const ushort PARA_ID_TunnelData = 3501;
        const ushort TUNNEL_ADRESSE = 2;
        const ushort BEFEHL_LESEN = 1;
        const ushort BEFEHL_SCHREIBEN = 2;
        const ushort FERTIG = 4;
        const ushort FEHLER = 5;
        const int DATEN_GROESSE = 16;
        #endregion

        /// <summary>
        /// true: das HESP-Geraet an Adresse 2 antwortet nicht.
        /// </summary>
        public static bool GeraetStumm;

        ParameterTable table;
        HespTeilnehmer hespGeraet;

        public void Start(Controller c)
        {
            table = c.Table;
            hespGeraet = new HespTeilnehmer(HespGeraetTabelle(), TUNNEL_ADRESSE);
            StandInParameter befehl = new StandInParameter(PARA_ID_TunnelCmd, 3, 6, "TunnelCmd");
            befehl.Group = 1;
            befehl.OnWrite = Befehl;
            StandInParameter daten = new StandInParameter(PARA_ID_TunnelData, 1, DATEN_GROESSE, "TunnelData");
            daten.Group = 1;
            table.Add(befehl);
            table.Add(daten);
        }

        public void Stop()
        {
        }

        /// <summary>
        /// Parameter des simulierten HESP-Geraets (Bedieneinheit): Name, Version, CRC, Raumtemperatur (nur lesen),
        /// Sollwert und Raumname, dazu seine Parameter- und Gruppenliste wie beim Steuergeraet.
        /// </summary>
        static ParameterTable HespGeraetTabelle()
        {
            ParameterTable t = new ParameterTable();
            t.Gruppe(1, 0, "System");
            t.Gruppe(2, 0, "Raum");
            t.Gruppe(5, 1, "Parameterliste");
            t.NurLesen(t.Neu(1, 11, 1, "Identification", 1, "{0}", true, false));
            t.NurLesen(t.Neu(2, 1, 1, "V0", 1, "{0}", true, false));
            t.NurLesen(t.Neu(3, 1, 1, "V1", 1, "{0}", true, false));
            t.NurLesen(t.Neu(42, 5, 1, "FirmwareCRC", 1, "0x{0:X8}", true, false));
            t.NurLesen(t.Neu(10, 4, 1, "Raumtemperatur", 2, "{0}", true, false));
            t.Bereich(t.Neu(11, 3, 1, "Sollwert", 2, "{0}", true, false), 150, 300, 210);
            t.Neu(12, 11, 1, "Raumname", 2, "{0}", true, false);
            t.ListenAnlegen(5);
            t.Setzen(1, "KWL Bedieneinheit");
            t.Setzen(2, 1);
            t.Setzen(3, 4);
            t.Setzen(42, 0x1B7D4A90u);
            t.Setzen(10, 215);
            t.Setzen(11, 220);
            t.Setzen(12, "Wohnzimmer");
            t.ListenAktualisieren();
            return t;
        }

        /// <summary>
        /// 3500: fuehrt den Zugriff aus, sobald der Befehl ([5]) geschrieben ist; laeuft unter ParameterTable.Sync.
        /// </summary>
        void Befehl(StandInParameter p, ushort subId)
        {
            ushort befehl = (ushort)p.Values[5];
            if (subId != 5 || (befehl != BEFEHL_LESEN && befehl != BEFEHL_SCHREIBEN)) return;
            ushort paraId = (ushort)p.Values[0];
            ushort ersteSubId = (ushort)p.Values[1];
            int anzahl = (ushort)p.Values[2];
            int laenge = Math.Min((int)(ushort)p.Values[3], DATEN_GROESSE);
            ushort adresse = (ushort)p.Values[4];
            int groesse = anzahl == 0 ? 0 : laenge / anzahl;
            object[] daten = table.Find(PARA_ID_TunnelData).Values;
            bool ok = groesse > 0 && groesse <= 4;
            for (int i = 0; ok && i < anzahl; i++)
            {
                uint wert = 0;
                if (befehl == BEFEHL_SCHREIBEN)
                {
                    for (int j = 0; j < groesse; j++)
                        wert |= (uint)(byte)daten[i * groesse + j] << (8 * j);
                }
                byte typ = befehl == BEFEHL_LESEN ? HespTeilnehmer.READ : HespTeilnehmer.WRITE;
                byte[] anfrage = HespTeilnehmer.Paket(adresse, 0, typ, paraId, (ushort)(ersteSubId + i), (byte)(groesse << 4), wert);
                byte[] antwort = adresse == TUNNEL_ADRESSE && !GeraetStumm ? hespGeraet.Beantworten(anfrage) : null;
                if (antwort == null || (antwort[0] & 0x0F) != typ + HespTeilnehmer.READ_ACK)
                {
                    ok = i > 0;
                    break;
                }
                if (befehl == BEFEHL_LESEN)
                {
                    wert = BitConverter.ToUInt32(antwort, 8);
                    for (int j = 0; j < groesse; j++)
                        daten[i * groesse + j] = (byte)(wert >> (8 * j));
                }
            }
            p.Values[5] = ok ? FERTIG : FEHLER;
        }
    }
}
