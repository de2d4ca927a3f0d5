using System;
using System.IO;
using System.Xml.Serialization;

namespace TALTEDEX.Interface
{
    /// <summary>
    /// Ersatztexte für Werte der Parameter eines Gerätes, abgelegt unter
    /// %APPDATA%/HERMESelectronic/Wertersatztexte/&lt;Gerätename&gt;.xml.
    /// </summary>
    public class Wertersatztexte
    {
        public String DeviceName;

        public Wertersatztexte()
        {
            // XmlSerializer needs this public parameterless constructor; DeviceName stays empty,
            // not null, when the XML lacks that element.
            DeviceName = String.Empty;
        }

        /// <summary>
        /// Lädt die Ersatztexte des Gerätes.
        /// </summary>
        /// <returns>Die Ersatztexte oder null, wenn keine abgelegt sind.</returns>
        public static Wertersatztexte LadeWertersatztexte(Device dev)
        {
            // dev must not be null: dev.Name is read before LadeDatei runs and outside its try, so
            // a null device throws.
            return LadeDatei<Wertersatztexte>("Wertersatztexte", dev.Name);
        }

        /// <summary>
        /// Liest eine zum Gerät abgelegte XML-Datei, null wenn es sie nicht gibt oder sie nicht lesbar ist.
        /// </summary>
        internal static T LadeDatei<T>(String ordner, String geraetename) where T : class
        {
            // The device name is used unchanged as the file name; folder "Wertersatztexte" and
            // device X give <AppData>\HERMESelectronic\Wertersatztexte\X.xml.
            String pfad = Path.Combine(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HERMESelectronic"), ordner), geraetename + ".xml");
            if (!File.Exists(pfad)) return null;
            // Any failure while opening or deserializing, such as a locked file, malformed XML or
            // a wrong root element, also yields null, so callers cannot tell a broken file from a
            // missing one.
            try
            {
                using (FileStream stream = new FileStream(pfad, FileMode.Open, FileAccess.Read))
                {
                    return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Benutzerkommentare zu den Parametern eines Gerätes, abgelegt unter
    /// %APPDATA%/HERMESelectronic/ParameterUserComments/&lt;Gerätename&gt;.xml.
    /// </summary>
    public class ParameterUserComment
    {
        public String DeviceName;

        public ParameterUserComment()
        {
            DeviceName = String.Empty;
        }

        /// <summary>
        /// Lädt die Benutzerkommentare des Gerätes.
        /// </summary>
        /// <returns>Die Kommentare oder null, wenn keine abgelegt sind.</returns>
        public static ParameterUserComment LadeParameterUserComments(Device dev)
        {
            return Wertersatztexte.LadeDatei<ParameterUserComment>("ParameterUserComments", dev.Name);
        }
    }
}
