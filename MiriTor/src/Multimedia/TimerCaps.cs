using System.Runtime.InteropServices;

namespace Multimedia
{
    /// <summary>
    /// Determines the accuracy of the timer. The lower the resolution number, the more
    /// accurate the timer is. This structure is used when checking the resolution of the timer device.
    /// </summary>
    [StructLayoutAttribute(LayoutKind.Sequential, CharSet=CharSet.Auto)]
    public struct TimerCaps 
    {
        /// <summary>
        /// Minimum and maximum supported timer periods, filled by the operating system. Sequential
        /// layout keeps this order.
        /// </summary>
        public int periodMin;
        public int periodMax;
    }
}
