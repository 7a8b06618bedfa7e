using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MicroscopeCommon;
using MicroscopeCommon.Commands;
using MicroscopeControl.Devices;
using SchedulerBasic.Scheduler;

namespace MicroscopeControl.TCPServer
{
    /// <summary>
    /// Serves one client at a time over loopback, handling each request on the server thread before
    /// accepting the next connection.
    /// </summary>
    public class JsonCommandServer
    {
        private Thread serverThread;
        private bool serverThreadTerminate;
        private SystemDevice systemDevice;
        Dictionary<string, DeviceComponents> loadedDevicesDictionary;
        private Scheduler scheduler;

        #region public methods
        /// <summary>
        /// Starts a thread running the TCP server listening for microscope control messages.
        /// </summary>
        /// <param name="loadedDevicesList"></param>
        /// <param name="scheduler"></param>
        public JsonCommandServer(List<DeviceComponents> loadedDevicesList, Scheduler scheduler)
        {
            // transfer loadedDevicesList to dictionary for later quick extraction (to run received commands on specific device)
            this.loadedDevicesDictionary = new Dictionary<string, DeviceComponents>();
            foreach (var d in loadedDevicesList)
            {
                // A device name appearing twice makes Add throw here.
                this.loadedDevicesDictionary.Add(d.Name, d);
            }
            this.systemDevice = new SystemDevice(loadedDevicesList);
            this.scheduler = scheduler;


            this.serverThread = new Thread(Run);
            this.serverThread.Priority = ThreadPriority.AboveNormal;
            this.serverThread.Start();
        }

        public bool Connected { get; private set; }
        public void Terminate()
        {
            this.serverThreadTerminate = true;
            this.serverThread.Join(500);
            // Abort is used only if the thread has not returned within 500 ms of the terminate
            // flag being set.
            this.serverThread.Abort(); 

            this.serverThread.Join(1000);
        }
        #endregion

        private void Run()
        {
            Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            listener.NoDelay = true;
            // Set the SIO_LOOPBACK_FAST_PATH (https://msdn.microsoft.com/en-us/library/windows/desktop/jj841212%28v=vs.85%29.aspx)
            // Speeds up localhost operations significantly. OK to call on non-supporting platforms.
            const int SIO_LOOPBACK_FAST_PATH = -1744830448;
            byte[] OptionInValue = BitConverter.GetBytes(1);
            // The option value 1 enables the loopback fast path.
            listener.IOControl(SIO_LOOPBACK_FAST_PATH, OptionInValue, null);

            
            IPEndPoint localEndPoint = new IPEndPoint(IPAddress.Loopback, 16951); // comunication only on local host
            listener.Bind(localEndPoint);

            // Backlog 0 leaves the pending-connection queue length to the system.
            listener.Listen(0);

            while (!this.serverThreadTerminate)
            {
                // Polls every 100 ms (the timeout is in microseconds) so the terminate flag is
                // seen without a blocking Accept.
                if (listener.Poll(100000, SelectMode.SelectRead))
                {
                    // client connectionection sequence:
                    //      1) Client sends 4 bytes of int (little endian) containing length of the message
                    //      2) Client sends N bytes containing Json representation of command object
                    //      3) Server responds with 4 bytes of int (little endian) containing length of response message
                    //      4) Server sends N bytes containing Json representation of response object (can be null)
                    Socket client = listener.Accept();
                    client.NoDelay = true;
                    ProcessData(client); 
                    client = null;
                }
            }

            // The port is freed for the next server.
            listener.Close();
        }

        private void ProcessData(Socket socket)
        {
            this.Connected = true;

            // A message must be shorter than this buffer; a length of 0, a negative length or a
            // length of 1048576 or more closes the connection.
            const int bufferSize = 1048576; // Buffer size 2^20. Split received data on 2^20 messages is required.
            byte[] messageBuffer = new byte[bufferSize];


            while (true)
            {
                int messageLength;
                // read 4 bytes of message length
                if (this.ReadSocket(socket, messageBuffer, 4))
                    messageLength = BitConverter.ToInt32(messageBuffer, 0);
                else
                {
                    socket.Shutdown(SocketShutdown.Both);
                    socket.Close();
                    break;
                }


                if (messageLength > 0 && messageLength < messageBuffer.Length)
                {
                    // Read message
                    if (!this.ReadSocket(socket, messageBuffer, messageLength))
                    {
                        socket.Shutdown(SocketShutdown.Send);
                        socket.Close();
                        break;
                    }

                    // ASCII decoding turns non-ASCII bytes into '?', so clients must send ASCII
                    // JSON.
                    string messageString = Encoding.ASCII.GetString(messageBuffer, 0, messageLength);

                    // process command
                    string responseString = this.ProcessMessage(messageString, socket);
                    if (responseString == null) // error,  probably request to terminate
                    {
                        socket.Shutdown(SocketShutdown.Send);
                        socket.Close();
                        break;
                    }

                    // prepare response buffer
                    byte[] responseBuffer = new byte[responseString.Length + 4];
                    Encoding.ASCII.GetBytes(responseString, 0, responseString.Length, responseBuffer, 4);
                    Buffer.BlockCopy(BitConverter.GetBytes((uint)responseString.Length), 0, responseBuffer, 0, 4);

                    // send response;
                    socket.Send(responseBuffer, responseBuffer.Length, SocketFlags.None);
                }
                else
                {
                    socket.Shutdown(SocketShutdown.Both);
                    socket.Close();
                    break;
                }
            }

            // Runs on every exit from the loop, so callbacks tied to this client never outlive the
            // connection.
            this.scheduler.ClearJsonCommands(); // unattach all callbacks
            this.Connected = false;

        }

        private bool ReadSocket(Socket socket, byte[] buffer, int length)
        {
            int n = 0; // number of bytes recevied

            while (n < length)
            {
                try
                {
                    // Waits in 100 ms steps so a terminate request interrupts a partly received
                    // message.
                    while (!socket.Poll(100000, SelectMode.SelectRead))
                    {
                        if (this.serverThreadTerminate)
                            return false; // terminate procedure and exit

                        // else continue waiting for response message
                    }
                }
                catch (SocketException)
                {
                    return false;
                }

                int result;
                // receive message
                try
                {
                    result = socket.Receive(buffer, n, length - n, SocketFlags.None);
                }
                catch (SocketException)
                {
                    return false;
                }

                // A zero-byte receive means the peer closed the connection.
                if (result > 0)
                    n += result;
                else // client terminated safely
                    return false;
            }

            return true;
        }

        private string ProcessMessage(string message, Socket socket)
        {
            string componentName = CommandGeneric.GetComponentName(message);
            if (componentName == null)
            {
                return new ResponseGeneric("JSON representation of command is not valid or required field 'ComponentName' does not exist.").ToJsonString();
            }


            if (componentName == "System")
            {
                return this.systemDevice.ExecuteJsonCommand(message);
            }


            if (componentName == "TimeLapseController")
            {
                // The scheduler command runs on a pool task so the connection can be checked every
                // 200 ms and the command cancelled when the client disconnects.
                var cts = new CancellationTokenSource();
                var task = Task.Run(() => this.scheduler.ExecuteJsonCommand(message, cts.Token));
                while (!task.Wait(200))
                {
                    if (!socketConnected(socket))
                    {
                        cts.Cancel();
                        task.Wait(); // task.Wait may still return the the successfull result. Wait to make sure.
                        // Returning null makes ProcessData close the socket.
                        return null;
                    }
                }
                return task.Result;
            }

            // for devices
            if (loadedDevicesDictionary.ContainsKey(componentName))
            {
                return this.loadedDevicesDictionary[componentName].Device.ExecuteJsonCommand(message);
            }
            

            // else
            return new ResponseGeneric("Component with name '" + componentName + "' does not exit in the system.").ToJsonString();
        }

        private bool socketConnected(Socket socket)
        {
            try
            {
                // read returns 0 with Poll read 1 meansmeans the connection is closed
                if ((socket.Poll(0, SelectMode.SelectRead) && socket.Receive(new byte[1], 1, SocketFlags.Peek) <= 0))
                {
                    return false;
                }
            }
            catch (SocketException)
            {
                return false;
            }
            return true;
        }
    }
}
