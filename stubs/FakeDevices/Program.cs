// STAND-IN (not part of the product): the devices the dyno client services talk to, one mode a
// device, each speaking the device's side of its serial protocol on stdin/stdout. Run it under
// socat to give it a serial line:
//   socat pty,link=/tmp/wstn,raw,echo=0 EXEC:"mono FakeDevices.exe wstn 21.5 45 1013.25"
// Modes: wstn (weather station), fuel (fuel-flow meter), gas (gas analyser), sdyno (serial
// dyno), usb (USB dyno), obd (ELM327 OBD-II adapter), ecu (SLCAN CAN adapter with an ECU), dyno
// (the dyno controller's text console, with its files kept in a folder). What a device receives and acts on is also written to stderr.
// The values it sends come from its arguments or its own counters.
using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace FakeDevices
{
    static partial class Program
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
                case "sdyno":
                    SerialDyno(output, args);
                    return 0;
                case "usb":
                    UsbDyno(output, args);
                    return 0;
                case "obd":
                    ObdAdapter(output, args);
                    return 0;
                case "ecu":
                    EcuAdapter(output, args);
                    return 0;
                case "dyno":
                    DynoConsole(output, args);
                    return 0;
                default:
                    Console.Error.WriteLine("Usage: FakeDevices wstn [tempC humidity% pressure]");
                    Console.Error.WriteLine("       FakeDevices fuel [freq1Hz freq2Hz]");
                    Console.Error.WriteLine("       FakeDevices gas [warmingPolls co2 co hc o2]");
                    Console.Error.WriteLine("       FakeDevices sdyno [dynoType [serial]]");
                    Console.Error.WriteLine("       FakeDevices usb [dynoType]");
                    Console.Error.WriteLine("       FakeDevices obd [startRpm]");
                    Console.Error.WriteLine("       FakeDevices ecu haltech1|motec1|motec3|haltech2 [channel0]");
                    Console.Error.WriteLine("       FakeDevices dyno folder [serial [ftVersion [dynoVersion]]]");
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

        /// <summary>
        /// Calls send with a counter every ms milliseconds on a background thread.
        /// </summary>
        static void Every(int ms, Action<ushort> send)
        {
            new Thread(() =>
            {
                for (ushort n = 0; ; n++)
                {
                    send(n);
                    Thread.Sleep(ms);
                }
            }) { IsBackground = true }.Start();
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
            Every(1000, n => { if (dataOn) reply(0xBC, gasData()); });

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

        static string Hex(System.Collections.Generic.IEnumerable<byte> bytes)
        {
            return BitConverter.ToString(System.Linq.Enumerable.ToArray(bytes));
        }

        /// <summary>
        /// The serial dyno: frames "37 55 A0 len payload chk" (chk = FF minus the byte sum from the
        /// sync to the payload's end; payload = type byte + body). It answers type-5 requests
        /// (serial number, dyno type, time) with type-6 replies and a group-definition request
        /// (type 4) with a type-2 definition, and streams type-3 data for group 1 (two fields,
        /// big-endian) from its own counter every 100 ms. Type-1 packets from the host are logged.
        /// </summary>
        static void SerialDyno(Stream output, string[] args)
        {
            ushort dynoType = (ushort)Arg(args, 1, 1);
            string serial = args.Length > 2 ? args[2] : "SD000001";
            var start = System.Diagnostics.Stopwatch.StartNew();
            Action<byte[]> frame = payload =>
            {
                byte[] f = new byte[payload.Length + 5];
                f[0] = 0x37; f[1] = 0x55; f[2] = 0xA0; f[3] = (byte)payload.Length;
                payload.CopyTo(f, 4);
                byte chk = 0xFF;
                for (int i = 0; i < f.Length - 1; i++) chk -= f[i];
                f[f.Length - 1] = chk;
                Send(output, f);
            };
            Every(100, n =>
            {
                ushort ts = (ushort)start.ElapsedMilliseconds;
                frame(new byte[] { 3, 1, (byte)ts, (byte)(ts >> 8), (byte)(n >> 8), (byte)n, (byte)((2 * n) >> 8), (byte)(2 * n) });
            });

            Stream input = Console.OpenStandardInput();
            var buffer = new System.Collections.Generic.List<byte>();
            int b;
            while ((b = input.ReadByte()) >= 0)
            {
                buffer.Add((byte)b);
                if (buffer.Count <= 3 && buffer[buffer.Count - 1] != new byte[] { 0x37, 0x55, 0xA0 }[buffer.Count - 1]) { buffer.Clear(); continue; }
                if (buffer.Count < 5 || buffer.Count < buffer[3] + 5) continue;
                byte chk = 0xFF;
                for (int i = 0; i < buffer.Count - 1; i++) chk -= buffer[i];
                byte[] payload = buffer.GetRange(4, buffer[3]).ToArray();
                bool good = chk == buffer[buffer.Count - 1];
                buffer.Clear();
                if (!good) { Console.Error.WriteLine("sdyno: bad checksum"); continue; }
                if (payload[0] == 5 && payload.Length >= 5)
                {
                    uint cmd = BitConverter.ToUInt32(payload, 1);
                    byte[] reply;
                    if (cmd == 0) reply = System.Text.Encoding.ASCII.GetBytes(serial.Length > 8 ? serial.Substring(0, 8) : serial);
                    else if (cmd == 1) reply = new byte[] { (byte)dynoType, (byte)(dynoType >> 8) };
                    else reply = BitConverter.GetBytes((uint)start.ElapsedMilliseconds);
                    byte[] msg = new byte[5 + reply.Length];
                    msg[0] = 6;
                    BitConverter.GetBytes(cmd).CopyTo(msg, 1);
                    reply.CopyTo(msg, 5);
                    frame(msg);
                }
                else if (payload[0] == 4 && payload.Length >= 2)
                {
                    frame(new byte[] { 2, payload[1], 0x20, 10, 0x20, 11 });
                }
                Console.Error.WriteLine("sdyno: type {0} {1}", payload[0], Hex(payload));
            }
        }

        /// <summary>
        /// The USB dyno: frames "A0 len body", body = 8-byte packet + CRC16 (low byte first), each
        /// A0 in the body followed by 00, len counting the whole frame. It answers the flush and
        /// the dyno-type request and streams a data packet (cmd 0F, param 1, its counter) every
        /// 100 ms. Packets from the host are logged.
        /// </summary>
        static void UsbDyno(Stream output, string[] args)
        {
            ushort dynoType = (ushort)Arg(args, 1, 2);
            var start = System.Diagnostics.Stopwatch.StartNew();
            Action<byte[]> packet = p =>
            {
                ushort ts = (ushort)start.ElapsedMilliseconds;
                p[6] = (byte)ts; p[7] = (byte)(ts >> 8);
                ushort crc = MiriTor.Utilities.CrcCalc.Calculate_CRC16(p, 8);
                var f = new System.Collections.Generic.List<byte> { 0xA0, 0 };
                foreach (byte x in new byte[] { p[0], p[1], p[2], p[3], p[4], p[5], p[6], p[7], (byte)crc, (byte)(crc >> 8) })
                {
                    f.Add(x);
                    if (x == 0xA0) f.Add(0);
                }
                f[1] = (byte)f.Count;
                Send(output, f.ToArray());
            };
            Every(100, n => packet(new byte[] { 0x20, 0x0F, 1, 0, (byte)n, (byte)(n >> 8), 0, 0 }));

            Stream input = Console.OpenStandardInput();
            var frame = new System.Collections.Generic.List<byte>();
            int b;
            while ((b = input.ReadByte()) >= 0)
            {
                if (frame.Count == 0) { if (b == 0xA0) frame.Add(0xA0); continue; }
                frame.Add((byte)b);
                if (frame.Count < 2 || frame.Count < frame[1]) continue;
                var body = new System.Collections.Generic.List<byte>();
                for (int i = 2; i < frame.Count; i++) { body.Add(frame[i]); if (frame[i] == 0xA0) i++; }
                frame.Clear();
                byte[] p = body.ToArray();
                if (p.Length < 10 || (ushort)(p[8] | p[9] << 8) != MiriTor.Utilities.CrcCalc.Calculate_CRC16(p, 8)) { Console.Error.WriteLine("usb: bad frame"); continue; }
                Console.Error.WriteLine("usb: packet {0}", Hex(System.Linq.Enumerable.Take(p, 8)));
                if (p[1] == (byte)MiriTor.Connection.DynoCAN_Packet.eCmd.DynoStatusRequest && p[2] == (byte)MiriTor.Connection.DynoCAN_Packet.DynoStatusRequestParam.Flush)
                    packet(new byte[] { 0x20, (byte)MiriTor.Connection.DynoCAN_Packet.eCmd.DynoStatusResponse, (byte)MiriTor.Connection.DynoCAN_Packet.DynoStatusResponseParam.Flush, 0, 0xA5, 0x55, 0, 0 });
                else if (p[1] == (byte)MiriTor.Connection.DynoCAN_Packet.eCmd.Configuration_Dyno && p[2] == (byte)MiriTor.Connection.DynoCAN_Packet.Configuration_DynoParam.Type)
                    packet(new byte[] { 0x20, (byte)MiriTor.Connection.DynoCAN_Packet.eCmd.Configuration_Dyno, (byte)MiriTor.Connection.DynoCAN_Packet.Configuration_DynoParam.Type, 0, (byte)dynoType, (byte)(dynoType >> 8), 0, 0 });
            }
        }

        /// <summary>
        /// An ELM327 adapter: each command ends with CR; each reply ends with a blank line and the
        /// prompt ">". ATZ gives the banner, other AT commands OK; mode 1 answers PID 0C (engine
        /// speed, rpm x 4, rising 50 rpm a request from the start value) and PIDs 00/20/40 (the
        /// supported-PID bitmaps), and NO DATA to anything else.
        /// </summary>
        static void ObdAdapter(Stream output, string[] args)
        {
            double rpm = Arg(args, 1, 800);
            Stream input = Console.OpenStandardInput();
            var line = new System.Text.StringBuilder();
            int b;
            while ((b = input.ReadByte()) >= 0)
            {
                if (b != '\r' && b != '\n') { line.Append((char)b); continue; }
                string cmd = line.ToString().Replace(" ", "").ToUpperInvariant();
                line.Clear();
                if (cmd.Length == 0) continue;
                string reply;
                if (cmd == "ATZ") reply = "\r\nELM327 v1.5";
                else if (cmd.StartsWith("AT")) reply = "OK";
                else if (cmd == "010C")
                {
                    int v = (int)(rpm * 4);
                    reply = string.Format("41 0C {0:X2} {1:X2}", (v >> 8) & 0xFF, v & 0xFF);
                    rpm += 50;
                }
                else if (cmd == "0100") reply = "41 00 BE 1F A8 13";
                else if (cmd == "0120") reply = "41 20 80 01 A0 01";
                else if (cmd == "0140") reply = "41 40 40 00 00 00";
                else reply = "NO DATA";
                Console.Error.WriteLine("obd: {0} -> {1}", cmd, reply.Trim());
                Send(output, System.Text.Encoding.ASCII.GetBytes(reply + "\r\n\r\n>"));
            }
        }

        /// <summary>
        /// A serial-line CAN adapter ("SLCAN": commands end with CR, answered with CR, or BEL when
        /// unknown; frames "tIIILDD..") with an ECU behind it. After "O" it sends one frame set of
        /// the chosen ECU type every 100 ms until "C": channel 0 carries the given value, the other
        /// bytes come from its frame counter; markers and checksums as the ECU sends them.
        /// </summary>
        static void EcuAdapter(Stream output, string[] args)
        {
            string type = args.Length > 1 ? args[1] : "haltech1";
            ushort channel0 = (ushort)Arg(args, 2, 1234);
            bool open = false;
            Action<uint, byte[]> frame = (id, data) =>
            {
                var sb = new System.Text.StringBuilder(string.Format("t{0:X3}{1}", id, data.Length));
                foreach (byte x in data) sb.AppendFormat("{0:X2}", x);
                sb.Append('\r');
                Send(output, System.Text.Encoding.ASCII.GetBytes(sb.ToString()));
            };
            Func<int, int, byte[][]> packets = (count, n) =>
            {
                var p = new byte[count][];
                for (int i = 0; i < count; i++)
                {
                    p[i] = new byte[8];
                    for (int j = 0; j < 8; j++) p[i][j] = (byte)(n + i * 8 + j);
                }
                p[0][0] = (byte)(channel0 >> 8); p[0][1] = (byte)channel0;
                return p;
            };
            Func<byte[][], int, int, byte> sum = (p, last, lastBytes) =>
            {
                byte total = 0;
                for (int i = 0; i <= last; i++)
                    for (int j = 0; j < (i == last ? lastBytes : 8); j++) total += p[i][j];
                return total;
            };
            Every(100, n =>
            {
                if (!open) return;
                if (type == "haltech1")
                {
                    byte[][] p = packets(5, n);
                    p[3][6] = 30; p[3][7] = 0xFC;
                    p[4] = new byte[] { 0xFB, 0xFA, 0, 0 };
                    p[4][3] = sum(p, 4, 3);
                    for (int i = 0; i < 5; i++) frame((uint)(0x10 + i), p[i]);
                }
                else if (type == "motec1")
                {
                    byte[][] p = packets(18, n);
                    p[17][3] = 139; p[17][4] = 0xFC; p[17][5] = 0xFB; p[17][6] = 0xFA;
                    p[17][7] = sum(p, 17, 7);
                    foreach (byte[] d in p) frame(0x5F0, d);
                }
                else if (type == "motec3")
                {
                    byte[][] p = packets(22, n);
                    p[0][0] = 0x82; p[0][1] = 0x81; p[0][2] = 0x80;
                    p[0][4] = (byte)(channel0 >> 8); p[0][5] = (byte)channel0;
                    byte[] all = new byte[176];
                    for (int i = 0; i < 22; i++) p[i].CopyTo(all, 8 * i);
                    uint crc = MiriTor.Utilities.CrcCalc.Calculate_CRC32(all, 172);
                    p[21][4] = (byte)(crc >> 24); p[21][5] = (byte)(crc >> 16); p[21][6] = (byte)(crc >> 8); p[21][7] = (byte)crc;
                    foreach (byte[] d in p) frame(0x5F1, d);
                }
                else
                {
                    uint[] ids = { 0x360, 0x361, 0x362, 0x363, 0x368, 0x369, 0x36A, 0x36B, 0x36C, 0x36D, 0x36E, 0x36F,
                        0x370, 0x371, 0x372, 0x373, 0x374, 0x375, 0x3E0, 0x3E1, 0x3E2, 0x3E3, 0x3E4 };
                    byte[][] p = packets(ids.Length, n);
                    for (int i = 0; i < ids.Length; i++) frame(ids[i], p[i]);
                }
            });

            Stream input = Console.OpenStandardInput();
            var line = new System.Text.StringBuilder();
            int b;
            while ((b = input.ReadByte()) >= 0)
            {
                if (b != '\r') { line.Append((char)b); continue; }
                string cmd = line.ToString();
                line.Clear();
                bool known = cmd == "O" || cmd == "C" || cmd == "V" || (cmd.Length == 2 && cmd[0] == 'S' && cmd[1] >= '0' && cmd[1] <= '8') || cmd.StartsWith("t");
                if (cmd == "O") open = true;
                if (cmd == "C") open = false;
                Console.Error.WriteLine("ecu: {0}", cmd);
                Send(output, new byte[] { (byte)(known ? '\r' : '\a') });
            }
        }
    }
}
