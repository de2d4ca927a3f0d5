namespace KWL_Update
{
    /// <summary>
    /// Kommandos und Zustaende des Dateisystems im Geraet (Parameter 1601, PARA_ID_FT_Cmd); die Werte sind die von FT_CMD
    /// </summary>
    enum FileSystemWriteState
    {
        /// <summary>
        /// While a command runs, the command parameter reads back the same value. Any other value
        /// ends the wait, and this one means the operation failed.
        /// </summary>
        FS_STATE_ERROR = (int)FT_CMD.HE_FT_CMD_LAST_ERROR,
        FS_STATE_CREATE = (int)FT_CMD.HE_FT_CMD_FILE_OPEN_WRITE,
        FS_STATE_WRITE = (int)FT_CMD.HE_FT_CMD_FILE_WRITE,
        FS_STATE_CLOSE = (int)FT_CMD.HE_FT_CMD_FILE_CLOSE_WRITE,
        FS_STATE_DELETE = (int)FT_CMD.HE_FT_CMD_FILE_FORMAT,
        FS_STATE_CHECK_FILE = (int)FT_CMD.HE_FT_CMD_FILE_CRC,
    }
}
