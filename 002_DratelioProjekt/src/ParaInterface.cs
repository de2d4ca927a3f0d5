using System;

namespace TALTEDEX.Interface
{
    /// <summary>
    /// Schnittstelle über die ein Gerät mit der Software kommuniziert (USB, Ethernet, HESP, CAN, Tunnel, Offline).
    /// </summary>
    public interface ParaInterface
    {
        /// <summary>Adresse des Gerätes an der Schnittstelle.</summary>
        string Address { get; }

        event EventHandler DeviceRemoved;
        event EventHandler ParameterRead;
        event EventHandler ParameterWritten;

        /// <summary>
        /// Parameter.ReadFromDevice() maps both a null return and any exception to false, so either
        /// one signals a failed read.
        /// </summary>
        string[] ReadFromDevice(Parameter p);
        string ReadFromDevice(Parameter p, ushort SubID);
        T ReadFromDevice<T>(Parameter p, ushort SubID);
        T[] ReadFromDevice<T>(Parameter p);

        bool WriteToDevice(Parameter p, string[] values);
        /// <summary>
        /// Parameter.WriteToDevice&lt;T&gt;(value) uses SubID 0, so single-value parameters live at
        /// SubID 0.
        /// </summary>
        bool WriteToDevice(Parameter p, ushort SubID, string value);
        bool WriteToDevice<T>(Parameter p, T[] values);
        bool WriteToDevice<T>(Parameter p, ushort SubID, T value);
    }
}
