/*
 * Exception types that each have only a parameterless constructor, so they carry no message or
 * data and callers tell failures apart by type alone. They cover a silent or unconnected device or
 * server, refused access or binding, unknown parameters or subindices, out-of-range values,
 * internal device errors and bad message coding.
 */
using System;

namespace Entangled
{
    /// <summary>
    /// Exception, wenn das Gerät nicht antwortet
    /// </summary>
    public class DeviceNoResponseException : Exception
    {
        public DeviceNoResponseException() : base() { }
    }

    public class DeviceNotConnectedException : Exception
    {
        public DeviceNotConnectedException() : base() { }
    }

    public class DeviceAccessNotAllowedException : Exception
    {
        public DeviceAccessNotAllowedException() : base() { }
    }

    public class DeviceBindingNotSuccessfulException : Exception
    {
        public DeviceBindingNotSuccessfulException() : base() { }
    }

    /// <summary>
    /// Thrown by message decoding and tunnel splitting when lengths or subindex counts do not add
    /// up.
    /// </summary>
    public class InvalidCodingException : Exception
    {
        public InvalidCodingException() : base() { }
    }

    public class ParameterDoesNotExistException : Exception
    {
        public ParameterDoesNotExistException() : base() { }
    }

    public class ParameterSubIdDoesNotExistException : Exception
    {
        public ParameterSubIdDoesNotExistException() : base() { }
    }

    public class ParameterValueOutOfRangeException : Exception
    {
        public ParameterValueOutOfRangeException() : base() { }
    }

    public class ParameterAccessDeniedException : Exception
    {
        public ParameterAccessDeniedException() : base() { }
    }

    public class DeviceInternalErrorException : Exception
    {
        public DeviceInternalErrorException() : base() { }
    }

    public class ServerNoResponseException : Exception
    {
        public ServerNoResponseException() : base() { }
    }
}
