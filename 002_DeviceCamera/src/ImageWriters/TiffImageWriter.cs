/*
 * Writes camera images as 16-bit grayscale TIFF files, one file per image, in one directory per
 * channel. InitializeWriting fills the [P], [S] and [CH] placeholders of the directory pattern for
 * each channel, creates those directories and sets a per-channel image counter to zero. Each
 * WriteImage then advances that channel's counter, uses it for the [Z] placeholder of the file
 * name, and writes a complete single-strip TIFF that is closed before the call returns.
 * FinalizeWriting or AbortWriting empties the per-channel lists so the writer can be initialized
 * again. The Validate methods check the name patterns, the compression and the projection setting
 * before writing starts.
 */
using BitMiracle.LibTiff.Classic;
using DeviceCamera.ImageData;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DeviceCamera.ImageWriters
{
    public class TiffImageWriter : IImageWriter
    {
        #region Fields

        /// <summary>
        /// Set only after InitializeWriting fully succeeds, and cleared by FinalizeWriting;
        /// WriteImage throws while it is false and InitializeWriting throws while it is true.
        /// </summary>
        private bool initialized;
        private string file;
        private string compression;
        private bool project;
        private int width;
        private int height;
        private int planes;
        private int pixelBytes;
        private List<string> channelNames;
        private int timePoint;
        /// <summary>
        /// Full directory of each channel, in the same order as channelNames, so one channel index
        /// selects both the channel's name and its folder.
        /// </summary>
        private List<string> channelPaths = new List<string>();
        /// <summary>
        /// Images written so far per channel; after the increment in WriteImage it is the 1-based
        /// plane number put into [Z].
        /// </summary>
        private List<int> channelImageCount = new List<int>();
        #endregion

        #region Implementation of IImageWriter

        public string InitializeWriting(string path, string directory, string file, string compression, bool project, int width, int height, int planes, int pixelBytes, ImageMetadata metadata, List<string> channelNames, List<ImageColor> channelColors)
        {
            // The size check comes before the initialized check, so a non-16-bit request only
            // returns this message and leaves the writer's state untouched.
            if (pixelBytes != 2)
            {
                return "Tiff image writer supports only 16 bit images.";
            }

            if (initialized)
            {
                throw new Exception("Image writer is already initialized.");
            }

            this.file = file;
            this.compression = compression;
            this.project = project;
            this.width = width;
            this.height = height;
            this.planes = planes;
            this.pixelBytes = pixelBytes;
            this.channelNames = channelNames;
            timePoint = metadata.TimePoint;

            var position = metadata.Position;
            var settings = metadata.Settings;

            foreach (var channelName in channelNames)
            {
                // Example: pattern "[P]_[S]_[CH]" with position "Pos1", settings "Fast" and
                // channel "GFP" becomes "Pos1_Fast_GFP". If the pattern has no [CH], all channels
                // get the same folder, and CreateDirectory accepts a folder that already exists.
                var createDir = directory.Replace("[P]", position).Replace("[S]", settings).Replace("[CH]", channelName);
                channelPaths.Add(Path.Combine(path, createDir));
            }

            // A failure here clears the lists again, so another try starts afresh.
            foreach (var channelPath in channelPaths)
            {
                try
                {
                    Directory.CreateDirectory(channelPath);
                }
                catch
                {
                    FinalizeWriting();
                    return "Could not write image. Could not create directory '" + channelPath + "'.";
                }
            }

            // Counters are added only once every directory exists.
            for (int i = 0; i < channelNames.Count; i++)
            {
                channelImageCount.Add(0);
            }

            initialized = true;

            return null;
        }

        public string WriteImage(byte[] image, int channelIndex, int length)
        {
            if (!initialized)
            {
                throw new Exception("Image writer not initialized.");
            }

            // Only an upper bound is checked; the index then selects the counter, the name and the
            // folder directly.
            if (channelIndex > channelNames.Count - 1)
            {
                throw new ArgumentException("Channel index can not be larger than number of channels.", "channelIndex");
            }

            // A whole frame is required: 512 x 512 pixels at 2 bytes is 524288 bytes, no more and
            // no less.
            if (length != width * height * pixelBytes)
            {
                throw new ArgumentException("Image data does not contain current number of bytes.", "imageData");
            }

            // The array may be longer than length; only its first length bytes are written.
            if (image.Length < length)
            {
                throw new ArgumentException("Image data contains less than expected number of bytes.", "imageData");
            }

            // The counter is incremented before the name is built, so the first image of a channel
            // gets plane 0001.
            channelImageCount[channelIndex]++;

            // Example: pattern "img_T[T]_Z[Z]_[CH]" at time point 3, for the second image of
            // channel "GFP", gives "img_T0003_Z0002_GFP.tif". Mode "w" replaces any existing file
            // with that name.
            var fileName = file.Replace("[T]", timePoint.ToString("0000"));
            fileName = fileName.Replace("[Z]", channelImageCount[channelIndex].ToString("0000")).Replace("[CH]", channelNames[channelIndex]);
            var filePath = Path.Combine(channelPaths[channelIndex], fileName + ".tif");

            // Tiff.Open returns null on failure; a using statement skips Dispose for a null
            // resource, so the early return below is allowed.
            using (var tiffImage = Tiff.Open(filePath, "w"))
            {
                if (tiffImage == null)
                {
                    return "Could not open file '" + filePath + "' for writing.";
                }

                tiffImage.SetField(TiffTag.IMAGEWIDTH, width);
                tiffImage.SetField(TiffTag.IMAGELENGTH, height);
                tiffImage.SetField(TiffTag.SAMPLESPERPIXEL, 1);
                tiffImage.SetField(TiffTag.BITSPERSAMPLE, pixelBytes * 8);
                tiffImage.SetField(TiffTag.ORIENTATION, Orientation.TOPLEFT);
                // One strip covers all rows, so the whole frame goes into strip 0 in a single
                // WriteEncodedStrip call.
                tiffImage.SetField(TiffTag.ROWSPERSTRIP, height);
                tiffImage.SetField(TiffTag.XRESOLUTION, 96.0);
                tiffImage.SetField(TiffTag.YRESOLUTION, 96.0);
                tiffImage.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);
                tiffImage.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                tiffImage.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);

                // Any value other than "ZIP" or "LZW", including "None", writes uncompressed data.
                if (compression == "ZIP")
                {
                    tiffImage.SetField(TiffTag.COMPRESSION, Compression.ADOBE_DEFLATE);
                }
                else if (compression == "LZW")
                {
                    tiffImage.SetField(TiffTag.COMPRESSION, Compression.LZW);
                }
                else
                {
                    tiffImage.SetField(TiffTag.COMPRESSION, Compression.NONE);
                }

                tiffImage.SetField(TiffTag.FILLORDER, FillOrder.MSB2LSB);

                tiffImage.WriteEncodedStrip(0, image, length);
                tiffImage.Close();
            }

            return null;
        }

        public string FinalizeWriting()
        {
            // Each WriteImage closes its own file, so only the per-channel lists and the flag need
            // resetting here.
            channelPaths.Clear();
            channelImageCount.Clear();
            initialized = false;

            return null;
        }

        public string AbortWriting()
        {
            // With one closed file per image there is nothing to discard, so aborting is the same
            // as finalizing.
            return FinalizeWriting();
        }

        public string ValidateDirectory(string directory, string file)
        {
            if (!directory.Contains("[P]"))
            {
                return "Directory name must contain position name, add '[P]' string.";
            }

            if (!directory.Contains("[S]"))
            {
                return "Directory name must contain settings name, add '[S]' string.";
            }

            // Channels need either separate folders or distinct file names; with [CH] in neither,
            // every channel would write to the same files.
            if (!directory.Contains("[CH]") && !file.Contains("[CH]"))
            {
                return "Directory name or file name must contain channel name, add '[CH]' string.";
            }

            if (!MicroscopeCommon.Utilities.Validation.IsValidFileName(directory))
            {
                return "Directory name can not contain invalid characters.";
            }

            return null;
        }

        public string ValidateFile(string file, string directory)
        {
            if (!directory.Contains("[CH]") && !file.Contains("[CH]"))
            {
                return "File name or directory name must contain channel name, add '[CH]' string.";
            }

            // [T] and [Z] are both required because each plane of each time point is its own file;
            // without either, later images would reuse earlier names and overwrite those files.
            if (!file.Contains("[T]"))
            {
                return "File name must contain time point, add '[T]' string.";
            }

            if (!file.Contains("[Z]"))
            {
                return "File name must contain plane, add '[Z]' string.";
            }

            if (!MicroscopeCommon.Utilities.Validation.IsValidFileName(file))
            {
                return "File name can not contain invalid characters.";
            }

            return null;
        }

         public string ValidateCompression(string compression)
        {
            if (compression == "LZW")
            {
                return null;
            }
            if (compression == "ZIP")
            {
                return null;
            }
            if (compression == "None")
            {
                return null;
            }
            return "Compression '" + compression + "' is not supported. Valid value is 'None', 'ZIP' or 'LZW'.";
        }

        public string ValidateProject(bool project)
        {
            // Projection is always rejected; this writer keeps no per-channel buffer in which to
            // accumulate a maximum.
            if (project)
            {
                return "Maximum intensity projection is not supported.";
            }

            return null;
        }


        #endregion
    }
}
