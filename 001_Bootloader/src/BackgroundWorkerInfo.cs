/*
 * Turns the error code of one update step into a heading and a description for display. GetTextKey
 * maps ErrorCode to a base key. GetErrorText looks that key up, and GetErrorInfo looks up the same
 * key with "Info" appended, both through a TranslationManager that this instance builds for
 * itself. ErrorCode can be set at any time before the getters are called, because each call reads
 * it again.
 */
using System;

namespace KWL_Update
{
    /// <summary>
    /// Ergebnis eines Schritts im Updateablauf (BG_Worker_UpdateProcess)
    /// </summary>
    public class BackgroundWorkerInfo
    {
        /// <summary>
        /// Starts at ERROR_NONE, so a result that is never set yields the "KeinFehler" texts.
        /// </summary>
        public ApplicationErrorCodes_e ErrorCode = ApplicationErrorCodes_e.ERROR_NONE;

        private TranslationManager Translator = new TranslationManager();

        /// <summary>
        /// Ueberschrift der Fehlermeldung
        /// </summary>
        public String GetErrorText()
        {
            return Translator.GetString(GetTextKey());
        }

        /// <summary>
        /// Beschreibung des Fehlers
        /// </summary>
        public String GetErrorInfo()
        {
            // Example: ERROR_WRITE_FIRMWARE_INFO gives "FehlerFirmwareInfo", so the lookup key
            // becomes "FehlerFirmwareInfoInfo"; an unknown key yields an empty string.
            return Translator.GetString(GetTextKey() + "Info");
        }

        private String GetTextKey()
        {
            switch (ErrorCode)
            {
                case ApplicationErrorCodes_e.ERROR_READ_PARAMETER_DATA:
                    return "FehlerParameterLesen";
                case ApplicationErrorCodes_e.ERROR_START_BOOTLOADER:
                    return "FehlerBootloader";
                case ApplicationErrorCodes_e.ERROR_ERASE_FLASH_MEMORY:
                    return "FehlerFlashLoeschen";
                case ApplicationErrorCodes_e.ERROR_FIRMWARE_NOT_COMPATIBLE:
                    return "FehlerKompatibilitaet";
                case ApplicationErrorCodes_e.ERROR_WRITE_FIRMWARE:
                    return "FehlerFirmwareSchreiben";
                case ApplicationErrorCodes_e.ERROR_WRITE_FIRMWARE_INFO:
                    return "FehlerFirmwareInfo";
                case ApplicationErrorCodes_e.ERROR_RESTORE_DEFAULTS:
                    return "FehlerWerkseinstellungen";
                case ApplicationErrorCodes_e.ERROR_UPLOAD_PARAMETER_DATA:
                    return "FehlerParameterUebertragen";
                case ApplicationErrorCodes_e.ERROR_RESTART_DEVICE:
                    return "FehlerNeustart";
                case ApplicationErrorCodes_e.ERROR_DELETE_APPLICATION_DATA:
                    return "FehlerAppDatenLoeschen";
                case ApplicationErrorCodes_e.ERROR_WRITE_APPLICATION_FILES:
                    return "FehlerAppDatenSchreiben";
                // ERROR_NONE and any code without its own case fall back to the no-error texts.
                default:
                    return "KeinFehler";
            }
        }
    }
}
