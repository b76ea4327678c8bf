// STAND-IN (not part of the product): the devices the dyno client services talk to, one mode a
// device, each speaking the device's side of its serial protocol on stdin/stdout. Run it under
// socat to give it a serial line:
//   socat pty,link=/tmp/wstn,raw,echo=0 EXEC:"mono FakeDevices.exe wstn 21.5 45 1013.25"
// Modes: wstn (weather station), fuel (fuel-flow meter), gas (gas analyser).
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
                case "fuel":
                    FuelMeter(output, args);
                    return 0;
                case "gas":
                    GasAnalyser(output, args);
                    return 0;
                default:
                    Console.Error.WriteLine("Usage: FakeDevices wstn [tempC humidity% pressure]");
                    Console.Error.WriteLine("       FakeDevices fuel [freq1Hz freq2Hz]");
                    Console.Error.WriteLine("       FakeDevices gas [warmingPolls co2 co hc o2]");
                    return 1;
            }
        }

        static void Send(Stream output, byte[] bytes)
        {
            lock (output)
            {
                output.Write(bytes, 0, bytes.Length);
                output.Flush();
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

        /// <summary>
        /// The fuel-flow meter sends a line twice a second; its pulse counters grow by the
        /// frequencies each half second. The frame "7E 03 01 sel sum 7E" (sum of 03 01 sel) resets
        /// counter 1 (sel 1), counter 2 (sel 2) or both.
        /// </summary>
        static void FuelMeter(Stream output, string[] args)
        {
            double f1 = Arg(args, 1, 100), f2 = Arg(args, 2, 50);
            long pulses1 = 0, pulses2 = 0;
            object counters = new object();
            var reader = new Thread(() =>
            {
                Stream input = Console.OpenStandardInput();
                var frame = new System.Collections.Generic.List<int>();
                int b;
                while ((b = input.ReadByte()) >= 0)
                {
                    if (frame.Count == 0 && b != 0x7E) continue;
                    frame.Add(b);
                    if (frame.Count < 6) continue;
                    if (frame[5] == 0x7E && frame[1] == 3 && frame[2] == 1 && (byte)(frame[1] + frame[2] + frame[3]) == frame[4])
                    {
                        lock (counters)
                        {
                            if (frame[3] != 2) pulses1 = 0;
                            if (frame[3] != 1) pulses2 = 0;
                        }
                        Console.Error.WriteLine("fuel: reset {0}", frame[3]);
                    }
                    frame.Clear();
                }
            }) { IsBackground = true };
            reader.Start();
            while (true)
            {
                string line;
                lock (counters)
                {
                    pulses1 += (long)Math.Abs(f1 / 2);
                    pulses2 += (long)Math.Abs(f2 / 2);
                    line = string.Format(CultureInfo.InvariantCulture, "DDFuelFlowV1_0,{0:F3},{1},12000,{2:F3},{3},12000,2.500,50.000,100.000,10.000,1.500,\r\n",
                        f1, pulses1, f2, pulses2);
                }
                Send(output, System.Text.Encoding.ASCII.GetBytes(line));
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// The gas analyser answers each host frame "addr len cmd params.. chk" (all bytes sum to 0)
        /// with "06 cmd len data.. chk" (chk makes the reply sum to 0). After a reset it reports
        /// warming for the given number of status polls and then needs a zero until it is
        /// calibrated; after start data it sends a data frame each second until stop data.
        /// </summary>
        static void GasAnalyser(Stream output, string[] args)
        {
            int warmingPolls = (int)Arg(args, 1, 0);
            ushort[] gases = { (ushort)Arg(args, 2, 1450), (ushort)Arg(args, 3, 120), (ushort)Arg(args, 4, 230), (ushort)Arg(args, 5, 2080) };
            int warming = warmingPolls;
            bool zeroNeeded = warmingPolls > 0;
            bool dataOn = false;
            Action<byte, byte[]> reply = (cmd, data) =>
            {
                byte[] frame = new byte[data.Length + 4];
                frame[0] = 0x06; frame[1] = cmd; frame[2] = (byte)data.Length;
                data.CopyTo(frame, 3);
                byte sum = 0;
                for (int i = 0; i < frame.Length - 1; i++) sum += frame[i];
                frame[frame.Length - 1] = (byte)(0x100 - sum);
                Send(output, frame);
            };
            Func<byte[]> gasData = () =>
            {
                byte[] d = new byte[13];
                ushort[] values = { gases[0], gases[1], gases[2], gases[3], 1013, 25 };
                for (int i = 0; i < values.Length; i++) { d[1 + 2 * i] = (byte)(values[i] >> 8); d[2 + 2 * i] = (byte)values[i]; }
                return d;
            };
            new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(1000);
                    if (dataOn) reply(0xBC, gasData());
                }
            }) { IsBackground = true }.Start();

            Stream input = Console.OpenStandardInput();
            var buffer = new System.Collections.Generic.List<byte>();
            int b;
            while ((b = input.ReadByte()) >= 0)
            {
                buffer.Add((byte)b);
                if (buffer.Count < 2 || buffer.Count < buffer[1] + 3) continue;
                byte sum = 0;
                foreach (byte x in buffer) sum += x;
                byte cmd = buffer[2];
                byte[] p = buffer.GetRange(3, buffer.Count - 4).ToArray();
                buffer.Clear();
                if (sum != 0) { Send(output, new byte[] { 0x15, cmd, 0, 0, 0 }); continue; }
                switch (cmd)
                {
                    case 0xAB: warming = warmingPolls; zeroNeeded = warmingPolls > 0; dataOn = false; reply(cmd, new byte[0]); break;
                    case 0x01:
                        reply(cmd, new byte[] { (byte)(warming > 0 ? 0x08 : 0), (byte)(zeroNeeded ? 0x60 : 0), 0, 0, 0, 0, 0, 0, 0, 0 });
                        if (warming > 0) warming--;
                        break;
                    case 0xAA: reply(cmd, new byte[6]); break;
                    case 0xA2: zeroNeeded = false; reply(cmd, new byte[0]); break;
                    case 0xA5: reply(cmd, new byte[0]); break;
                    case 0xBC: dataOn = true; reply(cmd, gasData()); break;
                    case 0xBD: dataOn = false; reply(cmd, new byte[0]); break;
                    default: Send(output, new byte[] { 0x15, cmd, 0, 0, 0 }); break;
                }
                Console.Error.WriteLine("gas: command {0:X2}", cmd);
            }
        }
    }
}
