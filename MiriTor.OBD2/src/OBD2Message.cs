using System;
using System.Text;

namespace MiriTor.OBD2
{
    /// <summary>
    /// Wraps one adapter reply: the text before the prompt byte, split into lines.
    /// </summary>
    public class OBD2Message
    {
        #region "DEFINITONS"

        // Documentation found at:
        // 1) http://www.obdtester.com/elm-usb-commands
        // 2) http://www.obdtester.com/elm-usb-commands#reply

        /// <summary>
        /// Defines the data modes for the ELM OBD2 messages 
        /// i.e. what data mode a response message is incompliance with
        /// Reference 1&2.
        /// </summary>
        public enum ELMDataMode
        {
            /// <summary>
            /// (E)LM OBD2 message - in Valid (R)esponse to Data (Mode)1
            /// </summary>
            E_RESPONSE_MODE1 = 0x41,

            /// <summary>
            /// (E)LM OBD2 message - in Valid (R)esponse to Data (Mode)3
            /// </summary>
            E_RESPONSE_MODE3 = 0x43,

            /// <summary>
            /// (E)LM OBD2 message - in Valid (R)esponse to Data (Mode)4
            /// </summary>
            E_RESPONSE_MODE4 = 0x44,

            /// <summary>
            /// (E)LM OBD2 message - in Valid (R)esponse to Data (Mode)7
            /// </summary>
            E_RESPONSE_MODE7 = 0x47,

            /// <summary>
            /// INVALID
            /// </summary>
            E_INVALID = 0xff
        };
        #endregion

        #region "CONSTANTS"

        /// <summary>
        /// the minimum number of bytes that are coming from the bus
        /// </summary>
        private const int MIN_NUM_OF_BYTES = 1;

        /// <summary>
        /// the max number of bytes that are potentially coming from the bus
        /// </summary>
        private const int MAX_NUM_OF_BYTES = 100;

        /// <summary>
        /// Line separator in the replies from the ELM interface
        /// </summary>
        private const char CR = '\n';
        /// <summary>
        /// The adapter's ready prompt, '&gt;'. The bytes before it form one complete reply.
        /// </summary>
        private const byte IDLE = 62;
        #endregion

        #region "DATA OFFSETS"
        /// <summary>
        /// Field positions within a reply. The mode field holds a value such as 0x41 from
        /// ELMDataMode.
        /// </summary>
        public const int MODE_OFFSET = 0;
        public const int PID_OFFSET = 1;
        /// <summary>
        /// Data bytes start after the mode and PID fields.
        /// </summary>
        public const int DATA_OFFSET = 2;
        #endregion

        #region "PARSE PROTOCOL FUNCTIONS"
        /// <summary>
        /// The parse function statuses
        /// </summary>
        public enum ParseStatus
        {
            /// <summary>
            /// The amount of data to be parsed wasn't between
            /// MIN_NUM_OF_BYTES and MAX_NUM_OF_BYTES
            /// </summary>
            InvalidSize,

            /// <summary>
            /// This request requires more data
            /// </summary>
            MoreData,

            /// <summary>
            /// Completed! Took data array and attempted to parse it
            /// into a message pointer!
            /// </summary>
            Done
        }

        /// <summary>
        /// Attemps to parse a set of serial data into a message that
        /// can then be sent to the DataKernel.
        /// </summary>
        /// <param name="data">the data itself</param>
        /// <param name="offset">It is where the first byte actually starts in the given data
        /// to allow seamless data manipulation</param>
        /// <param name="length">The maximum number of bytes supported here, again,
        /// used for seamless data manipulation</param>
        /// <param name="msg">This is a pointer to the message if parsed correctly.
        /// Otherwise it will return a null pointer and the nUsed will return
        /// with zero.</param>
        /// <param name="nUsed">Contains the number of bytes used in the parse. It's left
        /// with zero when failed.</param>
        /// <returns>
        /// ParseStatus.Done: Everything worked and parsed correctly<br/>
        /// ParseStatus.InvalidSize: Size exceeds limits.<br/>
        /// ParseStatus.MoreData: Needs more data.
        /// </returns>
        public static ParseStatus Parse(byte[] data, int offset, int length, out OBD2Message msg, out int nUsed)
        {
            // Both outputs start cleared, so InvalidSize and MoreData always return a null msg and
            // zero nUsed.
            msg = null;
            nUsed = 0;
            string msgString = "";
            // Declare local variables
            int nCopied = 0;

            // Ensure the length requested doesn't exceed the max buffer size
            // nor not the minimum buffer size.
            if (length > MAX_NUM_OF_BYTES || length < MIN_NUM_OF_BYTES)
            {
                // Only windows of 1 to 100 bytes are searched. A longer buffer must be passed in
                // slices, so a prompt beyond 100 bytes is not found.
                return ParseStatus.InvalidSize;
            }

            // Ensure that there is data
            // The idle character is the '>' char == 62.
            int receiveLength = Array.IndexOf(data, IDLE, offset, length);

            if (offset != 0)
            {
                nUsed = 0;
            }

            // No prompt yet, so nothing is consumed. The caller must keep the bytes and call again
            // once more have arrived.
            if (receiveLength == -1)
            {
                // We haven't got all of our data so ask for more
                return ParseStatus.MoreData;
            }
            else
            {
                // Get the number of bytes claimed in the parse
                nCopied = receiveLength - offset;

                // Now we will have used "nCopied + 1" bytes since the
                // idle character is consumed as well
                nUsed = nCopied + 1;

                // Convert the bytes into a string so that we can parse it based 
                // on the document
                try
                {
                    // IndexOf returns an index into the whole array, so the offset is subtracted
                    // to get the reply length. For example, with offset 10 and the prompt at 15, 5
                    // bytes are converted and nUsed is 6, because the prompt byte is consumed too.
                    // If the prompt is the first byte, the reply text is empty.
                    msgString = Encoding.ASCII.GetString(data, offset, nCopied);
                }
                catch
                {

                }

                // Now we convert
                msg = new OBD2Message(msgString);

                // The caller should drop nUsed bytes from the front of its window before parsing
                // the next reply.
                return ParseStatus.Done;
            }

        }
        /// <summary>
        /// Attemps to parse a set of serial data into a message that
        /// can then be sent to the DataKernel.
        /// </summary>
        /// <param name="data">the data itself</param>
        /// <param name="msg">This is a pointer to the message if parsed correctly.
        /// Otherwise it will return a null pointer and the nUsed will return
        /// with zero.</param>
        /// <param name="nUsed">Contains the number of bytes used in the parse. It's left
        /// with zero when failed.</param>
        /// <returns>
        /// ParseStatus.Done: Everything worked and parsed correctly<br/>
        /// ParseStatus.InvalidSize: Size exceeds limits.<br/>
        /// ParseStatus.MoreData: Needs more data.
        /// </returns>
        public static ParseStatus Parse(byte[] data, out OBD2Message msg, out int nUsed)
        {
            // Call abstracted function
            return Parse(data, 0, data.Length, out msg, out nUsed);
        }
        #endregion

        #region "MEMBER FUNCTIONS":

        /// <summary>
        /// Actual data from the communication, one entry per reply line.
        /// </summary>
        public string[] data;
        #endregion

        /// <summary>
        /// Constructor for OBD2 message.
        /// </summary>
        public OBD2Message(string msg)
        {
            // Splits only on '\n'. Any '\r' stays at the end of its line, and empty lines are
            // kept. An empty reply yields one empty entry, not an empty array.
            data = msg.Split(CR);
        }
    }//END OBD2
}
