using System;

namespace Entangled
{
    /// <summary>
    /// Art einer Entangled-Nachricht (ein Byte nach dem Header).
    /// </summary>
    public enum MessageType : byte
    {
        /// <summary>
        /// Sent as a single byte right after the 16-byte header.
        /// </summary>
        Login = 1,
        BindDevice = 2,
        UnbindDevice = 3,
        BindingKeepAlive = 4,
        ParameterTunnelReadAccess = 5,
        ParameterTunnelWriteAccess = 6,
        FileTransfer = 7
    }

    /// <summary>
    /// Ergebnis einer Entangled-Anfrage (u16); alles ausser Ok ist ein Fehler.
    /// </summary>
    public enum ResultCode : ushort
    {
        /// <summary>
        /// Sent as u16 directly after the type byte.
        /// </summary>
        Ok = 0,
        ParamterAccessNotSuccessful = 1,
        ParameterIdDoesNotExist = 2,
        BindingNotSuccessful = 3,
        BindingDoesNotExist = 4,
        ServiceAccessNotAllowed = 5
    }

    /// <summary>
    /// Ergebnis eines einzelnen Parameterzugriffs im Tunnel (u16-Block).
    /// </summary>
    public enum ParameterAccessResult : ushort
    {
        /// <summary>
        /// Values start at 1. A block carrying one of these has exactly 2 data bytes, see
        /// GetParameterAccessResult.
        /// </summary>
        PARA_ACCESS_RES_ValueOutOfRange = 1,
        PARA_ACCESS_RES_SubIdOutOfRange = 2,
        PARA_ACCESS_RES_AccessDenied = 3,
        PARA_ACCESS_RES_ParameterDoesNotExist = 4,
        PARA_ACCESS_RES_Error = 5,
        PARA_ACCESS_RES_BufferError = 6
    }

    /// <summary>
    /// Dateioperation einer FileTransfer-Nachricht (u16).
    /// </summary>
    public enum FileOperation : ushort
    {
    }
}
