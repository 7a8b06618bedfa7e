using System;
using System.IO.Ports;
using System.Collections.Generic;
using System.Threading;

namespace EnvironmentControl
{
    /// <summary>
    /// Owns one serial device and a background thread that connects, reads lines and calls SendData
    /// about every 500 ms; subclasses react through IncomingData, ClearData and SendData, all run
    /// on that thread.
    /// </summary>
    public class SerialPortDeviceDriver : IDisposable
    {
        // Thread instance
        Thread driverThread;
        // Thread instance control fields
        bool driverThreadTerminate; // Flag to terminate driver thread, set to true must wait for thread terminate
        /// <summary>
        /// These flags are only requests: the driver thread clears them and acts on its next pass,
        /// so a connect or disconnect takes effect within about 100 ms, not when Begin* returns.
        /// </summary>
        bool driverThreadConnect;   // Flag to connect the device, set to true and driver will connect device
        bool driverThreadDisconnect; // Flag to disconnect the device, set to true and driver will disconnect device

        // The serial port device, detected by VID, PID, and (optional) the serial number
        HashSet<string> VIDs;
        HashSet<string> PIDs;
        /// <summary>
        /// Null means any serial number is accepted; otherwise a device matches if its serial
        /// starts with one of these prefixes.
        /// </summary>
        List<string> SNs;
        SerialPort serialPort;

        // Lock to ensure only thread is writing to the serial port at any time
        object lockSerialWrite = new object();
        // The serial port name, if specified, will not detected the serial port
        string serialPortName;

        public SerialPortDeviceDriver(List<string> VIDs, List<string> PIDs, List<string> SNs, string serialPortName)
        {
            // SNs and serialPortName may be null, but both id lists are required because detection
            // always tests them.
            if (VIDs == null || PIDs == null)
            {
                throw new ArgumentNullException();
            }

            this.VIDs = new HashSet<string>(VIDs);
            this.PIDs = new HashSet<string>(PIDs);
            this.SNs = SNs;
            this.serialPortName = serialPortName;

            if (driverThread == null)
            {
                // Background so the thread never keeps the process alive if Dispose is not called.
                driverThread = new Thread(Run) { Priority = ThreadPriority.AboveNormal, IsBackground = true };
                driverThread.Start(); //Start the driver thread
            }
        }

        // Return whether the device is currently connected
        public bool Connected { get; private set; }

        // Start device connect
        public void BeginConnect()
        {
            // Connect runs only if not already connected, so repeated calls are harmless.
            driverThreadConnect = true; // This flag will also trigger device IsConnect and subscription checking
        }

        // Start device disconnect
        public void BeginDisconnect()
        {
            driverThreadDisconnect = true;
        }

        // Close the serial port; called from the callbacks, which run on the driver thread
        protected void TriggerDisconnect()
        {
            if (Connected)
                Disconnect();
        }

        // Read lines and pass them to IncomingData until one containing expected arrives or the
        // time is up; returns true if the serial port failed
        protected bool WaitResponse(int timeoutMs, string expected, out bool dataReceived)
        {
            dataReceived = false;
            DateTime start = DateTime.Now;
            while ((DateTime.Now - start).TotalMilliseconds < timeoutMs)
            {
                string comingData;
                if (!Connected || !Read(out comingData) || (comingData != null && !IncomingData(comingData)))
                    return true;
                if (comingData != null && comingData.Contains(expected))
                {
                    dataReceived = true;
                    return false;
                }
                Thread.Sleep(10);
            }
            return false;
        }

        // Callback called when data is received from device, must return True to keep the serial port connected
        protected virtual bool IncomingData(string data)
        {
            return true;
        }

        // Callback called when the serial port is closed, used for clearing data state
        protected virtual void ClearData()
        {
        }

        // Callback called when an update is required
        protected virtual void SendData()
        {
        }

        // Send data over serial port
        public bool Send(string data
        )
        {
            // Returns false instead of throwing when not connected or when the write fails, so
            // callers can ignore a lost device.
            if (!Connected)
            {
                return false;
            }

            try
            {
                // The lock serialises writes from callers on other threads with writes made from
                // SendData on the driver thread.
                lock (lockSerialWrite)
                {
                    // Every message is terminated with CR LF; callers pass the bare text.
                    serialPort.Write(data + "\r\n");
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        // Disconnect the device and stop the driver thread
        public void Dispose()
        {
            if (driverThread != null)
            {
                driverThreadTerminate = true; // Send stop signal for driver thread
                // The loop sleeps 100 ms per pass, so a normal exit finishes well inside 500 ms;
                // Abort is only reached if a callback blocks.
                if (!driverThread.Join(500)) // Wait up to 500 ms for the driver thread to return
                {
                    driverThread.Abort(); // Abort driver thread if not return within timeout
                    driverThread.Join();
                }
                driverThread = null;
            }
        }

        // Driver thread
        void Run()
        {
            DateTime lastSendDataTime = DateTime.Now;
            while (!driverThreadTerminate)
            {
                // SendData runs whether or not the device is connected, so overrides must check
                // Connected or rely on Send returning false.
                if ((DateTime.Now - lastSendDataTime).TotalMilliseconds > 500)
                {
                    lastSendDataTime = DateTime.Now;
                    SendData();
                }

                if (driverThreadConnect) // If received start connect signal
                {
                    driverThreadConnect = false;
                    if (!Connected)     // Do connect if not connected
                        Connect();
                }

                if (driverThreadDisconnect) // If received disconnect signal
                {
                    driverThreadDisconnect = false;
                    if (Connected)
                        Disconnect();
                }

                if (Connected)  // Read data if connected
                {
                    string comingData;
                    // Read returns true with null data when nothing complete is waiting; only a
                    // false result means the port failed.
                    if (Read(out comingData))
                    {
                        if (comingData != null) // If has incoming data, handle the data
                        {
                            if (!IncomingData(comingData))
                                Disconnect(); // Close the serial port if IncomingData callback returns false
                        }
                    }
                    else  // If Read failed, close the port
                    {
                        Disconnect();
                    }
                }

                Thread.Sleep(100);  // Some delay
            }

            // Runs on every normal exit so the port is closed and ClearData is called before the
            // thread ends.
            Disconnect();  // Disconnect before driver thread exit
        }

        // Connect to device
        void Connect()
        {
            if (Connected) return;

            string serialPortName;
            // A fixed port name skips USB detection entirely.
            if (this.serialPortName != null)
            {
                serialPortName = this.serialPortName;
            }
            else
            {
                serialPortName = DetectSerialPort(); // Detect serial port
            }

            if (serialPortName == null) return; // Return if device not found

            try
            {
                // Fixed 9600 baud, 8 data bits, no parity, one stop bit.
                serialPort = new SerialPort(serialPortName, 9600, Parity.None, 8, StopBits.One);
                // A short timeout keeps ReadLine from stalling the loop when a line is only partly
                // received.
                serialPort.ReadTimeout = 50;
                serialPort.Open();
                // Drops bytes buffered before opening so the first line handled is a fresh one.
                serialPort.DiscardInBuffer();
            }
            catch (Exception)
            {
                // Connected stays false, so a later BeginConnect retries detection from scratch.
                return;
            }

            Connected = true;
        }

        // Detect the serial port
        string DetectSerialPort()
        {
            List<SerialPortInfo> serialPortInfoList = SerialPortInfo.ListSerialPorts();
            foreach (SerialPortInfo serialPortInfo in serialPortInfoList)
            {
                if (VIDs.Contains(serialPortInfo.VID) && PIDs.Contains(serialPortInfo.PID))
                {
                    // If didn't specify serial number, return the first device with matched VID PID
                    if (SNs == null)
                        return serialPortInfo.COM;
                    // Otherwise judge by serial number
                    else
                    {
                        foreach (string sn in SNs)
                        {
                            // Prefix match: an entry "AB" accepts serials "AB", "AB12" and so on.
                            if (serialPortInfo.SN.StartsWith(sn))
                                return serialPortInfo.COM;
                        }
                    }
                }
            }

            return null;
        }

        // Close the serial port
        void Disconnect()
        {
            try
            {
                // Errors on close are swallowed so the state below is always reset.
                serialPort.Close();
                serialPort.Dispose();
            }
            catch (Exception)
            {
            }

            serialPort = null;
            Connected = false;

            // Called after Connected is false, so subclasses see a disconnected state while
            // clearing.
            ClearData();
        }

        // Read a line from the serial port
        bool Read(out string data)
        {
            data = null;
            try
            {
                // Requires at least two bytes waiting before reading a line.
                if (serialPort.BytesToRead > 1)
                {
                    data = serialPort.ReadLine();
                    return true;
                }
            }
            catch (TimeoutException)
            {
                // A partial line that times out is not a failure; the port stays open and reading
                // resumes next pass.
                return true;
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }
    }
}
