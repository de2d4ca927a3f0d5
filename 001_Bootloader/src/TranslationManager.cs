/*
 * Holds the German user-interface texts, keyed by short identifiers, and hands them out by key.
 * The constructor fills one dictionary per instance. BackgroundWorkerInfo, InfoPanel and
 * MessageError each create their own instance, so these classes share no state. GetString is the
 * only read path and returns an empty string for an unknown key, so a mistyped key shows as a
 * blank label rather than an error.
 */
using System;
using System.Collections.Generic;

namespace KWL_Update
{
    /// <summary>
    /// liefert die deutschen Texte der Oberflaeche zu ihren Schluesseln
    /// </summary>
    public class TranslationManager
    {
        /// <summary>
        /// Uses the default comparer, which is ordinal and case-sensitive, so "Weiter" and "weiter"
        /// would be different entries.
        /// </summary>
        private Dictionary<String, String> Texte = new Dictionary<String, String>();

        /// <summary>
        /// Dictionary.Add throws on a duplicate key, so a key added twice makes every construction
        /// fail, and with it every class that creates a TranslationManager in a field initializer,
        /// such as InfoPanel and BackgroundWorkerInfo.
        /// </summary>
        public TranslationManager()
        {
            #region Form1
            // Texts for connection messages and update progress; they are returned exactly as
            // written, so this wording is what the user sees.
            Texte.Add("Update", "Update");
            Texte.Add("Verbindungsfehler", "Verbindungsfehler");
            Texte.Add("UnbekanntesGeraet", "Das angeschlossene Gerät ist unbekannt: für seine Seriennummer gibt es keinen Datensatz mit Werkseinstellungen.");
            Texte.Add("NichtAlleVerbindungen", "Es wurde kein KWL-Gerät gefunden. Bitte prüfen Sie, ob alle Verbindungen hergestellt sind (USB-Kabel, Spannungsversorgung).");
            Texte.Add("FehlerSeriennummer", "Die Update-Datei passt nicht zur Seriennummer des angeschlossenen Geräts.");
            Texte.Add("FehlerUpdateDatei", "Update-Datei nicht lesbar");
            Texte.Add("FehlerUpdateDateiInfo", "Die gewählte Update-Datei konnte nicht gelesen werden: sie ist beschädigt oder keine gültige Update-Datei.");
            // Progress captions for the update sequence; their order here has no effect, because
            // lookup is by key alone.
            Texte.Add("StarteUpdate", "Update wird gestartet");
            Texte.Add("LeseParameterDaten", "Parameterdaten werden gelesen");
            Texte.Add("StarteBootloaderModus", "Bootloader-Modus wird gestartet");
            Texte.Add("PruefeKompatibilitaet", "Kompatibilität wird geprüft");
            Texte.Add("LoescheFlash", "Flash-Speicher wird gelöscht");
            Texte.Add("UebertrageFirmware", "Firmware wird übertragen");
            Texte.Add("SchreibeFirmwareInformationen", "Firmware-Informationen werden geschrieben");
            Texte.Add("StarteFirmware", "Firmware wird gestartet");
            Texte.Add("WerkseinstellungenWerdenWiederhergestellt", "Werkseinstellungen werden wiederhergestellt");
            Texte.Add("ParameterdatenWerdenUebertragen", "Parameterdaten werden übertragen");
            Texte.Add("NeustartSystem", "System wird neu gestartet");
            Texte.Add("AppDatenWerdenGeloescht", "Anwendungsdaten werden gelöscht");
            Texte.Add("NeueAppDatenWerdenUebertragen", "Neue Anwendungsdaten werden übertragen");
            Texte.Add("SystemNeustartWirdDurchgefuehrt", "Systemneustart wird durchgeführt");
            Texte.Add("UpdateAbgeschlossen", "Update abgeschlossen");
            Texte.Add("EinstellungenWerdenGespeichert", "Einstellungen werden gespeichert");
            #endregion

            #region Panels
            // Label and button texts; entries such as "Typ" already end in a colon, because
            // PanelLayout appends a space and the value, giving for example "Typ: " followed by
            // the firmware name.
            Texte.Add("Anlageninformationen", "Anlageninformationen");
            Texte.Add("UpdateInformationen", "Update-Informationen");
            Texte.Add("Start", "Start");
            Texte.Add("Zurueck", "Zurück");
            Texte.Add("Weiter", "Weiter");
            Texte.Add("Beenden", "Beenden");
            Texte.Add("OK", "OK");
            Texte.Add("Typ", "Typ:");
            Texte.Add("Groesse", "Größe:");
            // The checksum row reads "Prüfsumme: 0x" followed by the checksum as eight hex digits,
            // for example 0x0000ABCD.
            Texte.Add("Checksum", "Prüfsumme:");
            Texte.Add("LetztesUpdate", "Letztes Update:");
            Texte.Add("Erstellt", "Erstellt:");
            Texte.Add("Willkommen", "Willkommen beim KWL Update");
            Texte.Add("IntroText", "Verbinden Sie die KWL-Steuerung über USB mit diesem PC und drücken Sie auf Weiter.");
            Texte.Add("UpdateDatei", "Update-Datei");
            // InfoPanel shows this text until a file has been picked.
            Texte.Add("KeineDateiGewaehlt", "keine Datei gewählt");
            Texte.Add("DateiAuswaehlen", "Datei auswählen");
            Texte.Add("Fehler", "Fehler");
            // ErrorPanel shows this text together with the "Fehler" heading and the "Beenden"
            // button label.
            Texte.Add("UpdateNichtMoeglich", "Das Update konnte nicht durchgeführt werden. Beenden Sie das Programm und versuchen Sie es erneut.");
            Texte.Add("UpdateLaeuft", "Update läuft");
            Texte.Add("Schrittfortschritt", "Aktueller Schritt");
            Texte.Add("Gesamtfortschritt", "Gesamtfortschritt");
            Texte.Add("Updateschritte", "Updateschritte");
            Texte.Add("FirmwareVorher", "Firmware vorher");
            Texte.Add("FirmwareNachher", "Firmware nachher");
            #endregion

            #region Fehler im Updateablauf (BackgroundWorkerInfo)
            // Each key that BackgroundWorkerInfo.GetTextKey returns needs two entries here: the
            // heading under the key itself and the description under the key plus "Info". The 12
            // pairs below cover its 11 error cases and the default.
            Texte.Add("KeinFehler", "Kein Fehler");
            Texte.Add("KeinFehlerInfo", "Der Schritt wurde ohne Fehler ausgeführt.");
            Texte.Add("FehlerParameterLesen", "Fehler beim Lesen der Parameter");
            Texte.Add("FehlerParameterLesenInfo", "Die Parameterdaten des Geräts konnten nicht gelesen und gesichert werden.");
            Texte.Add("FehlerBootloader", "Fehler beim Starten des Bootloaders");
            Texte.Add("FehlerBootloaderInfo", "Das Gerät konnte nicht in den Bootloader-Modus versetzt werden.");
            Texte.Add("FehlerFlashLoeschen", "Fehler beim Löschen des Flash-Speichers");
            Texte.Add("FehlerFlashLoeschenInfo", "Der Flash-Speicher des Geräts konnte nicht gelöscht werden.");
            Texte.Add("FehlerKompatibilitaet", "Firmware nicht kompatibel");
            Texte.Add("FehlerKompatibilitaetInfo", "Die Firmware der Update-Datei passt nicht zu Produkt, Hardwareversion oder Seriennummer des Geräts.");
            Texte.Add("FehlerFirmwareSchreiben", "Fehler beim Übertragen der Firmware");
            Texte.Add("FehlerFirmwareSchreibenInfo", "Die Firmware konnte nicht in den Flash-Speicher des Geräts geschrieben werden.");
            // This heading key already ends in "Info", so its description key is
            // "FehlerFirmwareInfoInfo"; renaming either entry breaks the pair, and the description
            // then shows empty.
            Texte.Add("FehlerFirmwareInfo", "Fehler beim Schreiben der Firmware-Informationen");
            Texte.Add("FehlerFirmwareInfoInfo", "Name, Version, Prüfsumme und Größe der Firmware konnten nicht im Gerät gespeichert werden.");
            Texte.Add("FehlerWerkseinstellungen", "Fehler beim Wiederherstellen der Werkseinstellungen");
            Texte.Add("FehlerWerkseinstellungenInfo", "Die Werkseinstellungen für die Seriennummer des Geräts konnten nicht übertragen werden.");
            Texte.Add("FehlerParameterUebertragen", "Fehler beim Übertragen der Parameter");
            Texte.Add("FehlerParameterUebertragenInfo", "Die gesicherten Parameterdaten konnten nicht in das Gerät zurückgeschrieben werden.");
            Texte.Add("FehlerNeustart", "Fehler beim Neustart des Geräts");
            Texte.Add("FehlerNeustartInfo", "Das Gerät konnte nicht neu gestartet werden.");
            Texte.Add("FehlerAppDatenLoeschen", "Fehler beim Löschen der Anwendungsdaten");
            Texte.Add("FehlerAppDatenLoeschenInfo", "Das Dateisystem des Geräts konnte nicht gelöscht werden.");
            Texte.Add("FehlerAppDatenSchreiben", "Fehler beim Übertragen der Anwendungsdaten");
            Texte.Add("FehlerAppDatenSchreibenInfo", "Die Anwendungsdateien konnten nicht fehlerfrei in das Dateisystem des Geräts übertragen werden.");
            #endregion
        }

        /// <summary>
        /// Text zum Schluessel
        /// </summary>
        public string GetString(string key)
        {
            // TryGetValue is used because the indexer would throw KeyNotFoundException for an
            // unknown key.
            if (Texte.TryGetValue(key, out String Text) == true)
                return Text;
            // An unknown key returns an empty string rather than null, so callers can concatenate
            // the result without a check; for example, GetString("Versoin") yields "" and the
            // label stays blank.
            return String.Empty;
        }
    }
}
