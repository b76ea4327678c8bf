using System;
using MiriTor.Serial;
using MiriTor.Win32;

namespace DynoConfigurator
{
    /// <summary>
    /// Clears the Win32 "abort on error" flag of a COM port before System.IO.Ports opens it, so a
    /// line error does not stop all further reads and writes. There is no such flag elsewhere.
    /// </summary>
    public static class SerialPortFixer
    {
        public static void SetAbortOnError(string portName)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT || !NativeSerialPort.ParseName(portName))
                return;
            using (NativeSerialPort port = NativeSerialPort.Open(portName))
            {
                DCB dcb = port.CommState;
                dcb.Flags &= ~DCBFlags.fAbortOnError;
                port.CommState = dcb;
            }
        }
    }
}
