namespace MiriTor.SerialDyno
{
    using MiriTor.Connection;

    /// <summary>
    /// Message containing a DynoCAN_Packet for data port.
    /// </summary>
    public class DataMessage : DeviceMessage
    {
        /// <summary>Message type for pairing with DataMessage constructor.</summary>
        public const int MSG_TYPE = 0x01;
        /// <summary>The size of the data portion of the message, not including 1 byte for msg type</summary>
        public const int DATA_SIZE = 8;
        /// <summary>The total size of the packet including message type.</summary>
        public const int TOTAL_SIZE = 9;

        /// <summary>The data of the message.</summary>
        public DynoCAN_Packet packet;

        /// <summary>Constructor.</summary>
        public DataMessage()
        {
            packet = new DynoCAN_Packet();
        }

        /// <summary>Constructor.</summary>
        /// <param name="packet">The packet to contain.</param>
        public DataMessage(DynoCAN_Packet packet)
        {
            this.packet = packet;
        }

        /// <summary>Constructor.</summary>
        /// <param name="buffer">A buffer to get the message from.</param>
        /// <param name="offset">Where in the buffer the message begins.</param>
        /// <param name="length">How long the message should be.</param>
        public DataMessage(byte[] buffer, int offset, int length)
        {
            // The first byte is the message type, so the packet is read from offset + 1 and always
            // spans DATA_SIZE bytes, e.g. offset 4 reads bytes 5 through 12.
            packet = new DynoCAN_Packet(buffer, offset + 1, DATA_SIZE);
        }

        /// <summary>Whether a message is a valid DataMessage.</summary>
        /// <param name="buffer">The array to check.</param>
        /// <param name="offset">Where in the buffer the message begins.</param>
        /// <param name="length">How long the message is.</param>
        /// <returns>True if it is a valid DataMessage.</returns>
        public static bool IsValid(byte[] buffer, int offset, int length)
        {
            // The size checks run before the type byte is read, so buffer[offset] is only read
            // when TOTAL_SIZE bytes fit from offset onward.
            return length <= buffer.Length - offset
                && length == TOTAL_SIZE
                && buffer[offset] == MSG_TYPE;
        }

        /// <summary>Returns the total size of the DataMessage packet.</summary>
        /// <returns>The size of the packet.</returns>
        public override int PacketSize()
        {
            return TOTAL_SIZE;
        }

        /// <summary>Copies the DataMessage into the provided buffer.</summary>
        /// <param name="buffer">An array to copy the message into.
        /// Must be initialized.</param>
        /// <param name="offset">The index in the array to start at.</param>
        /// <param name="length">The maximum number of bytes to copy.</param>
        /// <returns>The total number of bytes copied.  This should match
        /// PacketSize.</returns>
        public override int CopyToArray(byte[] buffer, int offset, int length)
        {
            // Same layout the buffer constructor reads: type byte first, then the packet's
            // DATA_SIZE bytes.
            buffer[offset] = MSG_TYPE;
            packet.CopyToArray(buffer, offset + 1);

            // The length argument is not checked, so the buffer must hold TOTAL_SIZE bytes from
            // offset.
            return TOTAL_SIZE;
        }
    }
}
