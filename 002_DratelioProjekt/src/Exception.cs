/*
 * Exception types whose messages report a missing group, parameter, device index or SubID. Each
 * constructor only formats the given IDs into the message text, so catch sites get the failing ID
 * from Message, not from a property.
 */
using System;

namespace TALTEDEX.Interface
{
    /// <summary>
    /// Klasse für die Exceptions des Interface zum Austausch der Anwendungsdaten mit dem Device
    /// </summary>
    internal class GroupNotExistException : Exception
    {
        public GroupNotExistException(UInt16 GroupID) : base("There is no Group with GroupID=" + GroupID.ToString()) { }
    }

    internal class ParameterNotExistException : Exception
    {
        public ParameterNotExistException(UInt16 ParaID) : base("There is no Parameter with ParaID=" + ParaID.ToString()) { }
    }

    internal class DeviceNotExistException : Exception
    {
        public DeviceNotExistException(Int32 index) : base("There is no Device with index=" + index.ToString()) { }
    }

    internal class SubIdNotExistExcetion : Exception
    {
        /// <summary>
        /// The message names the SubID first, then the owning parameter's ID, both as decimal
        /// numbers.
        /// </summary>
        public SubIdNotExistExcetion(UInt16 ParaID, UInt16 SubID) : base("There is no SubID with index=" + SubID.ToString() + " on Parameter with ID="+ParaID.ToString()) { }
    }
}
