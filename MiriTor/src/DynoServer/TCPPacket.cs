/*
 * Frames server messages for a TCP stream. Each packet is a two-byte length that counts itself,
 * followed by a message body that ServerMessage produces or parses. GetRxStatus lets a reader
 * check whether a buffer holds a complete packet before GetMessage decodes it. CopyToArray and
 * ToByteArray write the body first and then fill in the length prefix in front of it.
 */
using System;
using System.IO;
using MiriTor.IO;
using MiriTor.Utilities;

namespace MiriTor.DynoServer
{
    public static class TCPPacket
    {
        private const int LENGTH_POS = 0;
        private const int LENGTH_SIZE = 2;
        private const int HEADER_SIZE = 2;
        /// <summary>
        /// Largest accepted length field, prefix included; GetRxStatus reports larger values as
        /// InvalidSize.
        /// </summary>
        private const int MAX_SIZE = 1032;


        public enum RxStatus { BadParam = 0, InvalidSize, MoreData, Done };

        public static RxStatus GetRxStatus(byte[] data, int offset, int length)
        {
            // BadParam when the requested length runs past the end of data.
            if (data.Length - offset < length)
            {
                return RxStatus.BadParam;
            }
            if (length < LENGTH_POS + LENGTH_SIZE)
            {
                return RxStatus.MoreData;
            }
            // Get header (length)
            ushort tmp = Parser.GetUInt16(data, offset);

            // length limited to len(bytes) and maxsize
            if ((tmp < HEADER_SIZE) || (tmp > MAX_SIZE))
            {
                return RxStatus.InvalidSize;
            }
            // Done as soon as the buffer holds the whole packet; any extra bytes belong to the
            // next packet. For example, a length field of 10 gives MoreData with 6 bytes available
            // and Done with 12.
            if (tmp <= length)
            {
                return RxStatus.Done;
            }
            return RxStatus.MoreData;
        }

        public static RxStatus GetRxStatus(byte[] data)
        {
            return GetRxStatus(data, 0, data.Length);
        }

        public static ServerMessage GetMessage(byte[] data, int offset, int length, out int bytesUsed)
        {
            // Throws instead of returning a status, so callers check GetRxStatus first.
            if (((data.Length - offset) < length) || (length < LENGTH_POS + LENGTH_SIZE))
            {
                throw (new ArgumentException("Invalid Length", "data"));
            }
            // Get header (length)
            UInt16 len = Parser.GetUInt16(data, offset);
            if ((len > length) || (len < HEADER_SIZE))
            {
                throw (new ArgumentException("Invalid length in packet"));
            }
            // The body starts after the prefix and is len minus 2 bytes long. bytesUsed is the
            // whole packet length, or 0 when Create returns null, so a caller advancing by
            // bytesUsed does not skip an unparsed packet.
            ServerMessage msg = ServerMessage.Create(data, offset + LENGTH_SIZE, len - LENGTH_SIZE);
            bytesUsed = msg != null ? len : 0;
            return msg;
        }

        public static ServerMessage GetMessage(byte[] data, out int bytesUsed)
        {
            return (GetMessage(data, 0, data.Length, out bytesUsed));
        }

        public static Type MessageType(byte[] data, int offset, int length)
        {
            if (((data.Length - offset) < length) || (length < LENGTH_POS + LENGTH_SIZE))
            {
                return null;
            }
            // Get header (length)
            UInt16 len = Parser.GetUInt16(data, offset);
            if ((len > length) || (len < HEADER_SIZE))
            {
                return null;
            }
            // Same checks as GetMessage, but a failure gives null instead of an exception.
            return ServerMessage.MessageType(data, offset + LENGTH_SIZE, len - LENGTH_SIZE);
        }

        public static Type MessageType(byte[] data)
        {
            return MessageType(data, 0, data.Length);
        }

        public static int CopyToArray(ServerMessage msg, byte[] buffer, int offset, int length)
        {
            if ((length > (buffer.Length - offset)) || (length < (HEADER_SIZE)))
            {
                throw (new System.ArgumentOutOfRangeException("Invalid buffer size"));
            }
            // The body is written first, leaving two bytes free at offset; its returned size plus
            // 2 becomes the packet length, so an 8-byte body gives 10.
            int sz = LENGTH_SIZE + msg.CopyToArray(buffer, offset + LENGTH_SIZE, length - LENGTH_SIZE);
            byte[] szbytes = Parser.GetBytes((UInt16)sz);
            // Trims or pads the bytes from Parser.GetBytes to exactly two before they are written
            // in front of the body.
            Array.Resize<byte>(ref szbytes, LENGTH_SIZE);
            szbytes.CopyTo(buffer, offset);

            return sz;
        }

        public static byte[] ToByteArray(ServerMessage msg)
        {
            // The buffer is sized as PacketSize plus the header and returned whole, whatever count
            // CopyToArray reports.
            byte[] buffer = new byte[msg.PacketSize() + HEADER_SIZE];
            CopyToArray(msg, buffer, 0, buffer.Length);
            return buffer;
        }
    }
}
