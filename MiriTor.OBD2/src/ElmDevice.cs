/*
 * Drives an ELM-style adapter through its setup commands as a small state machine over a
 * SerialConnection. ResetDevice or RestartDevice sends the first command and enters Initialising.
 * Each reply passed to ProcessResponse is checked against lastCommand and, if it matches, the next
 * command is sent, ending in Running once the protocol is accepted. Reset returns to Idle without
 * sending anything.
 */
using System;
using MiriTor.Utilities;
using MiriTor.Serial;

namespace MiriTor.OBD2
{
    public class ElmDevice
    {
        public enum eState { Idle, Initialising, Running };
        public enum eCommand {	None, Reset, EchoOff, SetTimeout, SetProtocol};
        /// <summary>
        /// The command whose reply is awaited. It is updated only when a send succeeds, so replies
        /// are checked against what actually went out.
        /// </summary>
        private eCommand lastCommand;
        private eState state;

        private SerialConnection connection;

        public ElmDevice( SerialConnection Connection )
        {
            connection = Connection;
        }

        /// <summary>
        /// Command text sent to the adapter; None gives an empty string.
        /// </summary>
        private static string CommandString( eCommand command )
        {
            switch( command )
            {
                case eCommand.None:
                    return "";
                case eCommand.Reset:
                    return "AT Z\r\n";
                case eCommand.EchoOff:
                    return "AT E0\r\n";
                case eCommand.SetTimeout:
                    return "AT ST 20\r\n";
                case eCommand.SetProtocol:
                    return "AT SP 0\r\n";
                default:
                    return null;

            };
        }

        /// <summary>
        /// Reset expects the adapter banner containing ELM, and the other commands expect OK; None
        /// accepts anything. The reply is upper-cased by ProcessResponse before it arrives here.
        /// </summary>
        private static bool CheckReply(eCommand command, string response )
        {
            switch( command )
            {
                case eCommand.None:
                    return true;
                case eCommand.Reset:
                    return (response.Contains("ELM"));
                case eCommand.EchoOff:
                    return (response.Contains("OK"));
                case eCommand.SetProtocol:
                    return (response.Contains("OK"));
                case eCommand.SetTimeout:
                    return (response.Contains("OK"));
                default:
                    return false;
            };
        }

	    public eState State { get { return state;}}

	
	    private bool SendCommand(eCommand Command)
        {
            if (connection.Send(CommandString(Command)))
            {
                lastCommand = Command;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Advances setup one step. A reply matching lastCommand sends the next command in the
        /// order Reset, EchoOff, SetTimeout, SetProtocol, and the SetProtocol reply sets Running. A
        /// non-matching reply returns false and leaves the state as it is.
        /// </summary>
        public bool ProcessResponse( string Reply)
        {
            if( CheckReply(lastCommand,Reply.ToUpper()) )
            {
                switch( lastCommand )
                {
                    case eCommand.None:
                        return true;
                    case eCommand.Reset:
                        SendCommand( eCommand.EchoOff);
                        return true;
                    case eCommand.EchoOff:
                        SendCommand( eCommand.SetTimeout);
                        return true;
                    case eCommand.SetTimeout:
                        SendCommand( eCommand.SetProtocol);
                        return true;
                    case eCommand.SetProtocol:
                        state = eState.Running;
                        return true;
                }
            }
            return false;
        }

	    /// <summary>
	    /// Starts full setup with AT Z; a failed send sets Idle.
	    /// </summary>
	    public bool ResetDevice()
        {
            if( SendCommand( eCommand.Reset ) )
            {
                state = eState.Initialising;
                return true;
            }
            state = eState.Idle;
            return false;
        }
	
	    /// <summary>
	    /// Starts setup at echo-off, skipping AT Z; a failed send sets Idle.
	    /// </summary>
	    public bool RestartDevice()
        {
            if( SendCommand( eCommand.EchoOff ) )
            {
                state = eState.Initialising;
                return true;
            }
            state = eState.Idle;
            return false;
        }

        /// <summary>
        /// Returns to Idle without sending. With lastCommand at None, any later reply passed to
        /// ProcessResponse is accepted without action.
        /// </summary>
        public void Reset()
        {
            state = eState.Idle;
            lastCommand = eCommand.None;
        }
    }
}
