/*
 * Computes a PID output from each measurement and clamps it to a flow between 0 and FlowFull.
 * Start sets the set point and an initial error integral, after which ValueMeasured is called once
 * per Interval with each reading. Stop clears every value, which makes Running false. The integral
 * grows only after IntegrationDelay has counted down without interruption. A reading outside the
 * integration thresholds, or a running dependent controller whose error is unknown or large,
 * restarts that countdown.
 */
using System;
using System.Linq;

namespace EnvironmentControl
{
    public class PIDController
    {
        PIDSettings pidSettings;

        /// <summary>
        /// interval is both the countdown step for the integration delay and the time step in the
        /// integral and derivative, so it must use the same unit as IntegrationDelay.
        /// </summary>
        public PIDController(PIDSettings pidSettings, int interval, PIDController dependentPIDController = null)
        {
            this.pidSettings = pidSettings;

            FlowFull = pidSettings.FlowFull;
            Kp = pidSettings.Kp;
            Ki = pidSettings.Ki;
            Kd = pidSettings.Kd;
            IntegDelaySettings = pidSettings.IntegrationDelay;

            resetIntegrationDelay = true;
            IntegDelayRemaining = IntegDelaySettings;
            Interval = interval;

            this.dependentPIDController = dependentPIDController;
        }

        bool resetIntegrationDelay;

        double? previousError;

        PIDController dependentPIDController;

        public double? CurrentValue { get; private set; }

        public double? SetValue { get; private set; }

        public double? ControlValue { get; private set; }

        public int Interval { get; private set; }

        public int IntegDelaySettings { get; private set; }

        public int IntegDelayRemaining { get; private set; }

        public double Kp { get; private set; }

        public double? E { get; private set; }

        public double? P { get; private set; }

        public double Ki { get; private set; }

        public double? EIntegral { get; private set; }

        public double? I { get; private set; }

        public double Kd { get; private set; }

        public double? EDerivative { get; private set; }

        public double? D { get; private set; }

        public double FlowFull { get; private set; }

        public double? FlowAbsolute { get; private set; }

        public double? FlowRelative { get; private set; }

        public bool Running
        {
            get
            {
                // Running depends only on SetValue, which Start sets and Stop clears.
                return SetValue != null;
            }
        }

        /// <summary>
        /// EIntegral lets a run resume from a stored error sum instead of zero. EDerivative starts
        /// at 0, so D is 0 on the first measurement, before any previous error exists.
        /// </summary>
        public void Start(double setValue, double EIntegral = 0)
        {
            resetIntegrationDelay = true;
            previousError = null;

            CurrentValue = null;
            SetValue = setValue;
            ControlValue = null;

            IntegDelayRemaining = IntegDelaySettings;
            E = null;
            P = null;
            this.EIntegral = EIntegral;
            I = null;
            EDerivative = 0;
            D = null;
            FlowAbsolute = null;
            FlowRelative = null;

        }


        public void Stop()
        {
            resetIntegrationDelay = true;
            previousError = null;

            CurrentValue = null;
            SetValue = null;
            ControlValue = null;

            IntegDelayRemaining = IntegDelaySettings;
            E = null;
            P = null;
            EIntegral = null;
            I = null;
            EDerivative = null;
            D = null;
            FlowAbsolute = null;
            FlowRelative = null;
        }

        public void ValueMeasured(double mesuredValue)
        {
            if (!Running)
            {
                throw new Exception("PID controller not started.");
            }

            // The dependent controller restarts this controller's delay while it is running and
            // its error is either unknown (no measurement yet) or beyond
            // IntegrationDependentGasErrorThreshold in either direction.
            if (dependentPIDController != null && dependentPIDController.Running && (dependentPIDController.E == null || Math.Abs((double)dependentPIDController.E) > pidSettings.IntegrationDependentGasErrorThreshold))
            {
                resetIntegrationDelay = true;
            }

            if (mesuredValue < pidSettings.IntegrationThresholdMin || mesuredValue > pidSettings.IntegrationThresholdMax)
            {
                resetIntegrationDelay = true;
            }


            // A reset reloads the full delay on this step without subtracting, so counting down
            // starts on the next call. For example, with delay 30 and interval 10, the delay reads
            // 30, 20, 10, then 0, so the integral first grows on the fourth call.
            if (resetIntegrationDelay)
            {
                IntegDelayRemaining = IntegDelaySettings;
                resetIntegrationDelay = false;
                }
            else
            {
                if (IntegDelayRemaining > Interval)
                {
                    IntegDelayRemaining = IntegDelayRemaining - Interval;
                }
                else
                {
                    IntegDelayRemaining = 0;
                }
            }


            CurrentValue = mesuredValue;
            // E is the measurement minus the set point, so a reading above the set point gives a
            // positive error. The signs of Kp, Ki and Kd decide which way the output moves.
            E = (double)CurrentValue - (double)SetValue;
            P = Kp * E;

            if (IntegDelayRemaining == 0)
            {
                // For example, E = -0.5 with Interval 10 adds -5 to the sum.
                EIntegral += (double)E * Interval; //increment error sum (integral)
            }
            I = Ki * EIntegral;

            if (previousError != null)
            {
                EDerivative = ((double)E - (double)previousError) / Interval;
            }
            previousError = E;
            D = Kd * EDerivative;

            ControlValue = P + I + D;

            // For example, with FlowFull 200, a ControlValue of 250 gives FlowAbsolute 200 and
            // FlowRelative 100, while a negative ControlValue gives 0 and 0.
            FlowAbsolute = Math.Min(Math.Max((double)ControlValue, 0), FlowFull);
            FlowRelative = (FlowAbsolute / FlowFull) * 100;


        }

        /// <summary>
        /// Unlike the flag set inside ValueMeasured, this also reloads IntegDelayRemaining
        /// immediately, so the value is already correct before the next measurement.
        /// </summary>
        public void ResetIntegrationDelay()
        {
            resetIntegrationDelay = true;
            IntegDelayRemaining = IntegDelaySettings;
        }
    }
}
