using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using MiriTor.IO;
using MiriTor.Serial;
using MiriTor.Utilities;

namespace MiriTor.CAN
{
    /// <summary>
    /// Driver for a serial-line CAN adapter speaking the common ASCII "SLCAN" protocol: commands
    /// and frames end with CR, the adapter acknowledges a command with CR and refuses it with BEL.
    /// "Sn" sets the bit rate, "O" opens and "C" closes the channel; frames travel as
    /// "tIIILDD..." (11-bit id) or "TIIIIIIIILDD..." (29-bit id). Port settings come from the
    /// service's .cfg (SERIAL_PORT, SERIAL_BAUD_RATE, ...) and the bit rate from CAN_SPEED in
    /// kbit/s (default 500).
    /// </summary>
    public class CANCore
    {
        public class Config
        {
            public SerialPort.Config serial;
            public int speedKbps = 500;

            static public Config ReadFromFile(string file)
            {
                if (!File.Exists(file)) throw new ArgumentException(string.Format("Config file '{0}' not found", file));
                Dictionary<string, string> dict = Parser.ParseDictFile(file, false);
                Config cfg = new Config();
                cfg.serial = SerialPort.Config.ReadFromDictionary(dict);
                string s;
                if (dict.TryGetValue("CAN_Speed", out s) && !int.TryParse(s, out cfg.speedKbps))
                    throw new ArgumentException(string.Format("CAN_SPEED '{0}' is not valid", s));
                return cfg;
            }
        }

        private static readonly int[] speeds = { 10, 20, 50, 100, 125, 250, 500, 800, 1000 };
        private const int COMMAND_TIMEOUT = 1000;
        private readonly SerialPort port;
        private readonly int speedCode;
        private readonly byte[] rxBuffer = new byte[256];
        private readonly StringBuilder line = new StringBuilder();
        private int rxCount;
        private int rxIndex;

        public CANCore(Config config)
        {
            speedCode = Array.IndexOf(speeds, config.speedKbps);
            if (speedCode < 0) throw new ArgumentException(string.Format("CAN speed {0} kbit/s not supported", config.speedKbps));
            port = new SerialPort(config.serial);
        }

        public bool IsOpen { get { return port.IsOpen; } }

        /// <summary>
        /// Opens the port, then closes any open channel, sets the bit rate and opens the channel.
        /// </summary>
        public void Open(WaitHandle stopEvent)
        {
            port.Open();
            port.SetReadTimeouts(10, 0, 100);
            Command("C", stopEvent, false);
            Command("S" + speedCode, stopEvent, true);
            Command("O", stopEvent, true);
        }

        public void Close()
        {
            try
            {
                if (port.IsOpen) Write("C\r", null);
            }
            catch
            {
            }
            port.Close();
        }

        /// <summary>
        /// Waits up to timeoutMS for the next frame; acknowledgements and other lines are passed
        /// over.
        /// </summary>
        public IOStatus Read(out CAN_Packet pkt, WaitHandle stopEvent, int timeoutMS)
        {
            pkt = new CAN_Packet();
            int start = Environment.TickCount;
            while (true)
            {
                string reply;
                IOStatus status = ReadLine(out reply, stopEvent, timeoutMS - (Environment.TickCount - start));
                if (status != IOStatus.Succeeded) return status;
                if (TryParseFrame(reply, out pkt)) return IOStatus.Succeeded;
            }
        }

        public bool Send(CAN_Packet pkt)
        {
            return Write(FormatFrame(pkt) + "\r", null);
        }

        /// <summary>
        /// "t" + 3 hex digits of id (or "T" + 8), one digit of length, two hex digits a data byte.
        /// </summary>
        public static string FormatFrame(CAN_Packet pkt)
        {
            StringBuilder sb = new StringBuilder(pkt.extended ? string.Format("T{0:X8}", pkt.id) : string.Format("t{0:X3}", pkt.id));
            sb.Append(pkt.length);
            for (int i = 0; i < pkt.length; i++)
                sb.AppendFormat("{0:X2}", pkt.data[i]);
            return sb.ToString();
        }

        public static bool TryParseFrame(string text, out CAN_Packet pkt)
        {
            pkt = new CAN_Packet();
            if (text.Length < 1 || (text[0] != 't' && text[0] != 'T')) return false;
            pkt.extended = text[0] == 'T';
            int idDigits = pkt.extended ? 8 : 3;
            if (text.Length < 2 + idDigits) return false;
            if (!uint.TryParse(text.Substring(1, idDigits), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out pkt.id)) return false;
            pkt.length = (byte)(text[1 + idDigits] - '0');
            if (pkt.length > 8 || text.Length < 2 + idDigits + 2 * pkt.length) return false;
            for (int i = 0; i < pkt.length; i++)
            {
                byte b;
                if (!byte.TryParse(text.Substring(2 + idDigits + 2 * i, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out b)) return false;
                pkt.data[i] = b;
            }
            return true;
        }

        private void Command(string command, WaitHandle stopEvent, bool check)
        {
            Write(command + "\r", stopEvent);
            int start = Environment.TickCount;
            while (Environment.TickCount - start < COMMAND_TIMEOUT)
            {
                string reply;
                IOStatus status = ReadLine(out reply, stopEvent, COMMAND_TIMEOUT - (Environment.TickCount - start));
                if (status == IOStatus.Stopped) throw new OperationCanceledException();
                if (status != IOStatus.Succeeded) break;
                if (reply.IndexOf('\a') >= 0)
                {
                    if (check) throw new IOException(string.Format("CAN adapter refused '{0}'", command));
                    return;
                }
                if (reply.Length == 0) return;
            }
            if (check) throw new TimeoutException(string.Format("CAN adapter did not answer '{0}'", command));
        }

        private bool Write(string text, WaitHandle stopEvent)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            int written;
            return port.Write(bytes, 0, bytes.Length, out written, stopEvent ?? new ManualResetEvent(false), COMMAND_TIMEOUT) == IOStatus.Succeeded
                && written == bytes.Length;
        }

        /// <summary>
        /// Next text up to a CR; a BEL alone also ends a reply.
        /// </summary>
        private IOStatus ReadLine(out string reply, WaitHandle stopEvent, int timeoutMS)
        {
            reply = null;
            int start = Environment.TickCount;
            while (true)
            {
                while (rxIndex < rxCount)
                {
                    char c = (char)rxBuffer[rxIndex++];
                    if (c == '\r' || c == '\a')
                    {
                        if (c == '\a') line.Append(c);
                        reply = line.ToString();
                        line.Clear();
                        return IOStatus.Succeeded;
                    }
                    if (c != '\n') line.Append(c);
                }
                if (Environment.TickCount - start > timeoutMS) return IOStatus.Timeout;
                rxIndex = 0;
                IOStatus status = port.Read(rxBuffer, 0, rxBuffer.Length, out rxCount, stopEvent, 1000);
                if (status == IOStatus.Stopped) return status;
            }
        }
    }
}
