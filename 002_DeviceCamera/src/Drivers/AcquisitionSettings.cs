using DeviceCamera.ImageData;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DeviceCamera.Drivers
{
    /// <summary>
    /// Cameraa acquisition settings.
    /// </summary>
    public class AcquisitionSettings
    {
        /// <summary>
        /// Rejects names that cannot serve as directory names: reserved device names such as CON,
        /// NUL, COM1 or LPT1 (with or without an extension), names made only of dots, names
        /// starting with a dot, and any control character, backslash, slash, colon, question mark,
        /// asterisk, quote, pipe, angle bracket or zero-width character.
        /// </summary>
        private static Regex containsInvalidCharacter = new Regex("(^(PRN|AUX|NUL|CON|COM[1-9]|LPT[1-9]|(\\.+)$)(\\..*)?$)|(([\\x00-\\x1f\\\\?*:\"\u200B|/<>\u200C\u200B\u200C\u200B])+)|(^([\\.]+))");

        /// <summary>
        /// Filled by ValidateChannelSequence through its out parameter, so it must stay a field
        /// rather than an auto property.
        /// </summary>
        private int channelCount;
        private int cameraCount;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="frameCount">Number of frames per channel. Must be larger or equal to 0.</param>
        /// <param name="position">Plate holder position.</param>
        /// <param name="settings">Plate holder settings.</param>
        /// <param name="channelSequence">Determines the channel sequence per each acquired time point. Each channel is identified by a nonnegaive unique index acoording to which an image is being acquired and assigned to the channel in the resulting dataset.</param>
        /// <param name="cameraSequence">Determines the camera sequence per each acquired time point. Cameras is identified by a nonnegaive unique ids in range [0-1].</param>
        /// <param name="channelNames">Names of channels displayed to the user. Can be null. Null value results in ChannelNames = Empty list.</param>
        /// <param name="channelColors">Colors of channels. Can be null. Null value results in ChannelColors = Empty list.</param>
        /// <param name="view1">If True, image from camera 1 is available at returned buffer.</param>
        /// <param name="view2">If True, image from camera 2 is available at returned buffer.</param>
        public AcquisitionSettings(int frameCount, string position, string settings, List<List<int>> channelSequence, List<List<int>> cameraSequence, List<string> channelNames, List<ImageColor> channelColors, bool view1, bool view2)
        {
            if (frameCount <= 0)
            {
                throw new ArgumentException("Plane count must be larger or equal to zero.");
            }
            FrameCount = frameCount;

            //Position and settings
            Position = position;
            Settings = settings;

            //Cameras
            View1 = view1;
            View2 = view2;

            //Channels
            if (channelSequence == null)
            {
                throw new ArgumentNullException(nameof(channelSequence));
            }
            if (cameraSequence == null)
            {
                throw new ArgumentNullException(nameof(cameraSequence));
            }
            // Also computes channelCount and cameraCount, which the name and colour checks below
            // depend on, so it must run before them.
            if (!ValidateChannelSequence(channelSequence, cameraSequence, out channelCount, out cameraCount))
            {
                throw new ArgumentException("Channel sequence is not valid!");
            }
            ChannelSequence = channelSequence;
            CameraSequence = cameraSequence;
            CameraCount = cameraCount;

            //Store channel names
            if (channelNames != null)
            {
                string validationResult = ValidateChannelNames(channelNames);
                if (validationResult != null)
                {
                    throw new ArgumentException(validationResult);
                }
                // A name list of the wrong length is rejected rather than padded or trimmed, so
                // every channel keeps exactly one name.
                if (channelNames.Count != channelCount)
                {
                    throw new ArgumentException("Channel names for all channesl must be provided.");
                }
                ChannelNames = channelNames;
            }
            else
            {
                // With no names given, each channel gets a generated default, so ChannelNames
                // always has one entry per channel.
                ChannelNames = GetDefaultChannelNames(channelCount);
            }
            if (channelColors != null)
            {
                // Colours are checked for count only, not for uniqueness.
                if (channelColors.Count != channelCount)
                {
                    throw new ArgumentException("Channel colors for all channesl must be provided.");
                }
                ChannelColors = channelColors;
            }
            else
            {
                ChannelColors = GetDefaultChannelColors(channelCount);
            }

            //Additional parameters
            Directory = DateTime.Now.ToString("yyyyMMdd_HHmmss_ff");
            TimePoint = 1;
            Interval = null;
            Coordinates = null;
            VoxelZ = null;
            SetColors = true;
            SetAutoscale = true;
            ResetScaling = true;
        }

        /// <summary>
        /// Number of frames per channel.
        /// </summary>
        public int FrameCount { get; }
        /// <summary>
        /// Contains array of channel index collections. Sequence DXDYXDYXDY... Each channel is identified by a nonnegaive unique index acoording to which an image is being acquired and assigned to the channel.
        /// </summary>
        public List<List<int>> ChannelSequence { get; }
        /// <summary>
        /// Contains array of channel index collections. Sequence DXDYXDYXDY... Cameras is identified by a nonnegaive unique ids in range [0-1].
        /// </summary>
        public List<List<int>> CameraSequence { get; }
        /// <summary>
        /// Number of channel acquired. Must be larger or equal to 0.
        /// </summary>
        [JsonIgnore]
        public int ChannelCount { get { return channelCount; } }
        /// <summary>
        /// Number of cameras used for acquisition.
        /// </summary>
        public int CameraCount { get; private set; }
        public List<string> ChannelNames { get; }
        public List<ImageColor> ChannelColors { get; }
        public string Directory { get; set; }
        public string Position { get; set; }
        public string Settings { get; set; }
        public int TimePoint { get; set; }
        public double? Interval { get; set; }
        public Tuple<double, double, double> Coordinates { get; set; }
        public double? VoxelZ { get; set; }
        public bool SetColors { get; set; }
        public bool ResetScaling { get; set; }
        public bool SetAutoscale { get; set; }
        public bool View1 { get; }
        public bool View2 { get; }

        /// <summary>
        /// Channel ids must run 0, 1, 2, ... without gaps or repeats across all groups, read in
        /// order. Each group needs a camera group of the same length, holding only camera ids 0 or
        /// 1. Example: channels [[0,1],[2]] with cameras [[0,1],[0]] gives channelCount 3 and
        /// cameraCount 2. An empty channel sequence passes with both counts 0.
        /// </summary>
        public static bool ValidateChannelSequence(List<List<int>> channelSequence, List<List<int>> cameraSequence, out int channelCount, out int cameraCount)
        {
            int expectedId = -1;
            channelCount = 0;
            cameraCount = 0;
            var cameraSequenceIndex = 0;
            if (cameraSequence.Count != channelSequence.Count)
            {
                return false;
            }
            foreach (var sequence in channelSequence)
            {
                // Camera groups are paired with channel groups by position, so cameraSequence is
                // read in step with channelSequence.
                var cameraSequence_ = cameraSequence[cameraSequenceIndex];
                cameraSequenceIndex++;
                if (cameraSequence_.Count != sequence.Count)
                {
                    return false;
                }
                foreach (int camera in cameraSequence_)
                {
                    if (camera != 0 && camera != 1)
                    {
                        return false;
                    }
                    // cameraCount is the highest camera id seen plus one, not the number of
                    // distinct ids; a sequence using only camera 1 still gives 2.
                    if(camera + 1 > cameraCount)
                    {
                        cameraCount = camera + 1;
                    }
                }

                foreach (int channelId in sequence)
                {
                    // Starting expectedId at -1 makes the first id have to be 0. A duplicate, a
                    // gap or a descending id all fail here.
                    if (channelId != expectedId + 1)
                    {
                        return false;
                    }
                    expectedId = channelId;
                    channelCount++;
                }
            }
            return true;
        }

        #region Static

        private static List<List<int>> GetDefaultChannelSequence()
        {
            return new List<List<int>>() { new List<int>() { 0 } };
        }

        /// <summary>
        /// Validation result of channel names provided by user. Null means, that provided channel names are valid.
        /// </summary>
        /// <param name="channelNames"></param>
        /// <returns></returns>
        public string ValidateChannelNames(List<string> channelNames)
        {
            if (channelNames == null)
            {
                return "Channel names is empty.";
            }
            // Distinct uses ordinal string equality, so names that differ only in case count as
            // unique.
            if (channelNames.Distinct().Count() != channelNames.Count)
            {
                return "Channel names must be unique.";
            }
            if (channelNames.Any(s => containsInvalidCharacter.IsMatch(s)))
            {
                return "Channel name can not contain characted not allowed in directory names.";
            }
            return null;
        }

        private static List<string> GetDefaultChannelNames(int channelCount)
        {
            List<string> result = new List<string>();
            for (int i = 0; i < channelCount; i++)
            {
                result.Add("Channel " + i.ToString());
            }
            return result;
        }

        private static List<ImageColor> GetDefaultChannelColors(int channelCount)
        {
            List<ImageColor> result = new List<ImageColor>();
            for (int i = 0; i < channelCount; i++)
            {
                // Colours cycle through the first three ImageColor values; 4 channels get 0, 1, 2,
                // 0.
                result.Add((ImageColor)(i % 3));
            }
            return result;
        }

        #endregion
    }
}
