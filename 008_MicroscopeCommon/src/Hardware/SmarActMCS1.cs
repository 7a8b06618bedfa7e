/*
 * Drives a three-axis stage controller over a TCP text protocol. Each command is an ASCII string
 * followed by Utils.LF and sent through one TcpConnection. Each reply is read into a fresh
 * 100-byte buffer and judged by the values at fixed byte positions. Connect must succeed before
 * the move and position methods do any work, because they return an error text while the connected
 * flag is false. Success is reported as null and failure as a message, not as an exception. When
 * ResponseComplete, ResponseGetPosition, ResponsePositionKnown or ExecuteCommand give up, they
 * close the connection and clear the flag, so the caller must connect again.
 */
using MicroscopeCommon.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Windows;

namespace MicroscopeCommon.Hardware
{
    /// <summary>
    /// Implements ISmarActMCS by building text commands and checking the replies itself.
    /// </summary>
    public class SmarActMCS1 : ISmarActMCS
    {
        /// <summary>
        /// Used only by ExecuteCommand, to log each rejected reply.
        /// </summary>
        static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        #region Private members

        // Indicator if there is a connection to the MCS controller.
        bool connected;

        // IP adress of the MCS controller
        string ipAddress;

        // IP port of the MCS controller
        int portNumber;

        /// <summary>
        /// Created once in the constructor and reused for every Connect and Disconnect cycle; all
        /// traffic passes through it.
        /// </summary>
        TcpConnection connection;

        #endregion

        /// <summary>
        /// Checks the arguments but does not open the connection; a port outside 0 to 65535
        /// inclusive, such as 65536, or an address string that does not parse throws
        /// ArgumentException.
        /// </summary>
        public SmarActMCS1(string ipAddress, int port)
        {
            if (port < 0 || port > 65535)
                throw new ArgumentException("Port value must be between 0 and 65535.", "port");

            this.portNumber = port;

            IPAddress address = null;
            if (!IPAddress.TryParse(ipAddress, out address))
                throw new ArgumentException("IP address '" + ipAddress + "' is not valid.", "ipAddress");

            this.ipAddress = ipAddress;
            this.connection = new TcpConnection(ipAddress, port);
            this.connected = false;
        }

        #region Public methods

        // Move to an absolute position on a given axis.
        // Returns null if successfull, otherwise an error message.
        public string MovePositionAbosulte(int position, int axis)
        {
            if (!connected)
                return "The MCS controller device is not connected.";

            // For axis 1 and position 2500 the command is ":MPA1,2500,0"; ExecuteCommand sends it
            // up to three times until it is accepted.
            if (!ExecuteCommand(":MPA" + axis + "," + position + ",0"))
                return "Received error response from the MCS controller.";

            return null;
        }

        // Move to an absolute angle on a given axis.
        // Returns null if successfull, otherwise an error message.
        public string MoveAngleAbosulte(int position, int axis)
        {
            if (!connected)
                return "The MCS controller device is not connected.";

            // For axis 2 and position 90 the command is ":MAA2,90,0,0".
            if (!ExecuteCommand(":MAA" + axis + "," + position + ",0,0"))
                return "Received error response from the MCS controller.";

            return null;
        }

        //Set velocity on a given axis
        public string SetSpeed(int speed, int axis)
        {
            if (!connected)
                return "The MCS controller device is not connected.";

            // For axis 0 and speed 500 this sends ":SCLS0,500"; success is judged by silence,
            // meaning ResponseNone sees no pending data.
            connection.Send(Utils.Combine(Encoding.ASCII.GetBytes(":SCLS" + axis + "," + speed), Utils.LF));
            if (ResponseNone())
                return null;

            // If it is not complete discard possible delayed response.
            byte[] bytes = new byte[100];
            // Any reply is read and dropped so that it is not taken as the answer to a later
            // command; the connection stays open on this path.
            connection.Receive(bytes, Utils.LF, 45000);

            return "Received error response from the MCS controller.";
        }

        // Get the current position on all axis
        // Returns null if successfull, otherwise an error message.
        public string GetPosition(out int a0, out int a1, out int a2)
        {
            // The out values are zeroed first so they are defined on every early return; if a
            // later axis fails, the earlier ones keep the values already read.
            a0 = 0;
            a1 = 0;
            a2 = 0;

            if (!connected)
                return "The MCS controller device is not connected.";

            // Axes are queried one after another, each with its own request, and the first failure
            // ends the call.
            if (!ResponseGetPosition(Utils.Combine(Encoding.ASCII.GetBytes(":GP0"), Utils.LF), out a0))
                return "Received error response from the MCS controller.";

            if (!ResponseGetPosition(Utils.Combine(Encoding.ASCII.GetBytes(":GP1"), Utils.LF), out a1))
                return "Received error response from the MCS controller.";

            if (!ResponseGetPosition(Utils.Combine(Encoding.ASCII.GetBytes(":GP2"), Utils.LF), out a2))
                return "Received error response from the MCS controller.";

            return null;
        }

        /// <summary>
        /// Returns null straight away if already connected; otherwise opens the socket, sends the
        /// setup commands and, if findRef is set, references the axes before setting the flag.
        /// </summary>
        public string Connect(bool findRef, string warningMessage, bool[] reverseRefDirection, int holdTime0, int holdTime1, int holdTime2,
            string referenceOrder)
        {
            if (connected)
                return null;

            // On failure the flag stays false and nothing has been sent.
            if (!connection.Connect())
                return "Can not connect to the MCS controller at IP address '" + ipAddress + "' and port " + portNumber + ".";

            // Send move mode command
            connection.Send(Utils.Combine(Encoding.ASCII.GetBytes(":SCM1"), Utils.LF));

            // Send referencing direction command
            connection.Send(Utils.Combine(Encoding.ASCII.GetBytes(":SRC0,1"), Utils.LF));
            // The same argument 1 is sent for every channel.
            connection.Send(Utils.Combine(Encoding.ASCII.GetBytes(":SRC1,1"), Utils.LF));
            connection.Send(Utils.Combine(Encoding.ASCII.GetBytes(":SRC2,1"), Utils.LF));

            // Find references
            if (findRef)
            {

                // Starts true and is ANDed with each channel's answer, so a single unknown channel
                // causes all three axes to be referenced.
                bool positionKnown = true;
                for (int i = 0; i < 3; i++)
                {
                    // Each query is answered and checked before the next channel is asked.
                    connection.Send(Utils.Combine(Encoding.ASCII.GetBytes(":GPPK" + i), Utils.LF));
                    bool positionKnownLocal;

                    if (!ResponsePositionKnown(i, out positionKnownLocal))
                        return "Received error response from the MCS controller.";

                    positionKnown &= positionKnownLocal;
                }

                if (!positionKnown)
                {
                    // Show warning message to user.
                    if (warningMessage != null)
                        MessageBox.Show(warningMessage, "Sample stage", MessageBoxButton.OK, MessageBoxImage.Warning);

                    List<int> order = null;

                    // Only the exact string "XYZ" gives 0,1,2; any other value, including null,
                    // gives 2,1,0.
                    if (referenceOrder == "XYZ")
                        order = new List<int> { 0, 1, 2 };
                    else
                        order = new List<int> { 2, 1, 0 };

                    foreach (var o in order)
                    {
                        // For axis 2 this sends ":FRM2,0,0,0"; each reference run must be
                        // confirmed before the next axis starts.
                        connection.Send(Utils.Combine(Encoding.ASCII.GetBytes(":FRM" + o + ",0,0,0"), Utils.LF));
                        if (!ResponseComplete())
                            return "Received error response from the MCS controller.";
                    }
                }
            }

            // Both error returns above pass through a helper that has already closed the
            // connection, so the flag is set only when every step succeeds.
            connected = true;

            return null;
        }

        // Disconnect from device
        public void Disconnect()
        {
            // The flag is cleared whether or not a connection was open.
            connection.Disconnect();
            connected = false;
        }

        /// <summary>
        /// Reads one LF-terminated reply and accepts it only if the byte at index 1 is 67; because
        /// the buffer is new and zero-filled, an empty reply fails too.
        /// </summary>
        private bool ResponseComplete()
        {
            // Read response from MCS controller
            byte[] bytes = new byte[100];
            connection.Receive(bytes, Utils.LF, 45000);
            if (bytes[1] != 67)
            {
                connection.Disconnect();
                connected = false;
                return false;
            }
            return true;
        }


        /// <summary>
        /// Sends the request, checks the reply header, then parses the value that follows it into
        /// position; every failure closes the connection.
        /// </summary>
        private bool ResponseGetPosition(byte[] request, out int position)
        {
            position = 0;

            int nrReceivedbytes = 0;
            byte[] bytes = new byte[100];
            // Resends the request until a reply of at least 4 bytes arrives, three times at most.
            // Short or empty replies can come late because of the hold time.
            int attempts = 0;
            while (nrReceivedbytes < 4)
            {
                if (attempts++ == 3)
                {
                    connection.Disconnect();
                    connected = false;
                    return false;
                }

                // Include successive ones which can be delayed due to hold time
                connection.Send(request);
                nrReceivedbytes = connection.ReceiveCount(bytes, Utils.LF, 45000);

                // A non-empty reply whose byte at index 1 is not 80 fails at once without a
                // resend; an empty reply loops back and resends.
                if (nrReceivedbytes > 0)
                    if (bytes[1] != 80)
                    {
                        connection.Disconnect();
                        connected = false;
                        return false;
                    }
            }


            int intValue;
            // The number is the ASCII text from index 4 to the received count; for example, a
            // 10-byte reply yields 6 characters to parse.
            if (!Int32.TryParse(Encoding.ASCII.GetString(bytes, 4, nrReceivedbytes - 4), out intValue))
            {
                connection.Disconnect();
                connected = false;
                return false;
            }

            position = intValue;

            return true;
        }

        /// <summary>
        /// Reads the answer to a ":GPPK" query and checks its header bytes at indexes 1 to 4; the
        /// last of these must be 48 plus the channel, so channel 2 expects 50.
        /// </summary>
        private bool ResponsePositionKnown(int channel, out bool positionKnown)
        {
            positionKnown = false;

            // Read response from MCS controller
            byte[] bytes = new byte[100];
            connection.Receive(bytes, Utils.LF, 45000);
            // The reply is rejected when any of the four bytes differs.
            if (bytes[1] != 80
                || bytes[2] != 80
                || bytes[3] != 75
                || bytes[4] != 48 + channel)
            {
                connection.Disconnect();
                connected = false;
                return false;
            }

            // The position counts as known only when the byte at index 6 is 49.
            positionKnown = bytes[6] == 49;

            return true;
        }

        /// <summary>
        /// Treats no data arriving within DataAvailable(100) as acceptance of the previous command.
        /// </summary>
        private bool ResponseNone()
        {
            return connection.DataAvailable(100) == 0;
        }

        // Execute command and ensure it was successful. Try 3 times.
        private bool ExecuteCommand(string command)
        {
            // Each attempt sends the command again and reads into a new buffer; the first reply
            // with 67 at index 1 returns true, and a third rejection closes the connection and
            // returns false.
            for (int i = 1; i <= 3; i++)
            {
                connection.Send(Utils.Combine(Encoding.ASCII.GetBytes(command), Utils.LF));

                // Read response from MCS controller
                byte[] bytes = new byte[100];
                int nrBytes = connection.ReceiveCount(bytes, Utils.LF, 45000);
                if (bytes[1] != 67)
                {
                    // The logged response text uses the received byte count, so it shows only what
                    // actually arrived.
                    log.Warn("Error during command execution (SmarAct MCS1 at " + ipAddress + "). " +
                    String.Format("Attempt {0}, command {1}, response {2}", i, command, Encoding.ASCII.GetString(bytes, 0, nrBytes)));
                }

                if (bytes[1] != 67 && i == 3)
                {
                    connection.Disconnect();
                    connected = false;
                    return false;
                }

                if (bytes[1] == 67)
                {
                    return true;
                }
            }

            return true;
        }
        #endregion
    }
}
