using System;

namespace TALTEDEX.Interface
{
    public class DeviceEventArg : EventArgs
    {
        private Int32 _DeviceIndex;
        private Device _Device;

        public Int32 DeviceIndex { get { return _DeviceIndex; } }

        public Device Device { get { return _Device; } }

        public DeviceEventArg(Device dev, Int32 index)
        {
            _DeviceIndex = index;
            _Device = dev;
        }

    }
}
