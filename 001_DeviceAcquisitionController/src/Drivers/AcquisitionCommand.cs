/*
 * Builds a timed output program for a fixed number of analogue and digital output channels. The
 * constructor gives every channel a list holding one step whose time is the whole command time T
 * and whose values are zero, so a new command is already complete. ProgramAOChannel and
 * ProgramDOChannel each replace one channel's whole list, but only when the new list's step times
 * add up to that same T. AcquisitionDOCommand and AcquisitionAOCommand are the read-only steps
 * these lists hold.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceAcquisitionController.Drivers
{
    public class AcquisitionCommand
    {
        /// <summary>
        /// Total command time, fixed at construction; every channel program must sum to exactly
        /// this value.
        /// </summary>
        int t;
        public AcquisitionCommand(int T, int aoCount, int doCount)
        {
            // Both counts must be at least one. For example, (100, 2, 3) yields two analogue lists
            // and three digital lists, each holding one step with T 100.
            if (doCount < 1)
                throw new ArgumentOutOfRangeException("doCount", "Number of digital output channels must be larget than zero.");
            if (aoCount < 1)
                throw new ArgumentOutOfRangeException("aoCount", "Number of analogue output channels must be larget than zero.");

            DO = new List<List<AcquisitionDOCommand>>();
            for (int i = 0; i < doCount; i++)
                DO.Add(new List<AcquisitionDOCommand> { new AcquisitionDOCommand(T, 0) });

            AO = new List<List<AcquisitionAOCommand>>();
            for (int i = 0; i < aoCount; i++)
                AO.Add(new List<AcquisitionAOCommand> { new AcquisitionAOCommand(T, 0, 0) });

            this.t = T;
        }

        public List<List<AcquisitionAOCommand>> AO { get; }

        public List<List<AcquisitionDOCommand>> DO { get; }

        /// <summary>
        /// Example for a command with T 100: steps of 30, 50 and 20 sum to 100 and are accepted,
        /// while 30 and 50 alone sum to 80 and throw.
        /// </summary>
        public void ProgramAOChannel(int channel, List<AcquisitionAOCommand> program)
        {
            // Sum the times and ensure it is equal to the command run time.
            if(program.Sum(x=>x.T) != t)
                throw new ArgumentException("Length of program must be equal to command length.", "program");

            // Check the corresponding channel exists.
            if(channel > (AO.Count-1))
                throw new ArgumentException("Can not program channel " + channel.ToString() + ". Available analogue channels are 0 to " + AO.Count.ToString() + ".", "program");

            // The caller's list object is stored as is, so later changes the caller makes to that
            // list also change this channel.
            AO[channel] = program;
        }

        public void ProgramDOChannel(int channel, List<AcquisitionDOCommand> program)
        {
            // Sum the times and ensure it is equal to the command run time.
            if (program.Sum(x => x.T) != t)
                throw new ArgumentException("Length of program must be equal to command length.", "program");

            // Check the corresponding channel exists.
            if (channel > (DO.Count - 1))
                throw new ArgumentException("Can not program channel " + channel.ToString() + ". Available digital channels are 0 to " + DO.Count.ToString() + ".", "program");

            DO[channel] = program;
        }
    }

    public struct AcquisitionDOCommand
    {
        public readonly int T;
        public readonly byte DO;

        public AcquisitionDOCommand(int T, byte DO)
        {
            // Only 0 and 1 are accepted; any other byte throws before the fields are set.
            if(DO != 0 && DO != 1)
                throw new ArgumentOutOfRangeException("DO", "Valude of digital output can only be 0 or 1");

            this.T = T;
            this.DO = DO;
        }
    }

    public struct AcquisitionAOCommand
    {
        public readonly int T;
        public readonly double Vo;
        public readonly double Vd;

        public AcquisitionAOCommand(int T, double Vo, double Vd)
        {
            this.T = T;
            this.Vo = Vo;
            this.Vd = Vd;
        }
    }
}
