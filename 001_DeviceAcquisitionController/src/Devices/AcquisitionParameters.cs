using DeviceAcquisitionController.Drivers;
using System;

namespace DeviceAcquisitionController.Devices
{
    /// <summary>
    /// Acquisition parameters for the ASLM and Epic, supplied through a UserControl GUI.
    /// </summary>
    public class AcquisitionParameters
    {
        /// <summary>
        /// Exposure time of cameras.
        /// </summary>
        public int? ExposureTime { get; set; }

        /// <summary>
        /// Number of scans to perform.
        /// </summary>
        public int ScanNumber { get; set; } = 1;

        /// <summary>
        /// Amplitude of the AO voltage waveform during one exposure in percentage (0-100).
        /// </summary>
        public int ScanRange { get; set; }
        
        public bool Camera1Enabled { get; set; }
        
        public bool Camera2Enabled { get; set; }

        /// <summary>
        /// Should the first light sheet module be enabled for acquisition?
        /// </summary>
        public bool Illumin1Enable { get; set; }

        /// <summary>
        /// Galvo mirror position offset in the first light sheet module in percentage.
        /// </summary>
        public double Illumin1Offset { get; set; }

        /// <summary>
        /// GM rotation in the first light sheet module during DSLM acquisition in percent of max
        /// angular velocity of GM rotation. The rotation ranges from -100 by 0 through 100.
        /// </summary>
        public double Illumin1Rotation { get; set; }
        
        public double Illumin1Scanner1Offset { get; set; }

        public double Illumin1Scanner2Offset { get; set; }

        /// <summary>
        /// Should the second light sheet module be enabled for acquisition?
        /// </summary>
        public bool Illumin2Enable { get; set; }

        /// <summary>
        /// Galvo mirror position offset in the second light sheet module in percentage.
        /// </summary>
        public double Illumin2Offset { get; set; }

        /// <summary>
        /// GM rotation in the second light sheet module during DSLM acquisition in percent of max
        /// angular velocity of GM rotation. The rotation ranges from -100 by 0 through 100.
        /// </summary>
        public double Illumin2Rotation { get; set; }

        public double Illumin2Scanner1Offset { get; set; }

        public double Illumin2Scanner2Offset { get; set; }
        #region Illuminations
        public double Illumin1Intensity { get; set; }

        public double Illumin2Intensity { get; set; }

        public System.Collections.Generic.Dictionary<string, double> IlluminIntensities { get; set; } = new System.Collections.Generic.Dictionary<string, double>();
        #endregion

        /// <summary>
        /// Following acquisition, the system is held at the final state for this time in milliseconds.
        /// </summary>
        public int DelayAfter { get; set; }

        /// <summary>
        /// Time from the start of the cycle to the camera exposure in milliseconds.
        /// </summary>
        public int DelayBefore { get; set; }

        /// <summary>
        /// Calculate the digital and analog signals to pass to the NIDAQ.
        /// </summary>
        /// <param name="settings">Describes the device's hardware configuration.</param>
        /// <returns>The AcquisitionCommand for a scan step with the AcquisitionParameters and NIDAQ DeviceSettings.</returns>
        public AcquisitionCommand CalculateAcquisitionCommand(IAcquisitionControllerDriver driver, DeviceSettings settings)
        {
            // All timing derives from ExposureTime, so no program can be built without it.
            if (ExposureTime is null)
                throw new Exception("Exposure time must be set.");

            //Calculate Inputs to board based on command parameters
            int t = DelayBefore * 1000; //Zeit zwischen Anfang Experiment und Kamerabelichtung in Mikrosekunden
            int d = (int)ExposureTime * 1000; //Belichtungszeit in Mikrosekunden
            int x = DelayAfter * 1000; //Zeit zwischen Belichtungsende und Stoppen des Experiments in Mikrosekunden
            // Each channel's segments sum to T, e.g. t=1000, d=20000, x=0 gives T=21005 with 5
            // trailing units per channel.
            int T = t + d + x + 5; //Totale zeit des Zyklus, inklusive 5 Mikrosekunden Stoppen des Experiments

            //Cam1
            AcquisitionCommand command = driver.GetNewAcquisitionCommand(T);
            System.Collections.Generic.List<AcquisitionDOCommand> cam1Commands = new System.Collections.Generic.List<AcquisitionDOCommand>();
            cam1Commands.Add(new AcquisitionDOCommand(t, (byte)(Camera1Enabled ? 1 : 0))); //goes high
            cam1Commands.Add(new AcquisitionDOCommand(d, (byte)(Camera1Enabled ? 1 : 0))); //stays high
            // The extra 5 pads the tail so this list sums to T and the line ends low.
            cam1Commands.Add(new AcquisitionDOCommand(x + 5, 0)); //final state
            command.ProgramDOChannel(settings.Camera1DOChannel, cam1Commands);
            
            //Cam2
            System.Collections.Generic.List<AcquisitionDOCommand> cam2Commands = new System.Collections.Generic.List<AcquisitionDOCommand>();
            cam2Commands.Add(new AcquisitionDOCommand(t, (byte)(Camera2Enabled ? 1 : 0))); //goes high
            cam2Commands.Add(new AcquisitionDOCommand(d, (byte)(Camera2Enabled ? 1 : 0))); //stays high
            cam2Commands.Add(new AcquisitionDOCommand(x + 5, 0)); //final state
            command.ProgramDOChannel(settings.Camera2DOChannel, cam2Commands);

            //Scan1
            double Illumin1Scanner2SCANRANGE = (settings.Illumin1Scanner2Factor * Illumin1Rotation);
            double Illumin2Scanner2SCANRANGE = (settings.Illumin2Scanner2Factor *  Illumin2Rotation);

            //Illumin 1 Scanner 1
            System.Collections.Generic.List<AcquisitionAOCommand> i1C1Commands = new System.Collections.Generic.List<AcquisitionAOCommand>();
            // Peak-to-peak sweep in volts, e.g. ScanRange 50 with factor 0.02 gives 1.0 V.
            double i1SR = ScanRange * settings.Illumin1Scanner1Factor;
            // The sweep is centred on the summed offsets, so i1OffL and i1OffH differ by exactly
            // i1SR.
            double i1OffL = settings.Illumin1Scanner1Offset + Illumin1Scanner1Offset + settings.Illumin1ScannerRelation * Illumin1Scanner2SCANRANGE + Illumin1Offset * settings.Illumin1Scanner1Factor - i1SR / 2;
            double i1OffH = settings.Illumin1Scanner1Offset + Illumin1Scanner1Offset + settings.Illumin1ScannerRelation * Illumin1Scanner2SCANRANGE + Illumin1Offset * settings.Illumin1Scanner1Factor + i1SR / 2;
            if (Illumin1Enable) {
                // A zero-length leading segment is skipped rather than queued.
                if (t > 0)
                    i1C1Commands.Add(new AcquisitionAOCommand(t, i1OffL, 0));
                // Slope is volts per unit time; integer d/2 drops half a unit when d is odd, so
                // the two ramps can total d-1, and d below 2 divides by zero.
                i1C1Commands.Add(new AcquisitionAOCommand(d / 2, i1OffL, i1SR / (d / 2)));//goes linearly to the high voltage during the first half of cam exposure
                i1C1Commands.Add(new AcquisitionAOCommand(d / 2, i1OffH, -i1SR / (d / 2)));//goes back to offset during the second
                // When x is 0 the tail is still 5 long, which is x+5 anyway, so both branches keep
                // the total at T.
                if (x > 0)
                    i1C1Commands.Add(new AcquisitionAOCommand(x + 5, i1OffL, 0));//final state
                else
                    i1C1Commands.Add(new AcquisitionAOCommand(5, i1OffL, 0));//final state
            }
            else
            {
                // Unlike the enabled branch, no ramp is applied, so the exposure segment keeps its
                // full length d.
                if (t > 0)
                    i1C1Commands.Add(new AcquisitionAOCommand(t, settings.Illumin1Scanner1Disabled, 0));//waits, in the offset state
                i1C1Commands.Add(new AcquisitionAOCommand(d, settings.Illumin1Scanner1Disabled, 0));//waits, in the offset state
                if (x > 0)
                    i1C1Commands.Add(new AcquisitionAOCommand(x + 5, settings.Illumin1Scanner1Disabled, 0));//final state
                else
                    i1C1Commands.Add(new AcquisitionAOCommand(5, settings.Illumin1Scanner1Disabled, 0));//final state
            }
            command.ProgramAOChannel(settings.Illumin1Scanner1AOChannel, i1C1Commands);

            //Illumin 2 Scanner 1
            System.Collections.Generic.List<AcquisitionAOCommand> i2C1Commands = new System.Collections.Generic.List<AcquisitionAOCommand>();
            // Second module repeats the first with its own factor, offsets and relation sign.
            double i2SR = ScanRange * settings.Illumin2Scanner1Factor;
            double i2OffL = settings.Illumin2Scanner1Offset + Illumin2Scanner1Offset + settings.Illumin2ScannerRelation * Illumin2Scanner2SCANRANGE + Illumin2Offset * settings.Illumin2Scanner1Factor - i2SR / 2;
            double i2OffH = settings.Illumin2Scanner1Offset + Illumin2Scanner1Offset + settings.Illumin2ScannerRelation * Illumin2Scanner2SCANRANGE + Illumin2Offset * settings.Illumin2Scanner1Factor + i2SR / 2;
            if (Illumin2Enable) {
                if (t > 0)
                    i2C1Commands.Add(new AcquisitionAOCommand(t, i2OffL, 0));
                i2C1Commands.Add(new AcquisitionAOCommand(d / 2, i2OffL, i2SR / (d / 2)));//goes linearly to the high voltage during the first half of cam exposure
                i2C1Commands.Add(new AcquisitionAOCommand(d / 2, i2OffH, -i2SR / (d / 2)));//goes back to offset during the second
                if (x > 0) 
                    i2C1Commands.Add(new AcquisitionAOCommand(x + 5, i2OffL, 0));//final state
                else
                    i2C1Commands.Add(new AcquisitionAOCommand(5, i2OffL, 0));//final state
            }
            else
            {
                if (t > 0)
                    i2C1Commands.Add(new AcquisitionAOCommand(t, settings.Illumin2Scanner1Disabled, 0));//waits, in the offset state
                i2C1Commands.Add(new AcquisitionAOCommand(d, settings.Illumin2Scanner1Disabled, 0));//waits, in the offset state
                if (x > 0)
                    i2C1Commands.Add(new AcquisitionAOCommand(x + 5, settings.Illumin2Scanner1Disabled, 0));//final state
                else
                    i2C1Commands.Add(new AcquisitionAOCommand(5, settings.Illumin2Scanner1Disabled, 0));//final state
            }
            command.ProgramAOChannel(settings.Illumin2Scanner1AOChannel, i2C1Commands);

            //Scan2 holds one offset for illumin 1
            System.Collections.Generic.List<AcquisitionAOCommand> i1C2Commands = new System.Collections.Generic.List<AcquisitionAOCommand>();
            double i1C2Off = settings.Illumin1Scanner2Offset + Illumin1Scanner2Offset + Illumin1Scanner2SCANRANGE;
            // Added even when t is 0, unlike the Scanner1 lists.
            i1C2Commands.Add(new AcquisitionAOCommand(t, i1C2Off, 0));//waits
            i1C2Commands.Add(new AcquisitionAOCommand(d, i1C2Off, 0));//waits
            i1C2Commands.Add(new AcquisitionAOCommand(x + 5, i1C2Off, 0));//stays, in final state
            command.ProgramAOChannel(settings.Illumin1Scanner2AOChannel, i1C2Commands);

            //Scan2 holds one offset for illumin 2
            System.Collections.Generic.List<AcquisitionAOCommand> i2C2Commands = new System.Collections.Generic.List<AcquisitionAOCommand>();
            double i2C2Off = settings.Illumin2Scanner2Offset + Illumin2Scanner2Offset + Illumin2Scanner2SCANRANGE;
            i2C2Commands.Add(new AcquisitionAOCommand(t, i2C2Off, 0));//waits
            i2C2Commands.Add(new AcquisitionAOCommand(d, i2C2Off, 0));//waits
            i2C2Commands.Add(new AcquisitionAOCommand(x + 5, i2C2Off, 0));//stays, in final state
            command.ProgramAOChannel(settings.Illumin2Scanner2AOChannel, i2C2Commands);

            //Illuminations
            foreach (var illumin in IlluminIntensities) {
                // Entries without both a DO and an AO mapping are silently skipped, so an
                // unmatched name is never driven.
                if (settings.IlluminDOChannels.ContainsKey(illumin.Key) && settings.IlluminAOChannels.ContainsKey(illumin.Key)) {
                    int chDNumber = settings.IlluminDOChannels[illumin.Key];
                    int chANumber = settings.IlluminAOChannels[illumin.Key];
                    System.Collections.Generic.List<AcquisitionDOCommand> illuOnCommands = new System.Collections.Generic.List<AcquisitionDOCommand>();
                    // Any nonzero intensity, including negative, switches the line on during
                    // exposure.
                    byte illuOn = (byte)(illumin.Value != 0 ? 1 : 0);
                    illuOnCommands.Add(new AcquisitionDOCommand(t, 0));//off before exposure
                    illuOnCommands.Add(new AcquisitionDOCommand(d, illuOn));//on during exposure if intensity is set
                    illuOnCommands.Add(new AcquisitionDOCommand(x + 5, 0));//final state
                    command.ProgramDOChannel(chDNumber, illuOnCommands);
                    System.Collections.Generic.List<AcquisitionAOCommand> illuCommands = new System.Collections.Generic.List<AcquisitionAOCommand>();
                    // Intensity is a percentage of IlluminAOMaxVoltage, e.g. 40 with 5 V gives 2.0
                    // V; the AO holds it for the whole cycle and only the DO line gates the light.
                    double voltage = (illumin.Value / 100) * settings.IlluminAOMaxVoltage;
                    illuCommands.Add(new AcquisitionAOCommand(t, voltage, 0));//waits at the voltage
                    illuCommands.Add(new AcquisitionAOCommand(d, voltage, 0));//waits at the voltage
                    illuCommands.Add(new AcquisitionAOCommand(x + 5, voltage, 0));//still at the voltage
                    command.ProgramAOChannel(chANumber, illuCommands);
                }
            }
            
            //Digital line for camera trigger
            System.Collections.Generic.List<AcquisitionDOCommand> frameCommands = new System.Collections.Generic.List<AcquisitionDOCommand>();
            // Goes high only for the last 5 units, after every other channel has reached its final
            // state.
            frameCommands.Add(new AcquisitionDOCommand(T - 5, 1)); //goes high
            frameCommands.Add(new AcquisitionDOCommand(5, 0)); //final state
            command.ProgramDOChannel(settings.FrameDOChannel, frameCommands);

            return command;
        }

        /// <summary>
        /// Builds a pulse train on the UV ablation line with a frame marker at the end; pulseCount
        /// of 0 gives a zero-length program.
        /// </summary>
        public AcquisitionCommand CalculateLaserAblationUVCommand(IAcquisitionControllerDriver driver, DeviceSettings settings, int pulseCount)
        {
            // Each pulse is 100 high then 900 low, a 1000-long period, so 3 pulses give T=3000.
            int t = 100; //Pulse High
            int x = 900; //Pulse Low
            int T = (pulseCount) * (t + x); // Total Time

            //AblationLaserUV
            AcquisitionCommand command = driver.GetNewAcquisitionCommand(T);
            System.Collections.Generic.List<AcquisitionDOCommand> cam1Commands = new System.Collections.Generic.List<AcquisitionDOCommand>();
            for (int i = 0; i < pulseCount; i++)
            {
                cam1Commands.Add(new AcquisitionDOCommand(t, 1)); //goes high
                cam1Commands.Add(new AcquisitionDOCommand(x, 0)); //goes low
            }
            command.ProgramDOChannel(settings.AblationLaserUVDOChannel, cam1Commands);

            //Digital line for camera trigger
            System.Collections.Generic.List<AcquisitionDOCommand> frameCommands = new System.Collections.Generic.List<AcquisitionDOCommand>();
            // Marker overlaps the low tail of the last pulse; a zero-length program has none.
            if (T > 0)
            {
                frameCommands.Add(new AcquisitionDOCommand(T - 5, 1)); //goes high
                frameCommands.Add(new AcquisitionDOCommand(5, 0)); //final state
            }
            command.ProgramDOChannel(settings.FrameDOChannel, frameCommands);

            return command;
        }
        /// <summary>
        /// Returns an error message, or null when ExposureTime is set and within range.
        /// </summary>
        public string Validate() {
            if (ExposureTime is null) {
                return "Exposure time must be set.";
            } else if (ExposureTime < 10 || ExposureTime > 1000) {
                return "Exposure time must be between 10ms and 1s.";
            }
            return null;
        }
    }
}
