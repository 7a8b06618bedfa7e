/*
 * Drives a three-axis stage through the SmarActCTL API instead of a raw socket, with every call
 * going through the handle that Connect opens. Connect sets closed-loop absolute move mode, the
 * reference start direction and the hold times, and it can also reference the axes. Moves block:
 * each attempt drains old events, starts the move and waits for the movement-finished event.
 * Positions and speeds are multiplied by 1000 on the way in and positions divided by 1000 on the
 * way out. The methods report success as null and failure as an error message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows;

namespace MicroscopeCommon.Hardware
{
    /// <summary>
    /// Implements ISmarActMCS by setting controller properties and waiting for controller events.
    /// </summary>
    public class SmarActMCS2 : ISmarActMCS
    {
        static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        #region Private members

        // IP adress of the MCS controller
        string ipAddress;

        // IP port of the MCS controller
        int portNumber;

        /// <summary>
        /// Set by SmarActCTL.Open in Connect and reset to 0 by Disconnect.
        /// </summary>
        uint dHandle;

        /// <summary>
        /// The three hold times are kept so that a move on axis 0 can apply them again to every
        /// channel.
        /// </summary>
        int holdTime0;
        int holdTime1;
        int holdTime2;

        /// <summary>
        /// The last speed set per axis, indexed 0 to 2; it starts at 0 and is applied again on
        /// every move of axis 0.
        /// </summary>
        int[] speed = new int[3];

        #endregion

        #region Public

        /// <summary>
        /// Only the port is checked here; the address is not parsed, so a bad address shows up as a
        /// failed Open in Connect.
        /// </summary>
        public SmarActMCS2(string ipAddress, int port)
        {
            if (port < 0 || port > 65535)
                throw new ArgumentException("Port value must be between 0 and 65535.", "port");

            this.ipAddress = ipAddress;
            this.portNumber = port;
        }

        // Connect to MCS controller
        public string Connect(bool findRef, string warningMessage, bool[] reverseRefDirection,
                                                            int holdTime0, int holdTime1, int holdTime2, 
                                                                            string referenceOrder)
        {
            // Stored before Open, so even a failed connect replaces the previous values.
            this.holdTime0 = holdTime0;
            this.holdTime1 = holdTime1;
            this.holdTime2 = holdTime2;

            // The locator has the form "network:" + address + ":" + port.
            if (SmarActCTL.Open(ref dHandle, "network:" + ipAddress + ":" + portNumber) != SmarActCTL.ERROR_NONE)
                return "Error while connectting to the device.";

            // Each setup step that fails closes the handle before returning, so a half-configured
            // handle is never left open.
            string error = SetMoveMode();
            if (error != null)
            {
                Disconnect();
                return "Error while connectting to the device. " + error;
            }

            error = SetRefDirection(reverseRefDirection);
            if (error != null)
            {
                Disconnect();
                return "Error while connectting to the device. " + error;
            }

            error = SetHoldTime(holdTime0, holdTime1, holdTime2);
            if (error != null)
            {
                Disconnect();
                return "Error while connectting to the device. " + error;
            }

            if (findRef)
            {

                List<byte> order = null;

                // Only the exact string "XYZ" gives 0,1,2; any other value, including null, gives
                // 2,1,0, and this order is used both for the checks and for referencing.
                if (referenceOrder == "XYZ")
                    order = new List<byte> { 0, 1, 2 };
                else
                    order = new List<byte> { 2, 1, 0 };

                // ANDed across all three axes, so one unreferenced axis causes every axis to be
                // referenced again.
                bool isRef = true;
                foreach (var o in order)
                {
                    bool isRef2;
                    error = IsReferenced(o, out isRef2);
                    if (error != null)
                    {
                        Disconnect();
                        return "Error while connectting to the device. " + error;
                    }
                    isRef &= isRef2;
                }

                if (!isRef)
                {
                    // Show warning message to user.
                    if (warningMessage != null)
                        MessageBox.Show(warningMessage, "Sample stage", MessageBoxButton.OK, MessageBoxImage.Warning);

                    // Each Reference call blocks until its reference-found event arrives or 30000
                    // ms pass, so the axes are referenced one after another.
                    foreach (var o in order)
                    {
                        error = Reference(o);
                        if (error != null)
                        {
                            Disconnect();
                            return "Error while connectting to the device. " + error;
                        }
                    }
                }
            }

            // No connected flag is kept; the other methods use dHandle as it stands.
            return null;
        }

        // Check if the drive is referenced
        public string IsReferenced(byte axis, out bool referenced)
        {
            referenced = false;

            int state;
            // The axis byte is used directly as the channel index.
            if (SmarActCTL.GetProperty_i32(dHandle, axis, SmarActCTL.PKEY_CHANNEL_STATE, out state) != SmarActCTL.ERROR_NONE)
                return "Error while getting channel state.";

            referenced = (state & SmarActCTL.CH_STATE_BIT_IS_REFERENCED) > 0;
            return null;
        }

        // Move to an absolute position on a given axis.
        // Returns null if successfull, otherwise an error message.
        public string MovePositionAbosulte(int position, int axis)
        {
            // A move on axis 0 applies move mode, velocity and hold time to all three channels;
            // moves on other axes rely on the values already set.
            if (axis == 0)
            {
                SmarActCTL.SetProperty_i32(dHandle, 0, SmarActCTL.PKEY_MOVE_MODE, SmarActCTL.MOVE_MODE_CL_ABSOLUTE);
                SmarActCTL.SetProperty_i32(dHandle, 1, SmarActCTL.PKEY_MOVE_MODE, SmarActCTL.MOVE_MODE_CL_ABSOLUTE);
                SmarActCTL.SetProperty_i32(dHandle, 2, SmarActCTL.PKEY_MOVE_MODE, SmarActCTL.MOVE_MODE_CL_ABSOLUTE);

                // The multiply is done in long, as for positions: a stored speed of 5,000,000 is
                // sent as 5,000,000,000 without int overflow.
                SmarActCTL.SetProperty_i64(dHandle, 0, SmarActCTL.PKEY_MOVE_VELOCITY, speed[0] * 1000L);
                SmarActCTL.SetProperty_i64(dHandle, 1, SmarActCTL.PKEY_MOVE_VELOCITY, speed[1] * 1000L);
                SmarActCTL.SetProperty_i64(dHandle, 2, SmarActCTL.PKEY_MOVE_VELOCITY, speed[2] * 1000L);

                SmarActCTL.SetProperty_i32(dHandle, 0, SmarActCTL.PKEY_HOLD_TIME, holdTime0);
                SmarActCTL.SetProperty_i32(dHandle, 1, SmarActCTL.PKEY_HOLD_TIME, holdTime1);
                SmarActCTL.SetProperty_i32(dHandle, 2, SmarActCTL.PKEY_HOLD_TIME, holdTime2);
            }

            // Up to three attempts; the event queue is flushed first so that a leftover event is
            // not taken as the end of this move.
            for (int i = 1; i <= 3; i++)
            {
                FlushEvents();

                // The position is scaled in long arithmetic, so 2500 is sent as 2,500,000.
                uint error = SmarActCTL.Move(dHandle, (byte)axis, position * 1000L);
                // A rejected start on attempts 1 and 2 is logged as a warning and retried; on
                // attempt 3 it is logged as an error and returned.
                if (error != SmarActCTL.ERROR_NONE && i != 3)
                {
                    log.Warn("Error when starting stage movement (SmarAct MCS2 at " + ipAddress + "). " +
                        String.Format("Attempt {0}, error code {1}, axis {2}, position {3}", i, error, axis, position));
                }
                else if (error != SmarActCTL.ERROR_NONE)
                {
                    log.Error("Error when starting stage movement (SmarAct MCS2 at " + ipAddress + "). " + 
                        String.Format("Attempt {0}, error code {1}, axis {2}, position {3}", i, error, axis, position));
                    // Command was not accepted.
                    return "Error when starting stage movement. Error code: " + error;
                }
                else
                {
                    SmarActError serror;
                    string errorString;

                    // Waiting and move errors are retried until the third attempt, but a timeout
                    // returns at once on any attempt.
                    WaitForMoveFinished(60000, out serror, out errorString); // Wait up to 1 min

                    if (serror == SmarActError.WaitingError && i != 3)
                    {
                        log.Warn("Error while waiting for stage movement to complete (SmarAct MCS2 at " + ipAddress + "). " +
                        String.Format("Attempt {0}, error code {1}, axis {2}, position {3}", i, errorString, axis, position));
                    }
                    else if (serror == SmarActError.WaitingError)
                    {
                        log.Error("Error while waiting for stage movement to complete (SmarAct MCS2 at " + ipAddress + "). " +
                        String.Format("Attempt {0}, error code {1}, axis {2}, position {3}", i, errorString, axis, position));
                        return "Error while waiting for movement to complete. Error code: " + errorString;
                    }
                    else if (serror == SmarActError.MoveError && i != 3)
                    {
                        log.Warn("Error while stage movement (SmarAct MCS2 at " + ipAddress + "). " +
                        String.Format("Attempt {0}, error code {1}, axis {2}, position {3}", i, errorString, axis, position));
                    }
                    else if (serror == SmarActError.MoveError)
                    {
                        log.Error("Error while stage movement (SmarAct MCS2 at " + ipAddress + "). " +
                        String.Format("Attempt {0}, error code {1}, axis {2}, position {3}", i, errorString, axis, position));
                        return "Error while stage movement. Error code: " + errorString;
                    }
                    else if (serror == SmarActError.TimeOutError)
                    {
                        log.Error("Stage movement did not complete within the specified timeout interval (SmarAct MCS2 at " + ipAddress + "). " +
                        String.Format("Attempt {0}, axis {1}, position {2}", i, axis, position));
                        return "Stage movement did not complete within the specified timeout interval.";
                    }
                    else
                    {
                        // Success
                        return null;
                    }
                }
            }

            return null;
        }

        // Move to an absolute angle on a given axis.
        // Returns null if successfull, otherwise an error message.
        public string MoveAngleAbosulte(int position, int axis)
        {
            // Angles use the same path and the same factor of 1000 as positions.
            return this.MovePositionAbosulte(position, axis);
        }

        //Set velocity of an axis
        public string SetSpeed(int speed, int axis)
        {
            // An axis outside 0 to 2 throws IndexOutOfRangeException here, before anything is sent
            // to the controller.
            this.speed[axis] = speed;
            // Applied to the axis at once and also stored, so that the next move on axis 0 applies
            // it again.
            SmarActCTL.SetProperty_i64(dHandle, (byte)axis, SmarActCTL.PKEY_MOVE_VELOCITY, speed * 1000L);

            return null;

        }

        // Get the current position on all axis
        // Returns null if successfull, otherwise an error message.
        public string GetPosition(out int a0, out int a1, out int a2)
        {
            a0 = 0;
            a1 = 0;
            a2 = 0;

            long position;
            if (SmarActCTL.GetProperty_i64(dHandle, 0, SmarActCTL.PKEY_POSITION, out position) != SmarActCTL.ERROR_NONE)
                return "Error while reading positioner position.";

            // Integer division truncates toward zero, so 2,500,999 gives 2500 and -1,500 gives -1.
            a0 = (int)(position / 1000);

            if (SmarActCTL.GetProperty_i64(dHandle, 1, SmarActCTL.PKEY_POSITION, out position) != SmarActCTL.ERROR_NONE)
                return "Error while reading positioner position.";

            a1 = (int)(position / 1000);

            if (SmarActCTL.GetProperty_i64(dHandle, 2, SmarActCTL.PKEY_POSITION, out position) != SmarActCTL.ERROR_NONE)
                return "Error while reading positioner position.";

            a2 = (int)(position / 1000);

            return null;
        }

        // Disconnect from device
        public void Disconnect()
        {
            // Also called from Connect's failure paths to release the handle.
            SmarActCTL.Close(dHandle);
            dHandle = 0;
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Sets closed-loop absolute mode on channels 0, 1 and 2 in that order and stops at the
        /// first failure, naming the axis.
        /// </summary>
        private string SetMoveMode()
        {
            if (SmarActCTL.SetProperty_i32(dHandle, 0, SmarActCTL.PKEY_MOVE_MODE, SmarActCTL.MOVE_MODE_CL_ABSOLUTE) != SmarActCTL.ERROR_NONE)
                return "Move mode for axis 0 could not be set.";

            if (SmarActCTL.SetProperty_i32(dHandle, 1, SmarActCTL.PKEY_MOVE_MODE, SmarActCTL.MOVE_MODE_CL_ABSOLUTE) != SmarActCTL.ERROR_NONE)
                return "Move mode for axis 1 could not be set.";

            if (SmarActCTL.SetProperty_i32(dHandle, 2, SmarActCTL.PKEY_MOVE_MODE, SmarActCTL.MOVE_MODE_CL_ABSOLUTE) != SmarActCTL.ERROR_NONE)
                return "Move mode for axis 2 could not be set.";

            return null;
        }

        /// <summary>
        /// Same pattern as SetMoveMode: channels 0 to 2 in order, stopping at the first failure.
        /// </summary>
        private string SetHoldTime(int holdTime0, int holdTime1, int holdTime2)
        {
            if (SmarActCTL.SetProperty_i32(dHandle, 0, SmarActCTL.PKEY_HOLD_TIME, holdTime0) != SmarActCTL.ERROR_NONE)
                return "Hold time for axis 0 could not be set.";

            if (SmarActCTL.SetProperty_i32(dHandle, 1, SmarActCTL.PKEY_HOLD_TIME, holdTime1) != SmarActCTL.ERROR_NONE)
                return "Hold time for axis 1 could not be set.";

            if (SmarActCTL.SetProperty_i32(dHandle, 2, SmarActCTL.PKEY_HOLD_TIME, holdTime2) != SmarActCTL.ERROR_NONE)
                return "Hold time for axis 2 could not be set.";

            return null;
        }

        /// <summary>
        /// The array needs at least three elements; only the axes flagged true get the
        /// start-direction option, so {false, true, false} changes axis 1 alone.
        /// </summary>
        private string SetRefDirection(bool[] reverseRefDirection)
        {
            uint error = SmarActCTL.ERROR_NONE;

            if (reverseRefDirection[0])
                error = SmarActCTL.SetProperty_i32(dHandle, 0, SmarActCTL.PKEY_REFERENCING_OPTIONS, SmarActCTL.SA_CTL_REF_OPT_BIT_START_DIR);
            if (error != SmarActCTL.ERROR_NONE)
                return "Reference direction for axis 0 could not be set.";

            if (reverseRefDirection[1])
                error = SmarActCTL.SetProperty_i32(dHandle, 1, SmarActCTL.PKEY_REFERENCING_OPTIONS, SmarActCTL.SA_CTL_REF_OPT_BIT_START_DIR);
            if (error != SmarActCTL.ERROR_NONE)
                return "Reference direction for axis 1 could not be set.";

            if (reverseRefDirection[2])
                error = SmarActCTL.SetProperty_i32(dHandle, 2, SmarActCTL.PKEY_REFERENCING_OPTIONS, SmarActCTL.SA_CTL_REF_OPT_BIT_START_DIR);
            if (error != SmarActCTL.ERROR_NONE)
                return "Reference direction for axis 2 could not be set.";

            return null;
        }

        /// <summary>
        /// Flushes old events, starts referencing, then blocks for up to 30000 ms waiting for the
        /// reference-found event.
        /// </summary>
        private string Reference(byte axis)
        {
            FlushEvents();
            if (SmarActCTL.Reference(dHandle, axis) != SmarActCTL.ERROR_NONE)
                return "Reference command failed.";

            return WaitForReferenceFound(30000);
        }

        /// <summary>
        /// Clears queued events before a Reference or Move so that the waits that follow see only
        /// events from that command.
        /// </summary>
        private void FlushEvents()
        {
            uint type = SmarActCTL.ERROR_NONE;
            // A zero-timeout wait returns a timeout once the queue is empty. Any other error code
            // ends the loop as well.
            while (type == SmarActCTL.ERROR_NONE)
            {
                uint eventType;
                uint eventArg;
                int eventNumber;
                long eventData;
                type = SmarActCTL.WaitForEvent(dHandle, 0, out eventType, out eventArg, out eventNumber, out eventData);
            }
        }

        /// <summary>
        /// Polls in 500 ms waits until timeoutms of wall-clock time has passed; a WaitForEvent
        /// timeout only loops, and events other than reference-found are skipped.
        /// </summary>
        private string WaitForReferenceFound(int timeoutms)
        {
            DateTime start = DateTime.Now;

            // The elapsed time is checked before each wait, so the total can exceed timeoutms by
            // up to one 500 ms wait.
            while ((DateTime.Now - start).TotalMilliseconds < timeoutms)
            {
                uint type;
                uint eventType;
                uint eventArg;
                int eventNumber;
                long eventData;
                type = SmarActCTL.WaitForEvent(dHandle, 500, out eventType, out eventArg, out eventNumber, out eventData);
                if (type != SmarActCTL.ERROR_TIMEOUT)
                {
                    if (type != SmarActCTL.ERROR_NONE)
                        return "Error while waiting for reference command aknowledgement. Error code: " + type;
                    // The event's eventNumber holds the result of the reference run, and only a
                    // value equal to ERROR_NONE counts as success.
                    if (eventArg == SmarActCTL.EVENT_REFERENCE_FOUND && eventNumber == SmarActCTL.ERROR_NONE)
                        return null;
                    if (eventArg == SmarActCTL.EVENT_REFERENCE_FOUND && eventNumber != SmarActCTL.ERROR_NONE)
                        return "Error while performing a reference command. Error code: " + eventNumber;
                }
            }

            return "Error while performing a reference command. Referenced not found within the timeout period.";
        }

        /// <summary>
        /// Fills error and errorCode for MovePositionAbosulte: None on success, MoveError with the
        /// event number, WaitingError with the wait result code, or TimeOutError.
        /// </summary>
        private void WaitForMoveFinished(int timeoutms, out SmarActError error, out string errorCode)
        {
            DateTime start = DateTime.Now;

            error = SmarActError.None;
            errorCode = null;

            while ((DateTime.Now - start).TotalMilliseconds < timeoutms)
            {
                uint type;
                uint eventType;
                uint eventArg;
                int eventNumber;
                long eventData;
                type = SmarActCTL.WaitForEvent(dHandle, 500, out eventType, out eventArg, out eventNumber, out eventData);
                // A finished event without an error is accepted before the wait result code is
                // looked at.
                if (eventArg == SmarActCTL.EVENT_MOVEMENT_FINISHED && eventNumber == SmarActCTL.ERROR_NONE)
                {
                    // Success.
                    return;
                }
                else if (type != SmarActCTL.ERROR_TIMEOUT)
                {
                    if (type != SmarActCTL.ERROR_NONE)
                    {
                        error = SmarActError.WaitingError;
                        errorCode = type.ToString();
                        return;
                    }
                    if (eventArg == SmarActCTL.EVENT_MOVEMENT_FINISHED && eventNumber != SmarActCTL.ERROR_NONE)
                    {
                        error = SmarActError.MoveError;
                        errorCode = eventNumber.ToString();
                        return;
                    }
                }
            }

            // errorCode stays null on timeout, which is why the timeout branch in
            // MovePositionAbosulte logs no error code.
            error = SmarActError.TimeOutError;
        }

        #endregion
    }
}
