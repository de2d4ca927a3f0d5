/*
 * Event data holding a Device and an Int32 index; the DeviceChange constructor stores the enum's
 * numeric value as that index, so Found arrives as DeviceIndex 0.
 */
using System;

namespace TALTEDEX.Interface
{
    public class DeviceEventArg : EventArgs
    {
        public enum DeviceChange
        {
            Found
        }

        private Int32 _DeviceIndex;
        private Device _Device;

        public Int32 DeviceIndex { get { return _DeviceIndex; } }

        public Device Device { get { return _Device; } }

        public DeviceEventArg(Device dev, Int32 index)
        {
            _DeviceIndex = index;
            _Device = dev;
        }

        public DeviceEventArg(Device dev, DeviceChange change)
            : this(dev, (Int32)change)
        {
        }

    }
}
