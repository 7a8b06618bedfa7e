/*
 * Builds timed analog and digital output programs for a rig with four scanners, two illuminations
 * and two cameras. Each public Calculate method asks the driver for a command of a fixed length
 * and fills every channel with segments that add up to that length. Scanner targets come from the
 * offset, translation and rotation properties through CalculateScannerVoltages. The last voltage
 * sent to each scanner is kept in static fields, so the next command ramps from there. Acquisition
 * starts the stopped scanners directly at their illumination voltages, so a readout built with the
 * same flags must come first. Photomanipulation runs start, then repeated photomanipulate passes,
 * then stop.
 */
using DeviceAcquisitionController.Drivers;
using DevicePhotomanipulation.Mvvm;
using System;
using System.Collections.Generic;

namespace DeviceAcquisitionController.Devices
{
    public class AcquisitionParametersILM2
    {
        /// <summary>
        /// Last voltage sent to each scanner. The fields are static, so every instance shares them.
        /// Each Calculate method reads them as the start of its first ramp and writes the end
        /// voltage back. They stay correct only if every command is played in the order it was
        /// built. They start at 0, which is also where CalculatePhotomanStopCommand parks the
        /// scanners.
        /// </summary>
        private static double Scanner1PositionV = 0;
        private static double Scanner2PositionV = 0;
        private static double Scanner3PositionV = 0;
        private static double Scanner4PositionV = 0;

        /// <summary>
        /// Per-command scanner targets. CalculateScannerVoltages recomputes them at the start of
        /// the readout and acquisition builders; the photomanipulation builders never read them.
        /// </summary>
        private double Scanner1Illum1V;
        private double Scanner1Illum2V;

        /// <summary>
        /// Scanner 2 sweeps during exposure instead of holding still. Start is where the sweep
        /// begins, Range is its length in volts, and End is Start plus or minus Range. Illumination
        /// 1 sweeps upward and illumination 2 sweeps downward.
        /// </summary>
        private double Scanner2Illum1StartV;
        private double Scanner2Illum1RangeV;
        private double Scanner2Illum1EndV;

        private double Scanner2Illum2StartV;
        private double Scanner2Illum2RangeV;
        private double Scanner2Illum2EndV;

        private double Scanner3Illum1V;
        private double Scanner3Illum2V;

        private double Scanner4Illum1V;
        private double Scanner4Illum2V;

        // Acquisition parameters
        public int ExposureTime { get; set; } = 100;
        public int ReadoutTime { get; set; } = 11;
        public bool Camera1Enabled { get; set; } = true;
        public bool Camera2Enabled { get; set; } = true;
        /// <summary>
        /// These two flags choose the pattern in the readout and acquisition builders. One enabled
        /// gives a single exposure at that illumination's voltages. Both enabled give two half
        /// exposures separated by a 5000 gap. Neither enabled leaves the scanners parked and the
        /// illuminations off.
        /// </summary>
        public bool Illumin1Enable { get; set; } = true;
        public bool Illumin2Enable { get; set; } = true;
        /// <summary>
        /// Sweep length before scaling. CalculateScannerVoltages multiplies it by
        /// settings.Scanner2Factor to get the scanner 2 range in volts.
        /// </summary>
        public int ScanRange { get; set; }

        /// <summary>
        /// Beam alignment for illumination 1, converted to voltages in CalculateScannerVoltages.
        /// TranslationX and RotationX feed scanner 2, and RotationX also feeds scanner 3.
        /// TranslationZ and RotationZ feed scanner 1, and RotationZ also feeds scanner 4. The
        /// ScannerN offsets are the base voltages that these terms are added to.
        /// </summary>
        public double Illumin1TranslationX { get; set; }
        public double Illumin1RotationX { get; set; }
        public double Illumin1TranslationZ { get; set; }
        public double Illumin1RotationZ { get; set; }
        public double Illumin1Scanner1Offset { get; set; }
        public double Illumin1Scanner2Offset { get; set; }
        public double Illumin1Scanner3Offset { get; set; }
        public double Illumin1Scanner4Offset { get; set; }

        /// <summary>
        /// Same roles as the illumination 1 set, but several terms enter CalculateScannerVoltages
        /// with the opposite sign.
        /// </summary>
        public double Illumin2TranslationX { get; set; }
        public double Illumin2RotationX { get; set; }
        public double Illumin2TranslationZ { get; set; }
        public double Illumin2RotationZ { get; set; }
        public double Illumin2Scanner1Offset { get; set; }
        public double Illumin2Scanner2Offset { get; set; }
        public double Illumin2Scanner3Offset { get; set; }
        public double Illumin2Scanner4Offset { get; set; }

        /// <summary>
        /// Keyed by illumination name. An entry produces output only when the same key is also in
        /// settings.IlluminDOChannels and settings.IlluminAOChannels. Each value is a percent of
        /// settings.IlluminAOMaxVoltage, and a value of 0 also keeps the DO line low during
        /// acquisition.
        /// </summary>
        public Dictionary<string, double> IlluminIntensities { get; set; } = new Dictionary<string, double>();

        // Photomanipulation parameters
        public bool PhotomanInternal { get; set; } = true;
        /// <summary>
        /// Has no initializer, so it is null until assigned. CalculatePhotomanipulateCommand
        /// enumerates it when PhotomanInternal is true, and a foreach over null throws
        /// NullReferenceException.
        /// </summary>
        public Dictionary<string, double> PhotomanIntensities { get; set; }
        /// <summary>
        /// Percentage used when PhotomanInternal is false. It is mapped to a voltage through the
        /// settings.PhotomanExternalPercentage and PhotomanExternalVoltage tables.
        /// </summary>
        public double PhotomanIntensityExternal { get; set; }
        /// <summary>
        /// Only PhotomanRegionType.Line gives the region a scan extent. For any other value, the
        /// builders hold scanners 1 and 2 at their offsets.
        /// </summary>
        public PhotomanRegionType PhotomanRegionType { get; set; }
        public double PhotomanWidth { get; set; }
        public double PhotomanHeight { get; set; }
        public double PhotomanRotation { get; set; }
        /// <summary>
        /// Center voltages of the photomanipulation region. Scanners 1 and 2 sweep symmetrically
        /// around their offsets, while scanners 3 and 4 simply hold theirs.
        /// </summary>
        public double PhotomanScanner1Offset { get; set; }
        public double PhotomanScanner2Offset { get; set; }
        public double PhotomanScanner3Offset { get; set; }
        public double PhotomanScanner4Offset { get; set; }
        /// <summary>
        /// CalculatePhotomanipulateCommand multiplies this by 1000, so the default 20 becomes an
        /// exposure segment of 20000.
        /// </summary>
        public int PhotomanExposureTime { get; set; } = 20;

        /// <summary>
        /// Builds the program played between exposures. Each stopped scanner ramps from its stored
        /// position to the voltage of the first enabled illumination, and scanner 2 ramps to its
        /// sweep start. The illumination outputs stay off, and the enabled cameras switch on
        /// halfway. Every channel totals readoutTime + 5, matching the length requested from the
        /// driver.
        /// </summary>
        public AcquisitionCommand CalculateReadoutCommand(IAcquisitionControllerDriver driver, DeviceSettings settings)
        {
            CalculateScannerVoltages(settings);
            // The duration comes from settings.CameraReadoutTime, not from the ReadoutTime
            // property. With CameraReadoutTime 11, readoutTime is 22000 and readoutAcquisitionTime
            // is 11000. A value of 0 makes every ramp rate a double division by zero, which gives
            // infinity or NaN rather than an exception.
            int readoutTime = settings.CameraReadoutTime * 2 * 1000;
            int readoutAcquisitionTime = settings.CameraReadoutTime * 1000;
            var command = driver.GetNewAcquisitionCommand(readoutTime + 5);

            // Scanner1:

            var scanner1Commands = new List<AcquisitionAOCommand>();
            // The returned voltage is stored back. The acquisition command starts this scanner at
            // its illumination voltage without ramping, so it needs the scanner to already be
            // there.
            Scanner1PositionV = ProgramStoppedScannerReadout(scanner1Commands, readoutTime, Scanner1PositionV, Scanner1Illum1V, Scanner1Illum2V);
            command.ProgramAOChannel(settings.Scanner1AO, scanner1Commands);

            // Scanner2:

            var scanner2Commands = new List<AcquisitionAOCommand>();
            // The two conditions are mutually exclusive and together cover every flag combination.
            // Illumination 1 enabled, or both disabled, goes to the illumination 1 start; only
            // illumination 2 enabled goes to its own start. Each branch is a ramp over readoutTime
            // whose rate, deltaV / readoutTime, lands exactly on the target, followed by a 5-long
            // hold.
            if (Illumin1Enable || (!Illumin1Enable && !Illumin2Enable))
            {
                double deltaV = Scanner2Illum1StartV - Scanner2PositionV;
                scanner2Commands.Add(new AcquisitionAOCommand(readoutTime, Scanner2PositionV, deltaV / readoutTime));
                scanner2Commands.Add(new AcquisitionAOCommand(5, Scanner2Illum1StartV, 0));
                Scanner2PositionV = Scanner2Illum1StartV;
            }
            if (!Illumin1Enable && Illumin2Enable)
            {
                double deltaV = Scanner2Illum2StartV - Scanner2PositionV;
                scanner2Commands.Add(new AcquisitionAOCommand(readoutTime, Scanner2PositionV, deltaV / readoutTime));
                scanner2Commands.Add(new AcquisitionAOCommand(5, Scanner2Illum2StartV, 0));
                Scanner2PositionV = Scanner2Illum2StartV;
            }
            command.ProgramAOChannel(settings.Scanner2AO, scanner2Commands);

            //Scanner 3

            var scanner3Commands = new List<AcquisitionAOCommand>();
            Scanner3PositionV = ProgramStoppedScannerReadout(scanner3Commands, readoutTime, Scanner3PositionV, Scanner3Illum1V, Scanner3Illum2V);
            command.ProgramAOChannel(settings.Scanner3AO, scanner3Commands);

            // Scanner 4

            var scanner4Commands = new List<AcquisitionAOCommand>();
            Scanner4PositionV = ProgramStoppedScannerReadout(scanner4Commands, readoutTime, Scanner4PositionV, Scanner4Illum1V, Scanner4Illum2V);
            command.ProgramAOChannel(settings.Scanner4AO, scanner4Commands);

            // Illuminations:

            foreach (var kvp in IlluminIntensities)
            {
                // A key missing from either channel map is skipped: it produces no output and
                // raises no error.
                if (settings.IlluminDOChannels.ContainsKey(kvp.Key) && settings.IlluminAOChannels.ContainsKey(kvp.Key))
                {
                    int illuminDOChannel = settings.IlluminDOChannels[kvp.Key];
                    int illuminAOChannel = settings.IlluminAOChannels[kvp.Key];
                    var illuminDOCommands = new List<AcquisitionDOCommand>();
                    // During readout, every illumination is held off for the full readoutTime + 5
                    // regardless of its intensity.
                    illuminDOCommands.Add(new AcquisitionDOCommand(readoutTime + 5, 0));
                    command.ProgramDOChannel(illuminDOChannel, illuminDOCommands);
                    var illuminAOCommands = new List<AcquisitionAOCommand>();
                    illuminAOCommands.Add(new AcquisitionAOCommand(readoutTime + 5, 0, 0));
                    command.ProgramAOChannel(illuminAOChannel, illuminAOCommands);
                }
            }

            // Camera 1 DO:

            var camera1DOCommand = new List<AcquisitionDOCommand>();
            // The line is low for the first half, then high (if enabled) for the rest. For
            // example, 11000 + 11005 = 22005, which equals readoutTime + 5.
            camera1DOCommand.Add(new AcquisitionDOCommand(readoutAcquisitionTime, 0));
            if (Camera1Enabled) camera1DOCommand.Add(new AcquisitionDOCommand(readoutAcquisitionTime + 5, 1));
            else camera1DOCommand.Add(new AcquisitionDOCommand(readoutAcquisitionTime + 5, 0));
            command.ProgramDOChannel(settings.Camera1DOChannel, camera1DOCommand);

            // Camera 2 DO:

            var camera2DOCommand = new List<AcquisitionDOCommand>();
            camera2DOCommand.Add(new AcquisitionDOCommand(readoutAcquisitionTime, 0));
            if (Camera2Enabled) camera2DOCommand.Add(new AcquisitionDOCommand(readoutAcquisitionTime + 5, 1));
            else camera2DOCommand.Add(new AcquisitionDOCommand(readoutAcquisitionTime + 5, 0));
            command.ProgramDOChannel(settings.Camera2DOChannel, camera2DOCommand);

            // Frame:

            var frameDOCommand = new List<AcquisitionDOCommand>();
            // The frame line stays high through the readout ramp and drops for the final 5. Every
            // builder here ends its frame channel with that same low pulse.
            frameDOCommand.Add(new AcquisitionDOCommand(readoutTime, 1));
            frameDOCommand.Add(new AcquisitionDOCommand(5, 0));
            command.ProgramDOChannel(settings.FrameDOChannel, frameDOCommand);

            return command;
        }

        /// <summary>
        /// Builds one exposure. The stopped scanners hold, or step between, their illumination
        /// voltages, and scanner 2 sweeps across ScanRange. Illuminations fire when their intensity
        /// is nonzero, and the frame line and enabled cameras stay high. With both illuminations
        /// enabled, the exposure is split into two halves separated by a 5000 gap, during which the
        /// scanners move from the illumination 1 voltages to the illumination 2 voltages.
        /// </summary>
        public AcquisitionCommand CalculateAcquisitionCommand(IAcquisitionControllerDriver driver, DeviceSettings settings)
        {
            CalculateScannerVoltages(settings);
            // ExposureTime 100 gives 100000. Any multiple of 1000 is even, so exposureTime / 2
            // splits it exactly, and two halves plus the gap add up to the requested command
            // length.
            int exposureTime = ExposureTime * 1000;
            int interIlluminationTime = 5000;

            int cameraCycle;
            // cameraCycle is how long the camera lines stay high. When both illuminations are
            // enabled, the gap between them counts as part of it.
            if (Illumin1Enable && Illumin2Enable) cameraCycle = exposureTime + interIlluminationTime;
            else cameraCycle = exposureTime;

            AcquisitionCommand command;
            if (Illumin1Enable && Illumin2Enable) command = driver.GetNewAcquisitionCommand(exposureTime + interIlluminationTime + 5);
            else command = driver.GetNewAcquisitionCommand(exposureTime + 5);

            // Scanner1:

            var scanner1Commands = new List<AcquisitionAOCommand>();
            // The helper's first segment starts at the illumination voltage rather than at
            // positionV. It therefore relies on the readout command having already moved the
            // scanner there.
            Scanner1PositionV = ProgramStoppedScannerAcquisition(scanner1Commands, exposureTime, interIlluminationTime, Scanner1PositionV, Scanner1Illum1V, Scanner1Illum2V);
            command.ProgramAOChannel(settings.Scanner1AO, scanner1Commands);

            // Scanner2:

            var scanner2Commands = new List<AcquisitionAOCommand>();
            // Illumination 1 sweeps from its Start up by Range, and illumination 2 sweeps from its
            // Start down by Range. The rate is range over duration, so each sweep ends on End. For
            // example, ScanRange 10, Scanner2Factor 0.1 and no offsets move illumination 1 from
            // -0.5 V to 0.5 V over 100000.
            if (Illumin1Enable && !Illumin2Enable)
            {
                scanner2Commands.Add(new AcquisitionAOCommand(exposureTime, Scanner2Illum1StartV, Scanner2Illum1RangeV / exposureTime));
                Scanner2PositionV = Scanner2Illum1EndV;
            }
            if (!Illumin1Enable && Illumin2Enable)
            {
                scanner2Commands.Add(new AcquisitionAOCommand(exposureTime, Scanner2Illum2StartV, -1 * Scanner2Illum2RangeV / exposureTime));
                Scanner2PositionV = Scanner2Illum2EndV;
            }
            // With both enabled, each sweep covers the full range in half the exposure, at twice
            // the rate. The gap ramps from illumination 1's End to illumination 2's Start, so the
            // output has no jump.
            if (Illumin1Enable && Illumin2Enable)
            {
                scanner2Commands.Add(new AcquisitionAOCommand(exposureTime / 2, Scanner2Illum1StartV, Scanner2Illum1RangeV / (exposureTime / 2)));
                double deltaV = Scanner2Illum2StartV - Scanner2Illum1EndV;
                scanner2Commands.Add(new AcquisitionAOCommand(interIlluminationTime, Scanner2Illum1EndV, deltaV / interIlluminationTime));
                scanner2Commands.Add(new AcquisitionAOCommand(exposureTime / 2, Scanner2Illum2StartV, -1 * Scanner2Illum2RangeV / (exposureTime / 2)));
                Scanner2PositionV = Scanner2Illum2EndV;
            }
            // With no illumination enabled, scanner 2 holds at the illumination 1 start, which is
            // where the readout command left it.
            if (!Illumin1Enable && !Illumin2Enable)
            {
                scanner2Commands.Add(new AcquisitionAOCommand(exposureTime, Scanner2Illum1StartV, 0));
                Scanner2PositionV = Scanner2Illum1StartV;
            }
            // This trailing 5-long hold at the final voltage brings the channel to the same total
            // length as every other channel.
            scanner2Commands.Add(new AcquisitionAOCommand(5, Scanner2PositionV, 0));
            command.ProgramAOChannel(settings.Scanner2AO, scanner2Commands);

            // Scanner3:

            var scanner3Commands = new List<AcquisitionAOCommand>();
            Scanner3PositionV = ProgramStoppedScannerAcquisition(scanner3Commands, exposureTime, interIlluminationTime, Scanner3PositionV, Scanner3Illum1V, Scanner3Illum2V);
            command.ProgramAOChannel(settings.Scanner3AO, scanner3Commands);

            // Scanner4:

            var scanner4Commands = new List<AcquisitionAOCommand>();
            Scanner4PositionV = ProgramStoppedScannerAcquisition(scanner4Commands, exposureTime, interIlluminationTime, Scanner4PositionV, Scanner4Illum1V, Scanner4Illum2V);
            command.ProgramAOChannel(settings.Scanner4AO, scanner4Commands);

            // Illuminations:

            foreach (var kvp in IlluminIntensities)
            {
                if (settings.IlluminDOChannels.ContainsKey(kvp.Key) && settings.IlluminAOChannels.ContainsKey(kvp.Key))
                {
                    int illuminDOChannel = settings.IlluminDOChannels[kvp.Key];
                    int illuminAOChannel = settings.IlluminAOChannels[kvp.Key];

                    // Each listed output is high during exposure if its intensity is nonzero, and
                    // low in the gap and in the trailing 5. With both illuminations enabled, the
                    // same output pulses in both halves; it is not assigned to one illumination.
                    if ((Illumin1Enable && !Illumin2Enable) || (!Illumin1Enable && Illumin2Enable))
                    {
                        var illuminDOCommands = new List<AcquisitionDOCommand>();
                        byte dOValue = kvp.Value == 0 ? (byte)0 : (byte)1;
                        illuminDOCommands.Add(new AcquisitionDOCommand(exposureTime, dOValue));
                        illuminDOCommands.Add(new AcquisitionDOCommand(5, 0));
                        command.ProgramDOChannel(illuminDOChannel, illuminDOCommands);
                    }
                    else if (Illumin1Enable && Illumin2Enable)
                    {
                        var illuminDOCommands = new List<AcquisitionDOCommand>();
                        byte dOValue = kvp.Value == 0 ? (byte)0 : (byte)1;
                        illuminDOCommands.Add(new AcquisitionDOCommand(exposureTime / 2, dOValue));
                        illuminDOCommands.Add(new AcquisitionDOCommand(interIlluminationTime, 0));
                        illuminDOCommands.Add(new AcquisitionDOCommand(exposureTime / 2, dOValue));
                        illuminDOCommands.Add(new AcquisitionDOCommand(5, 0));
                        command.ProgramDOChannel(illuminDOChannel, illuminDOCommands);
                    }
                    else
                    {
                        var illuminDOCommands = new List<AcquisitionDOCommand>();
                        illuminDOCommands.Add(new AcquisitionDOCommand(exposureTime + 5, 0));
                        command.ProgramDOChannel(illuminDOChannel, illuminDOCommands);
                    }

                    if (Illumin1Enable || Illumin2Enable)
                    {
                        var illuminAOCommands = new List<AcquisitionAOCommand>();
                        // Intensity is a percent of settings.IlluminAOMaxVoltage, so 50 with a 5 V
                        // maximum gives 2.5 V. The level is held through the gap while the DO line
                        // is low, then returns to 0 for the trailing 5.
                        double voltage = (kvp.Value / 100) * settings.IlluminAOMaxVoltage;
                        illuminAOCommands.Add(new AcquisitionAOCommand(exposureTime, voltage, 0));
                        if (Illumin1Enable && Illumin2Enable)
                            illuminAOCommands.Add(new AcquisitionAOCommand(interIlluminationTime, voltage, 0));
                        illuminAOCommands.Add(new AcquisitionAOCommand(5, 0, 0));
                        command.ProgramAOChannel(illuminAOChannel, illuminAOCommands);
                    }
                    else
                    {
                        // With neither illumination enabled, the AO output stays at 0 for the
                        // whole command.
                        var illuminAOCommands = new List<AcquisitionAOCommand>();
                        illuminAOCommands.Add(new AcquisitionAOCommand(exposureTime + 5, 0, 0));
                        command.ProgramAOChannel(illuminAOChannel, illuminAOCommands);
                    }
                }
            }

            // Camera 1 DO:

            var camera1DOCommands = new List<AcquisitionDOCommand>();
            // The camera line is high for cameraCycle when enabled, then low for the trailing 5.
            if (Camera1Enabled) camera1DOCommands.Add(new AcquisitionDOCommand(cameraCycle, 1));
            else camera1DOCommands.Add(new AcquisitionDOCommand(cameraCycle, 0));
            camera1DOCommands.Add(new AcquisitionDOCommand(5, 0));
            command.ProgramDOChannel(settings.Camera1DOChannel, camera1DOCommands);

            // Camera 2 DO:

            var camera2DOCommands = new List<AcquisitionDOCommand>();
            if (Camera2Enabled) camera2DOCommands.Add(new AcquisitionDOCommand(cameraCycle, 1));
            else camera2DOCommands.Add(new AcquisitionDOCommand(cameraCycle, 0));
            camera2DOCommands.Add(new AcquisitionDOCommand(5, 0));
            command.ProgramDOChannel(settings.Camera2DOChannel, camera2DOCommands);

            // Frame:

            var frameDOCommands = new List<AcquisitionDOCommand>();
            frameDOCommands.Add(new AcquisitionDOCommand(exposureTime, 1));
            // The gap segment keeps the frame line high, so both halves fall inside one frame.
            if (Illumin1Enable && Illumin2Enable) frameDOCommands.Add(new AcquisitionDOCommand(interIlluminationTime, 1));
            frameDOCommands.Add(new AcquisitionDOCommand(5, 0));
            command.ProgramDOChannel(settings.FrameDOChannel, frameDOCommands);

            return command;
        }

        /// <summary>
        /// Turns the alignment properties into scanner targets. Each target starts from its offset,
        /// adds translation times the matching scanner factor, and adds rotation times the factor
        /// of the rotating scanner. Scanner 1 gets the same RotationZ term as scanner 4. Both
        /// command builders call this first, because the stopped-scanner helpers read the fields it
        /// writes.
        /// </summary>
        private void CalculateScannerVoltages(DeviceSettings settings)
        {
            Scanner1Illum1V = Illumin1Scanner1Offset;
            Scanner1Illum2V = Illumin2Scanner1Offset;
            Scanner2Illum1StartV = Illumin1Scanner2Offset;
            Scanner2Illum2StartV = Illumin2Scanner2Offset;
            Scanner3Illum1V = Illumin1Scanner3Offset;
            Scanner3Illum2V = Illumin2Scanner3Offset;
            Scanner4Illum1V = Illumin1Scanner4Offset;
            Scanner4Illum2V = Illumin2Scanner4Offset;

            // Scanner 1: Illum1: +, Illum2: -
            Scanner1Illum1V += Illumin1TranslationZ * settings.Scanner1Factor + Illumin1RotationZ * settings.Scanner4Factor;
            // For illumination 2 the rotation term is subtracted, just as it is on scanner 4.
            Scanner1Illum2V += Illumin2TranslationZ * settings.Scanner1Factor + -1 * Illumin2RotationZ * settings.Scanner4Factor;

            // Scanner 2: Illum1: -,-, Illum2: -,+
            Scanner2Illum1RangeV = ScanRange * settings.Scanner2Factor;
            // Start is shifted down by half the range, so the illumination 1 sweep is centered on
            // the offset plus the translation and rotation terms. Illumination 2 starts half a
            // range above its center, and its End subtracts the range, which gives the downward
            // sweep.
            Scanner2Illum1StartV += -1 * Illumin1TranslationX * settings.Scanner2Factor + -1 * Illumin1RotationX * settings.Scanner3Factor - Scanner2Illum1RangeV / 2;
            Scanner2Illum1EndV = Scanner2Illum1StartV + Scanner2Illum1RangeV;
            Scanner2Illum2RangeV = Scanner2Illum1RangeV;
            // Here RotationX is added for illumination 2, although scanner 3 subtracts it for the
            // same illumination.
            Scanner2Illum2StartV += -1 * Illumin2TranslationX * settings.Scanner2Factor + Illumin2RotationX * settings.Scanner3Factor + Scanner2Illum1RangeV / 2;
            Scanner2Illum2EndV = Scanner2Illum2StartV - Scanner2Illum1RangeV;

            // Scanner 3: Illum1: -, Illum2: -
            Scanner3Illum1V += -1 * Illumin1RotationX * settings.Scanner3Factor;
            Scanner3Illum2V += -1 * Illumin2RotationX * settings.Scanner3Factor;

            // Scanner 4: Illum1: +, Illum2: -
            Scanner4Illum1V += Illumin1RotationZ * settings.Scanner4Factor;
            Scanner4Illum2V += -1 * Illumin2RotationZ * settings.Scanner4Factor;
        }

        /// <summary>
        /// Readout helper for a scanner that holds still during exposure. It ramps from positionV
        /// to the voltage of the first enabled illumination over readoutTime, holds that voltage
        /// for 5, and returns it as the new stored position. With neither illumination enabled, it
        /// holds positionV for readoutTime + 5. For example, positionV 0.2 and illum1V 1.0 over
        /// 22000 give a rate of 0.8 / 22000 per step.
        /// </summary>
        private double ProgramStoppedScannerReadout(List<AcquisitionAOCommand> scannerCommands, int readoutTime, double positionV, double illum1V, double illum2V)
        {
            if (Illumin1Enable)
            {
                double deltaV = illum1V - positionV;
                scannerCommands.Add(new AcquisitionAOCommand(readoutTime, positionV, deltaV / readoutTime));
                scannerCommands.Add(new AcquisitionAOCommand(5, illum1V, 0));
                return illum1V;
            }
            else if (!Illumin1Enable && Illumin2Enable)
            {
                double deltaV = illum2V - positionV;
                scannerCommands.Add(new AcquisitionAOCommand(readoutTime, positionV, deltaV / readoutTime));
                scannerCommands.Add(new AcquisitionAOCommand(5, illum2V, 0));
                return illum2V;
            }
            else
            {
                scannerCommands.Add(new AcquisitionAOCommand(readoutTime + 5, positionV, 0));
                return positionV;
            }
        }

        /// <summary>
        /// Acquisition helper. With both illuminations, it holds illum1V for half the exposure,
        /// ramps to illum2V during the gap, then holds illum2V for the rest plus the trailing 5.
        /// With one illumination, it holds that voltage throughout. The returned value is where the
        /// next readout ramp starts, so after a dual exposure the readout moves the scanner from
        /// illum2V back to illum1V.
        /// </summary>
        private double ProgramStoppedScannerAcquisition(List<AcquisitionAOCommand> scannerCommands, int exposureTime, int interIlluminationTime, double positionV, double illum1V, double illum2V)
        {
            if (Illumin1Enable && Illumin2Enable)
            {
                scannerCommands.Add(new AcquisitionAOCommand(exposureTime / 2, illum1V, 0));
                double deltaV = illum2V - illum1V;
                scannerCommands.Add(new AcquisitionAOCommand(interIlluminationTime, illum1V, deltaV / interIlluminationTime));
                scannerCommands.Add(new AcquisitionAOCommand(exposureTime / 2 + 5, illum2V, 0));
                return illum2V;
            }
            else if (Illumin1Enable && !Illumin2Enable)
            {
                scannerCommands.Add(new AcquisitionAOCommand(exposureTime + 5, illum1V, 0));
                return illum1V;
            }
            else if (!Illumin1Enable && Illumin2Enable)
            {
                scannerCommands.Add(new AcquisitionAOCommand(exposureTime + 5, illum2V, 0));
                return illum2V;
            }
            else
            {
                scannerCommands.Add(new AcquisitionAOCommand(exposureTime + 5, positionV, 0));
                return positionV;
            }
        }

        /// <summary>
        /// Prepares photomanipulation. It opens the shutter and moves all four scanners from their
        /// stored positions to the start of the region over 270000. It then holds them for 30000
        /// with camera 2 enabled, for a total of 300000. The stored positions are updated, and
        /// CalculatePhotomanipulateCommand's sweeps begin at exactly these start voltages.
        /// </summary>
        public AcquisitionCommand CalculatePhotomanStartCommand(IAcquisitionControllerDriver driver, DeviceSettings settings)
        {
            int startTime = 270000;
            int endTime = 30000;

            double photomanWidthV = 0;
            double photomanHeightV = 0;

            // Any region type other than Line leaves the extent at zero, so the mirrors park
            // on the offsets. At 0° rotation, photomanWidthV is 0 and photomanHeightV is
            // PhotomanWidth × PhotomanScannerFactor.
            if (PhotomanRegionType == PhotomanRegionType.Line)
            {
                photomanWidthV = PhotomanWidth * settings.PhotomanScannerFactor * Math.Sin(PhotomanRotation * Math.PI / 180);
                photomanHeightV = PhotomanWidth * settings.PhotomanScannerFactor * Math.Cos(PhotomanRotation * Math.PI / 180);
            }

            var command = driver.GetNewAcquisitionCommand(startTime + endTime);

            // Photomanipulation Shutter DO

            var photomanipulationShutterDO = new List<AcquisitionDOCommand>();
            // The shutter stays high for the whole command, through both the move and the hold.
            photomanipulationShutterDO.Add(new AcquisitionDOCommand(startTime + endTime, 1));
            command.ProgramDOChannel(settings.PhotomanShutterDO, photomanipulationShutterDO);

            // Scanner1:

            var scanner1Commands = new List<AcquisitionAOCommand>();
            // The start of the line on scanner 1 is half the extent below the offset. The rate
            // deltaV_1 / startTime lands there at the end of the 270000 move.
            double newScanner1PositionV = PhotomanScanner1Offset - photomanWidthV / 2;
            double deltaV_1 = newScanner1PositionV - Scanner1PositionV;
            scanner1Commands.Add(new AcquisitionAOCommand(startTime, Scanner1PositionV, deltaV_1 / startTime));
            Scanner1PositionV = newScanner1PositionV;
            scanner1Commands.Add(new AcquisitionAOCommand(endTime, newScanner1PositionV, 0));
            command.ProgramAOChannel(settings.Scanner1AO, scanner1Commands);

            // Scanner2:

            var scanner2Commands = new List<AcquisitionAOCommand>();
            double newScanner2PositionV = PhotomanScanner2Offset - photomanHeightV / 2;
            double deltaV_2 = newScanner2PositionV - Scanner2PositionV;
            scanner2Commands.Add(new AcquisitionAOCommand(startTime, Scanner2PositionV, deltaV_2 / startTime));
            Scanner2PositionV = newScanner2PositionV;
            scanner2Commands.Add(new AcquisitionAOCommand(endTime, newScanner2PositionV, 0));
            command.ProgramAOChannel(settings.Scanner2AO, scanner2Commands);

            //Scanner 3

            var scanner3Commands = new List<AcquisitionAOCommand>();
            // Scanners 3 and 4 have no extent component and only move to their photomanipulation
            // offsets.
            double deltaV_3 = PhotomanScanner3Offset - Scanner3PositionV;
            scanner3Commands.Add(new AcquisitionAOCommand(startTime, Scanner3PositionV, deltaV_3 / startTime));
            Scanner3PositionV = PhotomanScanner3Offset;
            scanner3Commands.Add(new AcquisitionAOCommand(endTime, PhotomanScanner3Offset, 0));
            command.ProgramAOChannel(settings.Scanner3AO, scanner3Commands);

            // Scanner 4

            var scanner4Commands = new List<AcquisitionAOCommand>();
            double deltaV_4 = PhotomanScanner4Offset - Scanner4PositionV;
            scanner4Commands.Add(new AcquisitionAOCommand(startTime, Scanner4PositionV, deltaV_4 / startTime));
            Scanner4PositionV = PhotomanScanner4Offset;
            scanner4Commands.Add(new AcquisitionAOCommand(endTime, PhotomanScanner4Offset, 0));
            command.ProgramAOChannel(settings.Scanner4AO, scanner4Commands);

            // Camera2 control

            var camera2DOCommand = new List<AcquisitionDOCommand>();
            // Camera 2 stays low while the scanners move and goes high for the final 30000 hold.
            camera2DOCommand.Add(new AcquisitionDOCommand(startTime, 0));
            camera2DOCommand.Add(new AcquisitionDOCommand(endTime, 1));
            command.ProgramDOChannel(settings.Camera2DOChannel, camera2DOCommand);

            // Frame

            var frameDOCommand = new List<AcquisitionDOCommand>();
            // The frame line covers everything except the trailing 5, so the two segments add up
            // to 300000.
            frameDOCommand.Add(new AcquisitionDOCommand(startTime + endTime - 5, 1));
            frameDOCommand.Add(new AcquisitionDOCommand(5, 0));
            command.ProgramDOChannel(settings.FrameDOChannel, frameDOCommand);

            return command;
        }

        /// <summary>
        /// Runs one pass of exposureTime + interIlluminationTime. Scanners 1 and 2 sweep the line
        /// end to end during exposure with the light on, sweep back during the 10000 gap with the
        /// light off, and finish at the start. Consecutive calls therefore repeat without a jump.
        /// Scanners 3 and 4 hold their offsets. The light comes either from the internal
        /// illuminations in PhotomanIntensities or from the external source.
        /// </summary>
        public AcquisitionCommand CalculatePhotomanipulateCommand(IAcquisitionControllerDriver driver, DeviceSettings settings)
        {
            int exposureTime = PhotomanExposureTime * 1000;
            int interIlluminationTime = 10000;

            double photomanWidthV = 0;
            double photomanHeightV = 0;

            // For example, PhotomanWidth 10, PhotomanScannerFactor 0.2 and rotation 30° give a 2 V
            // line. This splits into photomanWidthV = 1 on scanner 1 and photomanHeightV ≈ 1.732
            // on scanner 2.
            if (PhotomanRegionType == PhotomanRegionType.Line)
            {
                photomanWidthV = PhotomanWidth * settings.PhotomanScannerFactor * Math.Sin(PhotomanRotation * Math.PI / 180);
                photomanHeightV = PhotomanWidth * settings.PhotomanScannerFactor * Math.Cos(PhotomanRotation * Math.PI / 180);
            }

            var command = driver.GetNewAcquisitionCommand(exposureTime + interIlluminationTime);

            // Photomanipulation Shutter DO

            var photomanipulationShutterDO = new List<AcquisitionDOCommand>();
            photomanipulationShutterDO.Add(new AcquisitionDOCommand(exposureTime, 1));
            photomanipulationShutterDO.Add(new AcquisitionDOCommand(interIlluminationTime, 1));
            command.ProgramDOChannel(settings.PhotomanShutterDO, photomanipulationShutterDO);

            // Scanner1:

            var scanner1Commands = new List<AcquisitionAOCommand>();
            double v1 = PhotomanScanner1Offset - photomanWidthV / 2;
            double v2 = PhotomanScanner1Offset + photomanWidthV / 2;
            double deltaV = v2 - v1;

            scanner1Commands.Add(new AcquisitionAOCommand(exposureTime, v1, deltaV / exposureTime));
            // The return sweep takes interIlluminationTime - 5 at the reversed rate, then holds v1
            // for 5. The channel totals exposureTime + interIlluminationTime and ends where the
            // next pass begins.
            scanner1Commands.Add(new AcquisitionAOCommand(interIlluminationTime - 5, v2, -deltaV / (interIlluminationTime - 5)));
            scanner1Commands.Add(new AcquisitionAOCommand(5, v1, 0));

            // The stored position is the line start, where this channel ends, so the stop command
            // ramps home from there.
            Scanner1PositionV = v1;

            command.ProgramAOChannel(settings.Scanner1AO, scanner1Commands);

            // Scanner2:

            var scanner2Commands = new List<AcquisitionAOCommand>();
            v1 = PhotomanScanner2Offset - photomanHeightV / 2;
            v2 = PhotomanScanner2Offset + photomanHeightV / 2;
            deltaV = v2 - v1;

            scanner2Commands.Add(new AcquisitionAOCommand(exposureTime, v1, deltaV / exposureTime));
            scanner2Commands.Add(new AcquisitionAOCommand(interIlluminationTime - 5, v2, -deltaV / (interIlluminationTime - 5)));
            scanner2Commands.Add(new AcquisitionAOCommand(5, v1, 0));

            Scanner2PositionV = v1;

            command.ProgramAOChannel(settings.Scanner2AO, scanner2Commands);

            //Scanner 3

            var scanner3Commands = new List<AcquisitionAOCommand>();
            scanner3Commands.Add(new AcquisitionAOCommand(exposureTime + interIlluminationTime, PhotomanScanner3Offset, 0));

            Scanner3PositionV = PhotomanScanner3Offset;

            command.ProgramAOChannel(settings.Scanner3AO, scanner3Commands);

            // Scanner 4

            var scanner4Commands = new List<AcquisitionAOCommand>();
            scanner4Commands.Add(new AcquisitionAOCommand(exposureTime + interIlluminationTime, PhotomanScanner4Offset, 0));

            Scanner4PositionV = PhotomanScanner4Offset;

            command.ProgramAOChannel(settings.Scanner4AO, scanner4Commands);

            // Illuminations:

            if (PhotomanInternal)
            {
                // Only keys present in both channel maps get output. An intensity of 0 keeps the
                // DO line low, and the same formula gives 0 V on the AO output.
                foreach (var kvp in PhotomanIntensities)
                {
                    if (settings.IlluminDOChannels.ContainsKey(kvp.Key) && settings.IlluminAOChannels.ContainsKey(kvp.Key))
                    {
                        int illuminDOChannel = settings.IlluminDOChannels[kvp.Key];
                        int illuminAOChannel = settings.IlluminAOChannels[kvp.Key];

                        var illuminDOCommands = new List<AcquisitionDOCommand>();
                        byte dOValue = kvp.Value == 0 ? (byte)0 : (byte)1;
                        illuminDOCommands.Add(new AcquisitionDOCommand(exposureTime, dOValue));
                        illuminDOCommands.Add(new AcquisitionDOCommand(interIlluminationTime, 0));
                        command.ProgramDOChannel(illuminDOChannel, illuminDOCommands);

                        var illuminAOCommands = new List<AcquisitionAOCommand>();
                        double voltage = (kvp.Value / 100) * settings.IlluminAOMaxVoltage;
                        illuminAOCommands.Add(new AcquisitionAOCommand(exposureTime, voltage, 0));
                        illuminAOCommands.Add(new AcquisitionAOCommand(interIlluminationTime, 0, 0));
                        command.ProgramAOChannel(illuminAOChannel, illuminAOCommands);
                    }
                }
            }
            else
            {
                var externalDOCommands = new List<AcquisitionDOCommand>();
                externalDOCommands.Add(new AcquisitionDOCommand(exposureTime, 1));
                externalDOCommands.Add(new AcquisitionDOCommand(interIlluminationTime, 0));
                command.ProgramDOChannel(settings.PhotomanExternalDO, externalDOCommands);

                var externalAOCommands = new List<AcquisitionAOCommand>();

                int minIndex = 0;
                int maxIndex = 0;
                // Calibration lookup. With percentages in ascending order, minIndex ends on the
                // last entry not above the target and maxIndex on the first entry not below it. A
                // target above every entry leaves both on the last entry. A target below every
                // entry, or an empty table, leaves both at 0. An exact match leaves both on the
                // matching entry.
                for (int i = 0; i < settings.PhotomanExternalPercentage.Count; i++)
                {
                    if (settings.PhotomanExternalPercentage[i] <= PhotomanIntensityExternal)
                    {
                        minIndex = i;
                        maxIndex = i;
                    }
                    if (settings.PhotomanExternalPercentage[i] >= PhotomanIntensityExternal)
                    {
                        maxIndex = i;
                        break;
                    }
                }

                double voltage;
                // Interpolates linearly between the two neighbouring points. For example,
                // percentages 0, 50, 100 with voltages 0, 2, 5 and a target of 75 give minIndex 1
                // and maxIndex 2. The voltage is (75 - 50) / (100 - 50) × (5 - 2) + 2 = 3.5.
                if (minIndex == maxIndex)
                    voltage = settings.PhotomanExternalVoltage[minIndex];
                else
                    voltage = ((PhotomanIntensityExternal - settings.PhotomanExternalPercentage[minIndex]) / (settings.PhotomanExternalPercentage[maxIndex] - settings.PhotomanExternalPercentage[minIndex])) *
                        (settings.PhotomanExternalVoltage[maxIndex] - settings.PhotomanExternalVoltage[minIndex]) + settings.PhotomanExternalVoltage[minIndex];

                externalAOCommands.Add(new AcquisitionAOCommand(exposureTime, voltage, 0));
                externalAOCommands.Add(new AcquisitionAOCommand(interIlluminationTime, 0, 0));
                command.ProgramAOChannel(settings.PhotomanExternalAO, externalAOCommands);
            }

            // Camera2 control

            var camera2DOCommand = new List<AcquisitionDOCommand>();
            // Camera 2 stays high for the whole pass, including the gap.
            camera2DOCommand.Add(new AcquisitionDOCommand(exposureTime, 1));
            camera2DOCommand.Add(new AcquisitionDOCommand(interIlluminationTime, 1));
            command.ProgramDOChannel(settings.Camera2DOChannel, camera2DOCommand);

            // Frame
            var frameDOCommand = new List<AcquisitionDOCommand>();
            frameDOCommand.Add(new AcquisitionDOCommand(exposureTime + interIlluminationTime - 5, 1));
            frameDOCommand.Add(new AcquisitionDOCommand(5, 0));
            command.ProgramDOChannel(settings.FrameDOChannel, frameDOCommand);

            return command;
        }

        /// <summary>
        /// Ends photomanipulation. It closes the shutter, ramps all four scanners from their stored
        /// positions to 0 V over 50000, and holds camera 2 low. The stored positions are reset to
        /// 0, so the next readout ramps from 0 to the illumination voltages.
        /// </summary>
        public AcquisitionCommand CalculatePhotomanStopCommand(IAcquisitionControllerDriver driver, DeviceSettings settings)
        {
            int resetTime = 50000;
            var command = driver.GetNewAcquisitionCommand(resetTime);

            // Photomanipulation Shutter DO

            var photomanipulationShutterDO = new List<AcquisitionDOCommand>();
            photomanipulationShutterDO.Add(new AcquisitionDOCommand(resetTime, 0));
            command.ProgramDOChannel(settings.PhotomanShutterDO, photomanipulationShutterDO);

            // Scanner1:

            var scanner1Commands = new List<AcquisitionAOCommand>();
            // A single segment per scanner: the rate -position / resetTime brings the output to
            // exactly 0. A scanner already at 0 gets a rate of 0.
            double deltaV_1 = 0 - Scanner1PositionV;
            scanner1Commands.Add(new AcquisitionAOCommand(resetTime, Scanner1PositionV, deltaV_1 / resetTime));
            Scanner1PositionV = 0;
            command.ProgramAOChannel(settings.Scanner1AO, scanner1Commands);

            // Scanner2:

            var scanner2Commands = new List<AcquisitionAOCommand>();
            double deltaV_2 = 0 - Scanner2PositionV;
            scanner2Commands.Add(new AcquisitionAOCommand(resetTime, Scanner2PositionV, deltaV_2 / resetTime));
            Scanner2PositionV = 0;
            command.ProgramAOChannel(settings.Scanner2AO, scanner2Commands);

            //Scanner 3

            var scanner3Commands = new List<AcquisitionAOCommand>();
            double deltaV_3 = 0 - Scanner3PositionV;
            scanner3Commands.Add(new AcquisitionAOCommand(resetTime, Scanner3PositionV, deltaV_3 / resetTime));
            Scanner3PositionV = 0;
            command.ProgramAOChannel(settings.Scanner3AO, scanner3Commands);

            // Scanner 4

            var scanner4Commands = new List<AcquisitionAOCommand>();
            double deltaV_4 = 0 - Scanner4PositionV;
            scanner4Commands.Add(new AcquisitionAOCommand(resetTime, Scanner4PositionV, deltaV_4 / resetTime));
            Scanner4PositionV = 0;
            command.ProgramAOChannel(settings.Scanner4AO, scanner4Commands);

            // Camera2 control

            var camera2DOCommand = new List<AcquisitionDOCommand>();
            camera2DOCommand.Add(new AcquisitionDOCommand(resetTime, 0));
            command.ProgramDOChannel(settings.Camera2DOChannel, camera2DOCommand);

            // Frame

            var frameDOCommand = new List<AcquisitionDOCommand>();
            // The frame line is high for all but the final 5 of the 50000.
            frameDOCommand.Add(new AcquisitionDOCommand(resetTime - 5, 1));
            frameDOCommand.Add(new AcquisitionDOCommand(5, 0));
            command.ProgramDOChannel(settings.FrameDOChannel, frameDOCommand);

            return command;
        }
    }
}
