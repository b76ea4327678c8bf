/*
 * Builds and parses the binary messages of the server's control protocol: an 8-byte big-endian
 * header (2-byte length, 4-byte command, 2-byte version) followed by a command-specific body. A
 * verbose command sets the logger's mode, and a status request is answered with a 27-byte reply
 * filled with counts read from DynoServerCore. Both methods work on buffers that start at the
 * header.
 */
using System;
using System.Net;

namespace DynoServer
{
    //ServerConnection.cs must be altered if any of the connection mode variables change
    static class ServerCommands
    {
        /// <summary>
        /// Byte offsets in a message: length at 0-1, command at 2-5, version at 6-7, body from 8.
        /// </summary>
        public const int TCP_SERVER_MSG_POSITION_LENGTH = 0;
        public const int TCP_SERVER_MSG_POSITION_COMMAND = 2;
        public const int TCP_SERVER_MSG_POSITION_VERSION = 6;
        public const int TCP_SERVER_MSG_POSITION_MESSAGE = 8;

        /// <summary>
        /// Verbose length 12 is the 8-byte header plus one 4-byte mode value.
        /// </summary>
        public const int TCP_SERVER_VERBOSE_MODE_VALUE_COMMAND = 12;
        public const int TCP_SERVER_VERBOSE_MODE_VALUE_VERSION = 0;
        public const int TCP_SERVER_VERBOSE_MODE_VALUE_LENGTH = 12;

        /// <summary>
        /// Status request and kill carry no body, so their length is just the header.
        /// </summary>
        public const int TCP_SERVER_STATUS_REQUEST_VALUE_COMMAND = 13;
        public const int TCP_SERVER_STATUS_REQUEST_VALUE_VERSION = 0;
        public const int TCP_SERVER_STATUS_REQUEST_VALUE_LENGTH = 8;

        public const int TCP_SERVER_STATUS_REPLY_VALUE_COMMAND = 14;
        public const int TCP_SERVER_STATUS_REPLY_VALUE_VERSION = 0;
        /// <summary>
        /// 27 = 8 header bytes + 3 single bytes + four 4-byte counts; a new field needs this raised
        /// or the writes run past the array.
        /// </summary>
        public const int TCP_SERVER_STATUS_REPLY_VALUE_LENGTH = 27;

        public const int TCP_SERVER_KILL_SERVER_VALUE_COMMAND = 15;
        public const int TCP_SERVER_KILL_SERVER_VALUE_VERSION = 0;
        public const int TCP_SERVER_KILL_SERVER_VALUE_LENGTH = 8;


        public static void processVerboseCommand(byte[] rxBuffer)
        {
            // rxBuffer needs at least 12 bytes or BitConverter throws; the big-endian int is
            // reinterpreted as uint, so FF FF FF FF gives 4294967295.
            DynoServer.logger.VerboseMode = (uint)(IPAddress.NetworkToHostOrder(BitConverter.ToInt32(rxBuffer, TCP_SERVER_MSG_POSITION_MESSAGE)));
            DynoServer.logger.setLogDirectory();
        }

        public static byte[] processStatusCommand()
        {
            //exchange length at front and send back
            byte[] txBuffer;
            byte[] data = new byte[TCP_SERVER_STATUS_REPLY_VALUE_LENGTH];

            // HostToNetworkOrder swaps before GetBytes, so txBuffer[0] is the high byte; 27 is
            // written as 00 1B.
            txBuffer = BitConverter.GetBytes((ushort)(IPAddress.HostToNetworkOrder((short)(data.Length))));
            data[TCP_SERVER_MSG_POSITION_LENGTH] = txBuffer[0];
            data[TCP_SERVER_MSG_POSITION_LENGTH + 1] = txBuffer[1];

            txBuffer = BitConverter.GetBytes((uint)(IPAddress.HostToNetworkOrder((int)(TCP_SERVER_STATUS_REPLY_VALUE_COMMAND))));
            data[TCP_SERVER_MSG_POSITION_COMMAND] = txBuffer[0];
            data[TCP_SERVER_MSG_POSITION_COMMAND + 1] = txBuffer[1];
            data[TCP_SERVER_MSG_POSITION_COMMAND + 2] = txBuffer[2];
            data[TCP_SERVER_MSG_POSITION_COMMAND + 3] = txBuffer[3];

            txBuffer = BitConverter.GetBytes((ushort)(IPAddress.HostToNetworkOrder((short)(TCP_SERVER_STATUS_REPLY_VALUE_VERSION))));
            data[TCP_SERVER_MSG_POSITION_VERSION] = txBuffer[0];
            data[TCP_SERVER_MSG_POSITION_VERSION + 1] = txBuffer[1];

            // pos goes up by one per byte written and ends at 27, the array length.
            ushort pos = TCP_SERVER_MSG_POSITION_MESSAGE;
            data[pos++] = 1; //version
            data[pos++] = 0; //padding

            // Echoes the request command (13) in one byte.
            data[pos++] = TCP_SERVER_STATUS_REQUEST_VALUE_COMMAND;

            // Counts follow as 4 big-endian bytes each, in the fixed order consumers, producers,
            // registrations, connections.
            txBuffer = BitConverter.GetBytes((uint)(IPAddress.HostToNetworkOrder(DynoServerCore.serverConnections_ConsumerCount)));
            data[pos++] = txBuffer[0];
            data[pos++] = txBuffer[1];
            data[pos++] = txBuffer[2];
            data[pos++] = txBuffer[3];

            txBuffer = BitConverter.GetBytes((uint)(IPAddress.HostToNetworkOrder(DynoServerCore.serverConnections_ProducerCount)));
            data[pos++] = txBuffer[0];
            data[pos++] = txBuffer[1];
            data[pos++] = txBuffer[2];
            data[pos++] = txBuffer[3];

            txBuffer = BitConverter.GetBytes((uint)(IPAddress.HostToNetworkOrder(DynoServerCore.getRegistrationCount())));
            data[pos++] = txBuffer[0];
            data[pos++] = txBuffer[1];
            data[pos++] = txBuffer[2];
            data[pos++] = txBuffer[3];

            txBuffer = BitConverter.GetBytes((uint)(IPAddress.HostToNetworkOrder(DynoServerCore.getServerConnectionCount())));
            data[pos++] = txBuffer[0];
            data[pos++] = txBuffer[1];
            data[pos++] = txBuffer[2];
            data[pos++] = txBuffer[3];

            return data;
        }
    }
}
