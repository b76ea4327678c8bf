using System;
using System.Globalization;
using MiriTor.Utilities;

namespace MiriTor.WeatherStation
{
    /// <summary>
    /// One parsed station line:
    /// "MiriTorWSTNv&lt;major&gt;.&lt;minor&gt;,temperature,humidity,pressure". The field order is
    /// temperature, humidity, pressure, which differs from the field declaration order.
    /// </summary>
    public class DeviceMessage
    {
        const int MIN_LINE_LEN = 30;
        const int MAX_LINE_LEN = 80;
        const string prefix = "MiriTorWSTN";

        const int currentVersionMajor = 1;
        const int currentVersionMinor = 2;


        // decoded
        public float temperature;
        public float pressure;
        public float humidity;
        public int versionMajor;
        public int versionMinor;

        /// <summary>
        /// The 'v' must sit right after the prefix, so the version digits start at prefix.Length +
        /// 1.
        /// </summary>
        readonly int versionPos = prefix.Length;

        readonly char[] comma = new char[] { ',' };
        readonly char[] dot = new char[] { '.' };

        public DeviceMessage(string msg)
        {
            if (!msg.StartsWith(prefix))
            {
                throw new ApplicationException("bad signature");
            }

            string[] sa = msg.Split(comma);

            if (sa.Length < 4)
            {
                throw new ApplicationException("too few parameters");
            }

            // check version signature
            if (sa[0][versionPos] != 'v')
            {
                throw new ApplicationException("bad version signature");
            }

            string version = sa[0].Substring(versionPos + 1);

            string[] va = version.Split(dot);

            if (va.Length < 2)
            {
                throw new ApplicationException("invalid version string");
            }

            // Convert.ToInt32 throws on non-numeric version text. Any minor version, and any major
            // version up to currentVersionMajor, is accepted.
            versionMajor = Convert.ToInt32(va[0]);
            versionMinor = Convert.ToInt32(va[1]);

            if (versionMajor > currentVersionMajor)
            {
                throw new ApplicationException("invalid major version");
            }

            // float.Parse uses the invariant culture, so the dot decimal separator reads the
            // same under any locale.
            temperature = float.Parse(sa[1], CultureInfo.InvariantCulture);
            humidity = float.Parse(sa[2], CultureInfo.InvariantCulture);
            pressure = float.Parse(sa[3], CultureInfo.InvariantCulture);
        }

        public static DeviceMessage GetMessage(byte[] buffer, int offset, int length, out int nUsed)
        {
            string s = Parser.GetLine(buffer, offset, length, out nUsed);

            // A null or empty line yields null, not an exception.
            if (String.IsNullOrEmpty(s))
            {
                return null;
            }

            return new DeviceMessage(s);
        }

        public enum ParseStatus
        {
            BadSync = 0,
            InvalidSize = 1,
            MoreData = 2,
            Done = 3
        }

        public static ParseStatus Parse(byte[] data, int offset, int length, out DeviceMessage msg, out int nUsed)
        {
            msg = null;

            string s = Parser.GetLine(data, offset, length, out nUsed);

            //  { no line found in buffer }
            if (s == null)
            {
                // There is no line in specified data that is less than the max 
                if (length > MAX_LINE_LEN)
                {
                    // ignore all the data - data violates protocol
                    return ParseStatus.BadSync;
                }

                // not all data received, it is valid to get less
                return ParseStatus.MoreData;
            }

            // check for minimum size? - less than is could be the completion of a previous incomplete
            if (s.Length < MIN_LINE_LEN)
            {
                // line violates protocol
                return ParseStatus.InvalidSize;
            }

            // get the message out
            msg = new DeviceMessage(s);

            // nUsed comes from Parser.GetLine and counts the bytes of the consumed line.
            return ParseStatus.Done;
        }

        // parse the buffer and return a message + number used
        public static ParseStatus Parse(byte[] data, out DeviceMessage msg, out int nUsed)
        {
            return Parse(data, 0, data.Length, out msg, out nUsed);
        }
    }
}
