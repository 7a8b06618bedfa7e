using System;
using System.Net;
using System.Net.Sockets;

namespace MicroscopeCommon.Utilities
{
    /*======================================================================================*/
    /// <summary>
    /// Class is TCP client abstraction class for device controllers which rely on simple connection with TCP socket.
    /// </summary>
    /*======================================================================================*/
    public class TcpConnection
    {
        //========================================================================================
        // Private data members

        private string ipAddress;
        private int port;

        private Socket socket;

        private bool connected;


        //========================================================================================
        // Constructor

        public TcpConnection(string ipAddress, int port)
        {
            if (ipAddress == null)
                throw new ArgumentNullException("IPAddress");
            // Only the port range is checked here. The address text is parsed later in Connect,
            // where a bad address returns false instead of throwing.
            if (port < 0 || port > 65535)
                throw new ArgumentOutOfRangeException("port");

            this.ipAddress = ipAddress;
            this.port = port;

            connected = false;
        }


        //========================================================================================
        // Public methods

        /// <summary>
        /// Connects to remote host.
        /// </summary>
        /// <returns></returns>
        public bool Connect()
        {
            // If connection already exists do nothing
            if (connected)
            {
                return true;
            }

            // Parse IP address
            IPAddress host;
            // Only literal IPv4 addresses work, since the socket is created as InterNetwork and
            // host names are not resolved.
            if (!IPAddress.TryParse(ipAddress, out host))
            {
                return false;
            }

            // Create socket and set it's options
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // NoDelay turns off Nagle, so short commands are sent right away instead of being held
            // back.
            socket.NoDelay = true;

            // Enable TCP loopback fast path and set send timeout to 500ms.
            byte[] fastPathOption = BitConverter.GetBytes(1);
            // This control code turns on the loopback fast path, as the existing comment says. It
            // applies only to connections on the same machine. Where it is refused, the socket is
            // closed and the connection fails.
            try
            {
                socket.IOControl(-1744830448, fastPathOption, null);
            }
            catch (Exception e) when (e is SocketException || e is NotSupportedException)
            {
                socket.Close();
                return false;
            }
            // This timeout applies only to Send; receives use Poll timeouts instead.
            socket.SendTimeout = 500;

            // Try connecting to remote host
            try
            {
                // If Connect fails, the socket is closed, and a later Connect builds a new one.
                socket.Connect(new IPEndPoint(host, port));
            }
            catch (SocketException)
            {
                socket.Close();
                return false;
            }

            connected = true;

            return true;
        }

        /// <summary>
        /// Disconnects from remote host.
        /// </summary>
        public void Disconnect()
        {
            // If connection doesn't exist do nothing
            if (connected)
            {
                // Shutdown before Close lets pending data be sent and tells the peer the
                // connection has ended.
                socket.Shutdown(SocketShutdown.Both);
                socket.Close();

                connected = false;
            }         
        }

        /// <summary>
        /// Sends data to remote host.
        /// </summary>
        /// <param name="data">Data to be sent.</param>
        /// <returns></returns>
        public bool Send(byte[] data)
        {
            // Send data
            try
            {
                // Send on a socket that was never connected (null) also ends up in this catch and
                // returns false.
                socket.Send(data);
            }
            catch (Exception) 
            {
                return false;
            }

            // Return success
            return true;
        }

        /// <summary>
        /// Receives reply with termination character sequence.
        /// </summary>
        /// <param name="buffer">Buffer for storing receted data.</param>
        /// <param name="termination">Last character sequence with terminates reply.</param>
        /// <param name="timeout">Timeout in milliseconds.</param>
        /// <returns></returns>
        /// <remarks>
        /// Method will return after reply has been received or timeout occurred.
        /// If timeout occurred reply received up to that point is in a buffer.
        /// </remarks>
        public bool Receive(byte[] buffer, byte[] termination, int timeout = 10000)
        {
            // Data is added to the buffer from index 0 on every call, so earlier contents are
            // overwritten.
            int currentIndex = 0;

            do
            {
                // Wait until any data is available for reading
                try
                {
                    // The timeout applies to each wait for data, not to the whole reply. A peer
                    // that keeps sending slowly can keep the call going longer than the timeout.
                    if (socket.Poll(timeout * 1000, SelectMode.SelectRead) == false)
                        return false;
                }
                catch (SocketException)
                {
                    return false;
                }

                // Receive some bytes from remote host
                int receivedCount = 0;
                try
                {
                    // If the buffer fills with no terminator found, the requested length is 0 and
                    // Receive returns 0, which ends the call with false.
                    receivedCount = socket.Receive(buffer, currentIndex, buffer.Length - currentIndex, SocketFlags.None);
                }
                catch (SocketException)
                {
                    return false;
                }

                // Check if remote host closed connection
                if (receivedCount <= 0)
                    return false;

                // Increment current index
                currentIndex += receivedCount;

                // Check if buffer contains termination character sequence
                bool found = true;
                // Only the tail of the received data is compared, so a terminator in the middle of
                // a single read is not detected.
                if (currentIndex >= termination.Length)
                {
                    for (int i = 0; i < termination.Length; ++i)
                    {
                        if (termination[i] != buffer[currentIndex + i - termination.Length])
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
                    break;

            } while (true);

            return true;
        }

        /// <summary>
        /// Same rules as Receive with a terminator, but it returns the payload length without the
        /// terminator, or -1 on any failure. For example, "OK\r\n" with CRLF returns 2.
        /// </summary>
        public int ReceiveCount(byte[] buffer, byte[] termination, int timeout = 10000)
        {
            int currentIndex = 0;

            do
            {
                // Wait until any data is available for reading
                try
                {
                    if (!socket.Poll(timeout * 1000, SelectMode.SelectRead))
                        return -1;
                }
                catch (SocketException)
                {
                    return -1;
                }

                // Receive some bytes from remote host
                int receivedCount = 0;
                try
                {
                    receivedCount = socket.Receive(buffer, currentIndex, buffer.Length - currentIndex,
                        SocketFlags.None);
                }
                catch (SocketException)
                {
                    return -1;
                }

                // Check if remote host closed connection
                if (receivedCount <= 0)
                    return -1;

                // Increment current index
                currentIndex += receivedCount;

                // Check if buffer contains termination character sequence
                bool found = true;
                // For example, with CRLF as the terminator and 6 bytes received, bytes at indices
                // 4 and 5 are compared.
                if (currentIndex >= termination.Length)
                {
                    for (int i = 0; i < termination.Length; ++i)
                    {
                        if (termination[i] != buffer[currentIndex + i - termination.Length])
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
                    break;

            } while (true);

            // Return number of actualy received data
            return currentIndex - termination.Length;
        }

        /// <summary>
        /// Receives full buffer.
        /// </summary>
        /// <param name="buffer">Buffer for storing receted data.</param>
        /// <param name="timeout">Timeout in milliseconds.</param>
        /// <returns></returns>
        /// <remarks>
        /// Method will return after buffer is completely filled with data or timeout occurred.
        /// If timeout occurred reply received up to that point is in a buffer.
        /// </remarks>
        public bool Receive(byte[] buffer, int timeout = 10000)
        {
            int currentIndex = 0;

            do
            {
                // Wait until any data is available for reading
                try
                {
                    // The timeout is in milliseconds, and Poll takes microseconds, hence the
                    // multiply by 1000. Timeouts above about 2,147,483 ms overflow.
                    if (socket.Poll(timeout * 1000, SelectMode.SelectRead) == false)
                        return false;
                }
                catch (SocketException)
                {
                    return false;
                }

                // Receive some bytes from remote host
                int receivedCount = 0;
                try
                {
                    receivedCount = socket.Receive(buffer, currentIndex, buffer.Length - currentIndex, SocketFlags.None);
                }
                catch (SocketException)
                {
                    return false;
                }

                // Check if remote host closed connection
                if (receivedCount <= 0)
                    return false;

                // Increment current index
                currentIndex += receivedCount;

            } while (currentIndex != buffer.Length);

            return true;
        }

        /// <summary>
        /// Returns 1 when data is readable, or when the peer has closed; 0 on timeout; -1 on socket
        /// error.
        /// </summary>
        public int DataAvailable(int timeout=100)
        {
            try
            {
                if (socket.Poll(timeout * 1000, SelectMode.SelectRead) == false)
                    return 0;

                return 1;
            }
            catch (SocketException)
            {
                return -1;
            }
        }
    }
}
