/*
 * Writes each channel's images for one time point into a single multi-page 16-bit TIFF, and can
 * also build a maximum-intensity projection per channel. InitializeWriting builds and creates one
 * directory per channel, plus a "_max" sibling when projecting, then opens one stack file per
 * channel and keeps the handles open in channelTiffFiles. Each WriteImage sets the page tags,
 * writes the frame as one strip, ends the page with WriteDirectory and, when projecting, folds the
 * frame into that channel's projection buffer. FinalizeWriting saves the projections, closes every
 * stack and resets all per-channel lists; AbortWriting does the same but skips the projections.
 * Calls go InitializeWriting, then any number of WriteImage calls, then FinalizeWriting or
 * AbortWriting.
 */
using BitMiracle.LibTiff.Classic;
using DeviceCamera.ImageData;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DeviceCamera.ImageWriters
{
    public class TiffStackWriter : IImageWriter
    {
        #region Fields

        /// <summary>
        /// Set only after InitializeWriting fully succeeds; it also gates the saving of projections
        /// in FinalizeWriting.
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
        /// Directory per channel, in channelNames order; the projection folder is this path with
        /// "_max" appended.
        /// </summary>
        private List<string> channelPaths = new List<string>();
        /// <summary>
        /// Open stack per channel, held from InitializeWriting until FinalizeWriting closes and
        /// disposes it.
        /// </summary>
        private List<Tiff> channelTiffFiles = new List<Tiff>();
        /// <summary>
        /// Pages written per channel; this value minus one is the page number of the page being
        /// written.
        /// </summary>
        private List<int> channelImageCount = new List<int>();
        /// <summary>
        /// Running maximum per channel, width * height * pixelBytes bytes each. It is filled only
        /// when project is true and stays empty otherwise.
        /// </summary>
        private List<byte[]> channelMaxProjections = new List<byte[]>();

        #endregion

        #region Implementation of IImageWriter

        public string InitializeWriting(string path, string directory, string file, string compression, bool project, int width, int height, int planes, int pixelBytes, ImageMetadata metadata, List<string> channelNames, List<ImageColor> channelColors)
        {
            // A non-16-bit request returns before the initialized check and changes no state.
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

            foreach (var channelName in this.channelNames)
            {
                var createDir = directory.Replace("[P]", position).Replace("[S]", settings).Replace("[CH]", channelName);
                channelPaths.Add(Path.Combine(path, createDir));
            }

            // A failure here finalizes the lists again, so another InitializeWriting starts afresh.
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

                // The projection folder sits next to the channel folder, e.g. "Pos1_Fast_GFP" gets
                // "Pos1_Fast_GFP_max".
                if (project)
                {
                    try
                    {
                        Directory.CreateDirectory(channelPath + "_max");
                    }
                    catch
                    {
                        FinalizeWriting();
                        return "Could not write image. Could not create directory '" + channelPath + "_max'.";
                    }
                }
            }
 
            for (int i = 0; i < this.channelNames.Count; i++)
            {
                channelImageCount.Add(0);

                // No [Z] is replaced because all planes share this file; e.g. "stack_T[T]_[CH]" at
                // time point 12 for channel "DAPI" gives "stack_T0012_DAPI.tif".
                var fileName = this.file.Replace("[T]", timePoint.ToString("0000")).Replace("[CH]", this.channelNames[i]);
                var filePath = Path.Combine(channelPaths[i], fileName + ".tif");
                // The file is opened now and kept open, so every later page of this channel and
                // time point is appended to it.
                var image = Tiff.Open(filePath, "w");

                if (image == null)
                {
                    // Files opened for earlier channels are closed and the lists cleared before
                    // returning, so a failed open leaves no handle held.
                    FinalizeWriting();

                    return "Could not open file '" + filePath + "' for writing.";
                }

                // A handle is added only after a successful open, so channelTiffFiles holds only
                // non-null handles for FinalizeWriting to close.
                channelTiffFiles.Add(image);

                if (this.project)
                {
                    // A new byte array starts as all zeros; 512 x 512 pixels at 2 bytes gives a
                    // 524288-byte buffer per channel.
                    channelMaxProjections.Add(new byte[this.width * this.height * this.pixelBytes]);
                }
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

            if (channelIndex > channelNames.Count - 1)
            {
                throw new ArgumentException("Channel index can not be larger than number of channels.", "channelIndex");
            }

            if (length != width * height * pixelBytes)
            {
                throw new ArgumentException("Image data does not contain current number of bytes.", "image");
            }

            if (image.Length < length)
            {
                throw new ArgumentException("Image data contains less than expected number of bytes.", "image");
            }

            // The count is advanced first, so the first page of a channel gets page number 0
            // below.
            channelImageCount[channelIndex]++;
            // Takes the channel's open stack from channelTiffFiles; all tags below are set on it.
            var filePath = channelTiffFiles[channelIndex];
            // Every tag is set again for each page because WriteDirectory leaves a fresh, empty
            // directory for the next page.
            filePath.SetField(TiffTag.IMAGEWIDTH, width);
            filePath.SetField(TiffTag.IMAGELENGTH, height);
            filePath.SetField(TiffTag.SAMPLESPERPIXEL, 1);
            filePath.SetField(TiffTag.BITSPERSAMPLE, pixelBytes * 8);
            filePath.SetField(TiffTag.ORIENTATION, Orientation.TOPLEFT);
            filePath.SetField(TiffTag.ROWSPERSTRIP, height);
            filePath.SetField(TiffTag.XRESOLUTION, 96.0);
            filePath.SetField(TiffTag.YRESOLUTION, 96.0);
            filePath.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);
            filePath.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
            filePath.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);

            if (compression == "ZIP")
            {
                filePath.SetField(TiffTag.COMPRESSION, Compression.ADOBE_DEFLATE);
            }
            else if (compression == "LZW")
            {
                filePath.SetField(TiffTag.COMPRESSION, Compression.LZW);
            }
            else
            {
                filePath.SetField(TiffTag.COMPRESSION, Compression.NONE);
            }

            filePath.SetField(TiffTag.FILLORDER, FillOrder.MSB2LSB);
            // Marks the page as part of a multi-page file. PAGENUMBER holds the zero-based page
            // index and the expected total, e.g. 2 and 10 for the third of 10 planes.
            // Convert.ToUInt16 throws OverflowException for values outside 0 to 65535.
            filePath.SetField(TiffTag.SUBFILETYPE, FileType.PAGE);
            filePath.SetField(TiffTag.PAGENUMBER, Convert.ToUInt16(channelImageCount[channelIndex] - 1), Convert.ToUInt16(planes));

            // Strip 0 holds the whole frame because ROWSPERSTRIP equals height. WriteDirectory
            // then ends this page, so the next call starts a new one.
            filePath.WriteEncodedStrip(0, image, length);
            filePath.WriteDirectory();

            if (project)
            {
                // ImageFunctions.MaxProjectImage folds the frame into the channel's buffer; the
                // buffer is written out only in FinalizeWriting.
                ImageFunctions.MaxProjectImage(channelMaxProjections[channelIndex], image, width, height, pixelBytes);
            }

            return null;
        }

        public string FinalizeWriting()
        {
            // Projections of an initialized run are saved before the stacks are closed, while
            // channelNames and channelPaths still hold this run's values. The stacks are closed
            // whatever happens there.
            string error = null;
            try
            {
                // initialized is false after a failed InitializeWriting, so a partly set-up run
                // never tries to save projections.
                if (project && initialized)
                {
                    error = SaveMaxProjections();
                }
            }
            finally
            {
                foreach (var image in channelTiffFiles)
                {
                    image.Close();
                    image.Dispose();
                }

                channelPaths.Clear();
                channelTiffFiles.Clear();
                channelImageCount.Clear();
                channelMaxProjections.Clear();
                initialized = false;
            }

            // The error from SaveMaxProjections is returned only after all state is reset, so the
            // writer can be initialized again either way.
            return error;
        }

        public string AbortWriting()
        {
            // Clearing project makes FinalizeWriting skip SaveMaxProjections, so the accumulated
            // buffers are dropped; the next InitializeWriting sets project again.
            project = false;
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

            // [CH] in either the directory or the file name keeps channels from sharing one stack
            // file.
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

            // [T] keeps each time point's stack from overwriting the previous one.
            if (!file.Contains("[T]"))
            {
                return "File name must contain time pont, add '[T]' string.";
            }

            // [Z] is refused because one file holds all planes, and the file name is built without
            // filling it in.
            if (file.Contains("[Z]"))
            {
                return "File name must not contain plane, remove '[Z]' string.";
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
            // Both values are accepted because this writer can accumulate maximum projections.
            return null;
        }


        #endregion

        #region Private method

        /// <summary>
        /// Writes each channel's accumulated maximum as a single-page, uncompressed TIFF with the
        /// same name as its stack, inside the "_max" folder. Returns an error message or null.
        /// </summary>
        private string SaveMaxProjections()
        {
            // A failed open returns at once: projections of earlier channels are already on disk
            // and later ones are not written, while FinalizeWriting still closes the stacks.
            for (int channel = 0; channel < channelNames.Count; channel++)
            {
                var fileName = this.file.Replace("[T]", timePoint.ToString("0000")).Replace("[CH]", channelNames[channel]);
                // Same name as the channel's stack, placed in the "_max" folder that
                // InitializeWriting created.
                var filePath = Path.Combine(channelPaths[channel] + "_max", fileName + ".tif");
                using (var image = Tiff.Open(filePath, "w"))
                {
                    if (image == null)
                    {
                        return "Could not open file '" + filePath + "' for writing.";
                    }

                    image.SetField(TiffTag.IMAGEWIDTH, width);
                    image.SetField(TiffTag.IMAGELENGTH, height);
                    image.SetField(TiffTag.SAMPLESPERPIXEL, 1);
                    image.SetField(TiffTag.BITSPERSAMPLE, pixelBytes * 8);
                    image.SetField(TiffTag.ORIENTATION, Orientation.TOPLEFT);
                    image.SetField(TiffTag.ROWSPERSTRIP, height);
                    image.SetField(TiffTag.XRESOLUTION, 96.0);
                    image.SetField(TiffTag.YRESOLUTION, 96.0);
                    image.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);
                    image.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                    image.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
                    // Projections are always written uncompressed, whatever compression the stacks
                    // use.
                    image.SetField(TiffTag.COMPRESSION, Compression.NONE);
                    image.SetField(TiffTag.FILLORDER, FillOrder.MSB2LSB);

                    image.WriteEncodedStrip(0, channelMaxProjections[channel], width * height * pixelBytes);
                    image.Close();
                }
            }

            return null;
        }

        #endregion
    }
}
