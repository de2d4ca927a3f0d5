using System;

namespace KWL_Update
{
    /// <summary>
    /// Anwendungsdatei aus einem Update-Paket, die in das Dateisystem des Geraets uebertragen wird
    /// </summary>
    public class ApplicationFile
    {
        /// <summary>
        /// Full path of the entry inside the package archive; on upload every "/" in it becomes
        /// "_".
        /// </summary>
        public String FileName;
        /// <summary>
        /// Taken from the archive entry length and equal to FileData.Length.
        /// </summary>
        public long FileSize;
        public Byte[] FileData;
    }
}
