// STAND-IN (not part of the product): the devices the dyno client services talk to, one mode a
// device, each speaking the device's side of its serial protocol on stdin/stdout. Run it under
// socat to give it a serial line:
//   socat pty,link=/tmp/wstn,raw,echo=0 EXEC:"mono FakeDevices.exe wstn 21.5 45 1013.25"
// The values it sends come from its arguments or its own counters.
using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace FakeDevices
{
    static class Program
    {
        static int Main(string[] args)
        {
            Stream output = Console.OpenStandardOutput();
            switch (args.Length > 0 ? args[0] : "")
            {
                case "wstn":
                    WeatherStation(output, args);
                    return 0;
                default:
                    Console.Error.WriteLine("Usage: FakeDevices wstn [tempC humidity% pressure]");
                    return 1;
            }
        }

        static double Arg(string[] args, int index, double ramp)
        {
            return args.Length > index ? double.Parse(args[index], CultureInfo.InvariantCulture) : ramp;
        }

        /// <summary>
        /// The weather station sends "MiriTorWSTNv1.2,temp,humidity,pressure" twice a second and
        /// reads nothing. Without arguments the values ramp slowly from 20 C, 40 %, 1000 hPa.
        /// </summary>
        static void WeatherStation(Stream output, string[] args)
        {
            for (int n = 0; ; n++)
            {
                string line = string.Format(CultureInfo.InvariantCulture, "MiriTorWSTNv1.2,{0:F2},{1:F2},{2:F2}\r\n",
                    Arg(args, 1, 20 + n % 100 * 0.1), Arg(args, 2, 40 + n % 100 * 0.2), Arg(args, 3, 1000 + n % 100 * 0.5));
                byte[] bytes = System.Text.Encoding.ASCII.GetBytes(line);
                output.Write(bytes, 0, bytes.Length);
                output.Flush();
                Thread.Sleep(500);
            }
        }
    }
}
