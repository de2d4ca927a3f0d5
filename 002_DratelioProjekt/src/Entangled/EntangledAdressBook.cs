using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml.Serialization;
using System.Runtime.InteropServices;
using TALTEDEX.Interface;

namespace Entangled
{
    /// <summary>
    /// Implementierung eines AdressBooks für bekannte Entangled-Geräte.
    /// Hat keinen weiteren Einsatzzweck außer zum Speichern und Wiederherstellen der letztbekannten Geräte.
    /// Liegt als XML-Datei im Anwendungsordner.
    /// </summary>
    public class EntangledAdressBook
    {
        /// <summary>
        /// Relative name, so the file is resolved against the current working directory.
        /// </summary>
        const string file_name = "EntangledAdressBook.xml";   // Name der XML-Datei

        /// <summary>
        /// Liste der bekannten Geräte-Einträge: Geräte-Guid, Identification des Gerätes, Seriennummer des Gerätes, letzter ?Verbindungszeitpunkt? mit dem Gerät, letzter ?Name?
        /// </summary>
        public List<EntangledAdressBookEntry> AdressBook { get; set; }

        /// <summary>
        /// XmlSerializer needs this public parameterless constructor. The list is created here so a
        /// fresh book can be filled right away.
        /// </summary>
        public EntangledAdressBook()
        {
            this.AdressBook = new List<EntangledAdressBookEntry>();
        }

        /// <summary>
        /// Schreibt die Liste bekannter Geräte in eine XML Datei
        /// </summary>
        public void Save()
        {
            // Write errors are only printed to the console and never reach the caller.
            WriteToFile(file_name);
        }

        /// <summary>
        /// Liest die Liste bekannter Geräte aus einer XML Datei
        /// </summary>
        /// <returns>Neue Instanz der gelesenen Liste bekannter Geräte</returns>
        public static EntangledAdressBook Load()
        {
            // Returns null if the file is missing or cannot be parsed, so callers must handle
            // null.
            return ReadFromFile(file_name);
        }

        /// <summary>
        /// Aktualisiert in der Liste bekannter Geräte die Geräte-Liste-Information nach der letzten erfolgreichen Verbindung mit dem Gerät
        /// </summary>
        /// <param name="dev">Das Gerät, dessen Information sog. Discovery Message (Product-ID, Ident, Version) in die Liste geschrieben werden soll.</param>
        /// <param name="DeviceGuid">Geräte-GUID als Schlüssel für die Liste, mit der der zu ändernde Eintrag identifiziert wird.</param>
        public void UpdateAdressBookInformation(Device dev, ulong DeviceGuid)
        {
            // Every matching entry is updated, not just the first. If no entry matches, nothing is
            // added.
            foreach (EntangledAdressBookEntry e in this.AdressBook)
            {
                //Compare Guid
                string s = e.DevGuid.Replace("-", "");
                ulong l;

                // DevGuid is read as hex once the dashes are stripped. Entries that are not hex or
                // do not fit in 64 bits are skipped.
                if (ulong.TryParse(s, System.Globalization.NumberStyles.AllowHexSpecifier, null, out l) == false)
                    continue;

                if (l == DeviceGuid)
                {
                    // Both values come from the device at call time, so this method needs a
                    // reachable device.
                    e.Identification = dev.ReadFromDevice(1, 0);   // Firmware-Identifikation
                    e.SerialNumber = dev.ReadFromDevice(38, 0);    // Seriennummer
                    // Local time, not UTC.
                    e.LastConnect = DateTime.Now;
                }

            }
        }

        // ==================================================================================


        /// <summary>
        /// Schreibt eine Liste bekannter Geräte in eine XML-Datei.
        /// </summary>
        /// <param name="filename">Vollständiger Dateiname</param>
        private void WriteToFile(string filename)
        {
            try
            {
                // The file is overwritten, and its text encoding is the platform default.
                using (TextWriter writer = new StreamWriter(filename, false, Encoding.Default))
                {
                    // Only public read/write members are stored, here the AdressBook list.
                    XmlSerializer serializer = new XmlSerializer(typeof(EntangledAdressBook));
                    serializer.Serialize(writer, this);
                    writer.Close();

                    Console.WriteLine("File saved:");
                    Console.WriteLine(filename);

                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error while saving file");
                Console.WriteLine(filename);
                Console.WriteLine(e.Message);
            }
        }



        /// <summary>
        /// Liest eine Liste bekannter Geräte aus einer XML-Datei.
        /// </summary>
        /// <param name="filename">Vollständiger Dateiname</param>
        /// <returns>Neue Instanz einer gelesenen Liste bekannter Geräte</returns>
        private static EntangledAdressBook ReadFromFile(string filename)
        {
            try
            {
                // FileMode.Open throws if the file does not exist. The catch below turns that into
                // a null return.
                using (FileStream stream = new FileStream(filename, FileMode.Open))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(EntangledAdressBook));
                    EntangledAdressBook r = (EntangledAdressBook)serializer.Deserialize(stream);
                    stream.Close();
                    Console.WriteLine("File loaded:");
                    Console.WriteLine(filename);
                    return r;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error loading file:");
                Console.WriteLine(filename);
                Console.WriteLine(e.Message);
            }
            return null;
        }
    }
}
