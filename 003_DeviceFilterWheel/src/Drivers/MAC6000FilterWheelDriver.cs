/*
 * Drives one filter wheel of a MAC6000 controller over a TCP text session, where several driver
 * instances configured with the same IP address share one socket. The static dictionaries hold,
 * per address, the socket, a lock object, a count of connected instances and the last device
 * error. The socket, count and error entries are read and changed only inside that address's lock
 * once the constructor has created them. Connect opens and logs in the socket if none exists, and
 * then every instance sends its own initialize move to position 1. Move sends a ROTAT command and
 * polls STATUS until the reply byte is no longer 'B'. A send or receive failure closes the shared
 * socket for all instances on the address, and Update in those other instances then sees the
 * socket gone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using DeviceFilterWheel.Devices;
using MicroscopeCommon.Utilities;
using MicroscopeInterfaces.Drivers;

namespace DeviceFilterWheel.Drivers
{
    public class MAC6000FilterWheelDriver : IFilterWheelDriver
    {
        #region Public members
        
        /// <summary>
        /// Loads the settings and rejects a FilterWheel value other than 1 or 2. SendMove selects
        /// the M axis for 1 and the A axis otherwise.
        /// </summary>
        public MAC6000FilterWheelDriver(string settingsFolder, string configurationFile)
        {
            string errors = Json.TryLoadFromJsonFile(settingsFolder, configurationFile, out settings);
            if (errors != null)
            {
                throw new Exception("Configuration file of MAC6000 filter wheel driver is not valid. " + errors);
            }

            if (settings.FilterWheel != 1 && settings.FilterWheel != 2)
            {
                throw new Exception("Configuration file of MAC6000 filter wheel driver is not valid. FilterWheel setting can have only values 1 or 2.");
            }

            connected = false;
            currentPosition = 0;
            // Shared entries for an address are created only by the first instance that names it.
            // Later instances with the same IP string reuse that socket slot, lock, count and
            // error entry.
            if (!connectionLocks.ContainsKey(settings.IPAddress))
            {
                connectionSockets.Add(settings.IPAddress, null);
                connectionLocks.Add(settings.IPAddress, new object());
                connectionCounts[settings.IPAddress] = 0;
                connectionErrors[settings.IPAddress] = null;
            }
        }

        public DriverResult Connect()
        {
            // A repeated Connect returns success at once, so the shared count is not incremented
            // twice for the same instance.
            if (connected)
            {
                return new DriverResult();
            }
            currentPosition = 0;
            lock (connectionLocks[settings.IPAddress])
            {
                Socket socket;
                // No session is open for this address yet, so this instance opens, logs in and
                // initializes one. On any failure it closes the new socket, and the shared slot
                // stays null.
                if (connectionSockets[settings.IPAddress] == null)
                {
                    IPAddress ipaddress;
                    if (!IPAddress.TryParse(settings.IPAddress, out ipaddress))
                    {
                        string error = "IP address '" + settings.IPAddress + "' specified in the driver configuration file is not valid.";
                        return new DriverResult(error, error);
                    }

                    socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    // Only sends are bounded by this 500 ms timeout; reads are bounded separately
                    // by Poll in ReadSocket.
                    socket.SendTimeout = 500;
                    try
                    {
                        socket.Connect(new IPEndPoint(ipaddress, ConnectPort));
                    }
                    catch (SocketException)
                    {
                        string error = "Can not connect to the MAC6000 filter wheel controller at IP address " + settings.IPAddress + ".";
                        socket.Close();
                        return new DriverResult(error, error);
                    }

                    if (!lepLogin(socket))
                    {
                        string error = "Can not connect to the MAC6000 filter wheel controller at IP address " + settings.IPAddress + ".";
                        socket.Shutdown(SocketShutdown.Both);
                        socket.Close();
                        return new DriverResult(error, error);
                    }

                    // The socket is stored in the shared dictionary only after this initialize
                    // move succeeds, so other instances never pick up a session that has not
                    // finished setting up.
                    DriverResult result = SendMove(socket, InitializePosition);
                    if (result.CommandError != null)
                    {
                        string error = "Can not initialize filter wheel. " + result.CommandError;
                        socket.Shutdown(SocketShutdown.Both);
                        socket.Close();
                        return new DriverResult(error, error);
                    }
                    connectionSockets[settings.IPAddress] = socket;
                }
                else
                {
                    // Another instance already holds the session open. This instance still sends
                    // its own initialize move, so each Connect leaves its wheel at position 1.
                    socket = connectionSockets[settings.IPAddress];
                    DriverResult result = SendMove(socket, InitializePosition);
                    if (result.CommandError != null)
                    {
                        // Only a result that carries a DeviceError (a send or receive failure)
                        // tears down the shared socket and records the error for the other
                        // instances. An error reply from the controller leaves the socket in
                        // place.
                        if (result.DeviceError != null)
                        {
                            socket.Shutdown(SocketShutdown.Both);
                            socket.Close();
                            connectionSockets[settings.IPAddress] = null;
                            connectionErrors[settings.IPAddress] = result.DeviceError;
                        }
                        string error = "Can not initialize filter wheel. " + result.CommandError;
                        return new DriverResult(error, error);
                    }
                }
                // Reached only on success in either branch. The count rises once per connected
                // instance, and the cached position matches the initialize move.
                connected = true;
                currentPosition = DefaultPosition;
                connectionCounts[settings.IPAddress]++;
            }
            return new DriverResult();
        }

        /// <summary>
        /// The socket is closed only when this is the last connected instance on the address;
        /// otherwise only the count drops. For example, two wheels connected on one controller give
        /// a count of 2. The first Disconnect leaves the socket open with a count of 1, and the
        /// second closes it and leaves 0.
        /// </summary>
        public DriverResult Disconnect()
        {
            if (!connected)
            {
                return new DriverResult();
            }

            lock(connectionLocks[settings.IPAddress])
            {
                if(connectionCounts[settings.IPAddress] == 1 && connectionSockets[settings.IPAddress] != null)
                {
                    connectionSockets[settings.IPAddress].Shutdown(SocketShutdown.Both);
                    connectionSockets[settings.IPAddress].Close();
                    connectionSockets[settings.IPAddress] = null;
                }
                connectionCounts[settings.IPAddress]--;
            }
            connected = false;
            currentPosition = 0;
            return new DriverResult();
        }

        /// <summary>
        /// Checks only the local flag; no traffic is sent to the controller.
        /// </summary>
        public DriverResult Ping()
        {
            if (!connected)
            {
                return new DriverResult("The filter wheel device is not connected.");
            }
            return new DriverResult();
        }

        /// <summary>
        /// Returns null while the shared socket exists and reports connected. Otherwise it releases
        /// this instance's share of the count, clears connected and returns the reason.
        /// </summary>
        public string Update()
        {
            if (!connected)
            {
                return "The filter wheel controller is not connected.";
            }
            lock(connectionLocks[settings.IPAddress])
            {
                string disconnectedError = "The filter wheel controller unexpectedly disconnected";
                // Another instance closed the socket after a device error. This returns that
                // recorded error, or the generic message if none was stored.
                if (connectionSockets[settings.IPAddress] == null)
                {
                    connectionCounts[settings.IPAddress]--;
                    connected = false;
                    return connectionErrors[settings.IPAddress] != null ? connectionErrors[settings.IPAddress] : disconnectedError;
                }
                // Socket.Connected reflects the state as of the last send or receive, so a dropped
                // link shows up here only after an operation on the socket has failed.
                if (!connectionSockets[settings.IPAddress].Connected)
                {
                    connectionSockets[settings.IPAddress].Shutdown(SocketShutdown.Both);
                    connectionSockets[settings.IPAddress].Close();
                    connectionSockets[settings.IPAddress] = null;
                    connectionErrors[settings.IPAddress] = disconnectedError;
                    connectionCounts[settings.IPAddress]--;
                    connected = false;
                    return disconnectedError;
                }
                return null;
            }
        }

        /// <summary>
        /// The cached currentPosition changes only after a successful move, because this driver
        /// never reads the position back from the controller.
        /// </summary>
        public DriverResult Move(int position)
        {
            if (!connected)
            {
                return new DriverResult("The filter wheel device is not connected.");
            }

            lock(connectionLocks[settings.IPAddress])
            {
                // The socket was dropped by another instance. The error is returned, but this
                // instance stays marked connected until Update releases its count.
                if (connectionSockets[settings.IPAddress] == null)
                {
                    if(connectionErrors[settings.IPAddress] != null)
                    {
                        return new DriverResult(connectionErrors[settings.IPAddress], connectionErrors[settings.IPAddress]);
                    }
                    return new DriverResult("The filter wheel controller unexpectedly disconnected", "The filter wheel controller unexpectedly disconnected");
                }

                DriverResult result = SendMove(connectionSockets[settings.IPAddress], position.ToString());
                if (result.CommandError != null)
                {
                    // A send or receive failure ends the session for every instance on the
                    // address. The socket is closed, the error is stored for the others, and this
                    // instance releases its count and disconnects.
                    if (result.DeviceError != null)
                    {
                        connectionSockets[settings.IPAddress].Shutdown(SocketShutdown.Both);
                        connectionSockets[settings.IPAddress].Close();
                        connectionSockets[settings.IPAddress] = null;
                        connectionErrors[settings.IPAddress] = result.DeviceError;
                        connectionCounts[settings.IPAddress]--;
                        connected = false;
                        return new DriverResult(result.CommandError, result.DeviceError);
                    }
                    // An error reply from the controller keeps the session open and leaves the
                    // cached position unchanged.
                    return new DriverResult("Can not move filter wheel. " + result.CommandError);
                }
            }
            currentPosition = position;
            return new DriverResult();
        }

        /// <summary>
        /// Returns the position cached by Connect and Move rather than asking the controller, and 0
        /// when not connected.
        /// </summary>
        public DriverResult GetPosition(out int position)
        {
            if (!connected)
            {
                position = 0;
                return new DriverResult("The filter wheel device is not connected.");
            }
            position = currentPosition;
            return new DriverResult();
        }

        #endregion

        #region Private members
        /// <summary>
        /// Runs the login dialogue: wait for 'Login: ', send Login, wait for 'Password: ', send
        /// Password, then require the success line. Any step whose expected text does not arrive
        /// within Timeout fails the whole login. One buffer is reused because each ReadSocket call
        /// starts writing at offset 0.
        /// </summary>
        private bool lepLogin(Socket socket)
        {
            byte[] buffer = new byte[1024];

            if (ReadSocket(socket, buffer, System.Text.Encoding.ASCII.GetBytes("Login: ")))
            {
                socket.Send(Utils.Combine(System.Text.Encoding.ASCII.GetBytes(Login), Utils.CRLF));
            }
            else
            {
                return false;
            }

            if (ReadSocket(socket, buffer, System.Text.Encoding.ASCII.GetBytes("Password: ")))
            {
                socket.Send(Utils.Combine(System.Text.Encoding.ASCII.GetBytes(Password), Utils.CRLF));
            }
            else
            {
                return false;
            }

            byte[] response = Utils.Combine(System.Text.Encoding.ASCII.GetBytes("Logged in successfully."), Utils.CRLF);
            if (ReadSocket(socket, buffer, response))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds 'ROTAT S M &lt;position&gt;' for wheel 1 or 'ROTAT S A &lt;position&gt;'
        /// otherwise, followed by Utils.CR; for example, wheel 2 and position "3" give 'ROTAT S A
        /// 3'. It reads the reply up to Utils.LF, checks that reply, then waits for the move to
        /// finish.
        /// </summary>
        private DriverResult SendMove(Socket socket, string position)
        {
            byte[] command;
            if (settings.FilterWheel == 1)
            {
                command = Utils.Combine(System.Text.Encoding.ASCII.GetBytes("ROTAT S M " + position), Utils.CR);
            }
            else
            {
                command = Utils.Combine(System.Text.Encoding.ASCII.GetBytes("ROTAT S A " + position), Utils.CR);
            }
            if (!SendSocket(socket, command))
            {
                return new DriverResult("Can not send data to the filter wheel controller.", "Can not send data to the filter wheel controller.");
            }

            byte[] buffer = new byte[1024];
            if (!ReadSocket(socket, buffer, Utils.LF))
            {
                return new DriverResult("Filter wheel controller did not respond.", "Filter wheel controller did not respond.");
            }

            // The reply is accepted only when its second byte is 'A'. Unlike the send and receive
            // failures above, this result is built without a second message.
            if (buffer[1] != Encoding.ASCII.GetBytes("A")[0])
            {
                return new DriverResult("Received error response form filter wheel controller.");
            }

            return WaitMoveComplete(socket);
        }

        /// <summary>
        /// Sends 'STATUS S' plus CR and reads exactly one byte per round, repeating while that byte
        /// is 'B'. A final 'N' is success, and any other byte is reported as an unexpected
        /// response.
        /// </summary>
        private DriverResult WaitMoveComplete(Socket socket)
        {
            byte[] status = Utils.Combine(System.Text.Encoding.ASCII.GetBytes("STATUS S"), Utils.CR);
            byte[] buffer = new byte[1];
            do
            {
                if (!SendSocket(socket, status))
                {
                    return new DriverResult("Can not send data to the filter wheel controller.", "Can not send data to the filter wheel controller.");
                }

                if (!ReadSocket(socket, buffer))
                {
                    return new DriverResult("Filter wheel controller does not respond.", "Filter wheel controller does not respond.");
                }

            } while (buffer[0] == Encoding.ASCII.GetBytes("B")[0]);

            if (buffer[0] == Encoding.ASCII.GetBytes("N")[0])
            {
                return new DriverResult();
            }

            return new DriverResult("Received unepected response from the filter wheel controller.", "Received unepected response from the filter wheel controller.");
        }

        /// <summary>
        /// Turns any exception from Send into false, so callers build a DriverResult instead of
        /// letting the exception propagate.
        /// </summary>
        private bool SendSocket(Socket socket, byte[] data)
        {
            try
            {
                socket.Send(data);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Appends received bytes to buffer from offset 0 until the data received so far ends with
        /// termination. Each wait is bounded by Poll with Timeout. A timeout, a socket error or a
        /// zero-byte receive (closed connection) returns false.
        /// </summary>
        private bool ReadSocket(Socket socket, byte[] buffer, byte[] termination)
        {
            int count = 0, number;
            do
            {
                try
                {
                    if (!socket.Poll(Timeout, SelectMode.SelectRead))
                    {
                        return false;
                    }
                }
                catch (SocketException)
                {
                    return false;
                }
                try
                {
                    number = socket.Receive(buffer, count, buffer.Length - count, SocketFlags.None);
                }
                catch (SocketException)
                {
                    return false;
                }

                if (number <= 0)
                {
                    return false;
                }

                count += number;

                bool found = true;

                // Compares the last termination.Length bytes received. For example, 'Password: '
                // is 10 bytes, so with count 25 it checks buffer[15] through buffer[24]. The
                // terminator must therefore be at the very end of what has arrived.
                if (count >= termination.Length)
                {
                    for (int i = 0; i < termination.Length; i++)
                    {
                        if (termination[i] != buffer[count + i - termination.Length])
                        {
                            found = false;
                        }
                    }
                }
                else
                {
                    found = false;
                }

                if (found)
                {
                    return true;
                }
            } while (true);
        }

        /// <summary>
        /// Reads until buffer is completely filled, with the same Poll timeout and failure rules as
        /// the terminator-based overload. WaitMoveComplete uses it with a one-byte buffer.
        /// </summary>
        private bool ReadSocket(Socket socket, byte[] buffer)
        {
            int count = 0, number;
            do
            {
                try
                {
                    if (!socket.Poll(Timeout, SelectMode.SelectRead))
                    {
                        return false;
                    }
                }
                catch (SocketException)
                {
                    return false;
                }
                try
                {
                    number = socket.Receive(buffer, count, buffer.Length - count, SocketFlags.None);
                }
                catch (SocketException)
                {
                    return false;
                }

                if (number <= 0)
                {
                    return false;
                }

                count += number;
                if (count == buffer.Length)
                {
                    return true;
                }
            } while (true);
        }

        /// <summary>
        /// TCP port 23, the well-known Telnet port, on which lepLogin expects the Login and
        /// Password prompts.
        /// </summary>
        private const int ConnectPort = 23;
        /// <summary>
        /// InitializePosition is the text sent at Connect, and DefaultPosition is the value cached
        /// afterwards; the two must name the same slot.
        /// </summary>
        private const string InitializePosition = "1";
        private const int DefaultPosition = 1;
        /// <summary>
        /// Credentials sent by lepLogin, each followed by Utils.CRLF.
        /// </summary>
        private const string Login = "admin";
        private const string Password = "YOUR_PASSWORD";
        /// <summary>
        /// Socket.Poll takes microseconds, so this is a 10 second wait for each read.
        /// </summary>
        private const int Timeout = 10000000;

        /// <summary>
        /// Cached position: 0 while disconnected, DefaultPosition after Connect, then the target of
        /// the last successful Move.
        /// </summary>
        private int currentPosition;
        private bool connected;
        private MAC6000FilterWheelSettings settings;

        /// <summary>
        /// Static state shared by all instances, keyed by the configured IP address string. A
        /// socket entry is null while no session is open. connectionErrors keeps the last device
        /// error for instances that later find the socket gone.
        /// </summary>
        private static Dictionary<string, Socket> connectionSockets = new Dictionary<string, Socket>();
        private static Dictionary<string, object> connectionLocks = new Dictionary<string, object>();
        private static Dictionary<string, int> connectionCounts = new Dictionary<string, int>();
        private static Dictionary<string, string> connectionErrors = new Dictionary<string, string>();

        #endregion
    }
}
