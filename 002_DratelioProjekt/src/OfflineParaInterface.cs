/*
 * Implements ParaInterface with no device behind it: reads return null, an empty string or
 * default(T), writes report success without sending anything, and none of the declared events is
 * raised here.
 */
using System;

namespace TALTEDEX.Interface
{
    class OfflineParaInterface : ParaInterface
    {
        public event EventHandler DeviceRemoved;
        public event EventHandler ParameterRead;
        public event EventHandler ParameterWritten;


        public string Address
        {
            get
            {
                return "Offline";
            }
        }

        public string[] ReadFromDevice(Parameter p)
        {
            return null;
        }

        public string ReadFromDevice(Parameter p, ushort SubID)
        {
            return string.Empty;
        }



        public bool WriteToDevice(Parameter p, string[] values)
        {
            return true;
        }

        public bool WriteToDevice(Parameter p, ushort SubID, string value)
        {
            return true;
        }


        public bool WriteToDevice<T>(Parameter p, T[] values)
        {
            return true;
        }

        public bool WriteToDevice<T>(Parameter p, ushort SubID, T value)
        {
            return true;
        }

        /// <summary>
        /// For a value type T this is its zero value, such as 0 for ushort, so callers cannot tell
        /// it from a real reading.
        /// </summary>
        public T ReadFromDevice<T>(Parameter p, ushort SubID)
        {
            return default(T);
        }

        public T[] ReadFromDevice<T>(Parameter p)
        {
            return null;
        }
    }
}
