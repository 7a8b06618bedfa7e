/*
 * Writes camera frames as OME-TIFF stacks: one multi-page TIFF per channel for each
 * InitializeWriting, all linked to a companion XML file through UUIDs kept by OMEXmlWriter. Calls
 * must run InitializeWriting, then WriteImage once per plane and channel, then FinalizeWriting or
 * AbortWriting, which closes the files and empties the per-channel lists so the next run can
 * start. With compression "Jetraw", frames are prepared by Dpcore and appended through JetrawTiff
 * handles. Otherwise LibTiff Tiff objects write one strip per page, compressed with ZIP or LZW or
 * left uncompressed. When projection is on, a per-channel running maximum is saved as a separate
 * TIFF at finalization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BitMiracle.LibTiff.Classic;
using System.IO;
using MicroscopeCommon.Utilities;
using DeviceCamera.ImageData;
using DeviceCamera.Devices;
using System.Runtime.InteropServices;

namespace DeviceCamera.ImageWriters
{
    public class OMETiffStackWriter : IImageWriter
    {
        /// <summary>
        /// Every per-channel list is indexed by position in channelNames, filled by
        /// InitializeWriting and emptied by FinalizeWriting.
        /// </summary>
        private List<String> channelPaths = new List<String>();
        private List<Tiff> channelBitMiracleTiffFiles = new List<Tiff>();
        /// <summary>
        /// Native handles from jetraw_tiff_open, filled only when compression is "Jetraw";
        /// channelBitMiracleTiffFiles is filled only otherwise.
        /// </summary>
        private List<IntPtr> channelJetrawTiffFiles = new List<IntPtr>();
        private List<String> channelTiffFileNames = new List<String>();
        /// <summary>
        /// Null until the channel's TIFF gets its embedded OME header: at open for Jetraw, or on
        /// the first page written otherwise. FinalizeWriting only links channels that have a GUID
        /// into the companion file.
        /// </summary>
        private List<String> channelTiffFileGuids = new List<String>();

        /// <summary>
        /// Pages written per channel in this run; drives the TIFF page number and whether the
        /// first-page metadata is written.
        /// </summary>
        private List<Int32> channelImageCount = new List<Int32>();

        /// <summary>
        /// One zero-filled width*height*pixelBytes buffer per channel, created only when project is
        /// true.
        /// </summary>
        private List<Byte[]> channelMaxProjections = new List<Byte[]>();

        /// <summary>
        /// One instance for the writer's lifetime; each InitializeWriting points it at the current
        /// companion file through TryOpenOmeXml or TryCreateOmeXml.
        /// </summary>
        private OMEXmlWriter omeXmlWriter = new OMEXmlWriter();

        private Boolean initialized = false;

        private String file;
        private String compression;
        private Boolean project;

        private Int32 width;
        private Int32 height;
        private Int32 planes;
        private Int32 pixelBytes;

        private List<String> channelNames;
        private Int32 timePoint;

        /// <summary>
        /// Unmanaged staging buffer allocated once per writer; each Jetraw frame is copied here so
        /// the native prepare and append calls can work on it.
        /// </summary>
        private IntPtr jetrawImageBuffer = Marshal.AllocHGlobal(33554432);

        /// <summary>
        /// Null when Jetraw is usable, otherwise the reason, which ValidateCompression returns for
        /// "Jetraw".
        /// </summary>
        private String jetrawError;
        private String jetrawDevice;

        /// <summary>
        /// Probes Jetraw support as a chain in which each step runs only while jetrawError is still
        /// null, so the first failure is the message kept. When any step fails, the writer still
        /// works with the other compressions.
        /// </summary>
        public OMETiffStackWriter(DeviceSettings deviceSettings)
        {
            jetrawDevice = deviceSettings.JetrawDevice;

            if (deviceSettings.JetrawEnable == true &&
                deviceSettings.JetrawLiceseKey != null &&
                deviceSettings.JetrawDevice != null &&
                Dpcore.LibraryInstalled() == true &&
                JetrawTiff.LibraryInstalled() == true)
            {
                // Library is installed.
            }
            else
            {
                jetrawError = "Jetraw compression is not installed.";
            }

            if (jetrawError == null)
            {
                Dpcore.dpcore_init();
            }

            if (jetrawError == null)
            {
                Int32 ret = JetrawTiff.jetraw_tiff_set_license(deviceSettings.JetrawLiceseKey);

                if (ret != 0)
                {
                    jetrawError = "Jetraw license key is not valid.";
                }
            }

            if (jetrawError == null)
            {
                Int32 ret = JetrawTiff.jetraw_tiff_init();

                if (ret != 0)
                {
                    jetrawError = "Could not initialize Jetraw compression.";
                }
            }

            // Runs a zeroed 512x512 test frame (2*512*512 = 524288 bytes, passed as 262144 pixels)
            // through dpcore_prepare_image with the configured device, so a nonzero result
            // surfaces at construction rather than on the first real frame.
            if (jetrawError == null)
            {
                Int32 with = 512;
                Int32 height = 512;

                IntPtr buffer = Marshal.AllocHGlobal(2 * with * height);
                for (Int32 i = 0; i < 2 * with * height; i++)
                {
                    Marshal.WriteByte(buffer, i, 0);
                }

                Int32 ret = Dpcore.dpcore_prepare_image(buffer, with * height, jetrawDevice, 1);
                Marshal.FreeHGlobal(buffer);
                if (ret != 0)
                {
                    jetrawError = "Camera callibration not installed.";
                }
            }
        }

        /// <summary>
        /// Releases the Jetraw staging buffer.
        /// </summary>
        ~OMETiffStackWriter()
        {
            Marshal.FreeHGlobal(jetrawImageBuffer);
        }

        /// <summary>
        /// Returns null on success or an error message. Every failure after the fields are set
        /// first calls FinalizeWriting while initialized is still false, so it closes whatever
        /// channel files were opened and clears the lists without writing projections or TiffData.
        /// </summary>
        public String InitializeWriting(String path, String directory, String file, String compression, Boolean project, Int32 width, Int32 height, Int32 planes, Int32 pixelBytes, ImageMetadata metadata, List<String> channelNames, List<ImageColor> channelColors)
        {
            // Checked before the initialized guard, so a wrong pixel size returns a message rather
            // than throwing, even on an initialized writer.
            if (pixelBytes != 2)
            {
                return "Tiff image writer supports only 16 bit images.";
            }

            if (initialized == true)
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
            this.timePoint = metadata.TimePoint;

            String position = metadata.Position;
            String settings = metadata.Settings;

            // Only [P] and [S] are replaced; ValidateDirectory requires both and forbids [CH], so
            // every channel resolves to the same directory.
            directory = directory.Replace("[P]", position).Replace("[S]", settings);

            // One entry per channel keeps the lists index-aligned with channelNames even though
            // each path is identical; each GUID slot starts as null.
            foreach (String channelName in this.channelNames)
            {
                this.channelPaths.Add(System.IO.Path.Combine(path, directory));
                this.channelTiffFileGuids.Add(null);
            }

            foreach (String channelPath in this.channelPaths)
            {
                try
                {
                    System.IO.Directory.CreateDirectory(channelPath);
                }
                catch
                {
                    this.FinalizeWriting();
                    return "Could not write image. Could not create directory '" + channelPath + "'.";
                }

                // Projections go to a sibling directory named after the channel directory plus
                // "_max".
                if (project == true)
                {
                    try
                    {
                        System.IO.Directory.CreateDirectory(channelPath + "_max");
                    }
                    catch
                    {
                        this.FinalizeWriting();
                        return "Could not write image. Could not create directory '" + channelPath + "_max'.";
                    }
                }
            }

            for (Int32 i = 0; i < this.channelNames.Count; i++)
            {
                this.channelImageCount.Add(0);

                // Example: file "img_[T]_[CH]" at time point 7 for channel "GFP" becomes
                // "img_0007_GFP.tif", because ToString("0000") pads to four digits.
                String tiffFileName = this.file.Replace("[T]", timePoint.ToString("0000")).Replace("[CH]", this.channelNames[i]) + ".tif";
                String tiffFilePath = System.IO.Path.Combine(this.channelPaths[i], tiffFileName);

                // Jetraw files take their OME header when opened, so the GUID is recorded now;
                // LibTiff files get theirs with the first page in WriteImage.
                if (compression == "Jetraw")
                {
                    String imageString = omeXmlWriter.GenerateTiffMetadataString(out String tiffFileGuid);

                    this.channelTiffFileGuids[i] = tiffFileGuid;

                    IntPtr jetrawHandle = IntPtr.Zero;

                    Int32 ret = JetrawTiff.jetraw_tiff_open(tiffFilePath, width, height, imageString, ref jetrawHandle, "w");

                    // On failure the handles opened for earlier channels are closed and the lists
                    // cleared before returning.
                    if (ret != 0)
                    {
                        this.FinalizeWriting();
                        return "Could not open file '" + tiffFilePath + "' for writing.";
                    }

                    this.channelJetrawTiffFiles.Add(jetrawHandle);
                    this.channelTiffFileNames.Add(tiffFileName);
                }
                else
                {
                    Tiff bitMiracleTiffFile = Tiff.Open(tiffFilePath, "w");

                    if (bitMiracleTiffFile == null)
                    {
                        this.FinalizeWriting();
                        return "Could not open file '" + tiffFilePath + "' for writing.";
                    }

                    this.channelBitMiracleTiffFiles.Add(bitMiracleTiffFile);
                    this.channelTiffFileNames.Add(tiffFileName);
                }

                // Zero-filled, so the first frame written becomes the initial maximum.
                if (this.project == true)
                {
                    this.channelMaxProjections.Add(new Byte[this.width * this.height * this.pixelBytes]);
                }
            }

            // The companion sits in the same directory as the TIFFs. Reopening an existing one
            // keeps its UUID, so stacks from later runs into that directory reference the same
            // companion.
            String omeXmlFilePath = System.IO.Path.Combine(path, directory, "ome-tiff.companion.ome");

            String error;

            if (File.Exists(omeXmlFilePath) == true)
            {
                error = this.omeXmlWriter.TryOpenOmeXml(omeXmlFilePath);
            }
            else
            {
                error = this.omeXmlWriter.TryCreateOmeXml(omeXmlFilePath, directory, width, height, planes, pixelBytes, metadata, channelNames, channelColors);
            }

            if (error != null)
            {
                this.FinalizeWriting();
                return error;
            }

            // Set only after every file and the companion are ready; WriteImage throws until then.
            this.initialized = true;

            return null;
        }

        /// <summary>
        /// Appends one plane to the channel's stack, so page n of a channel holds that channel's
        /// n-th call since InitializeWriting. Returns null; invalid state or arguments throw.
        /// </summary>
        public String WriteImage(Byte[] image, Int32 channelIndex, Int32 length)
        {
            if (this.initialized == false)
            {
                throw new Exception("Image writer not initialized.");
            }

            // Validate input values

            if (channelIndex > this.channelNames.Count - 1)
            {
                throw new ArgumentException("Channel index can not be larger than number of channels.", "channelIndex");
            }

            // length must be exactly one frame, e.g. 2048*2048*2 = 8388608 bytes. The image array
            // may be longer, and only its first length bytes are used.
            if (length != this.width * this.height * this.pixelBytes)
            {
                throw new ArgumentException("Image data does not contain current number of bytes.", "image");
            }

            if (image.Length < length)
            {
                throw new ArgumentException("Image data contains less than expected number of bytes.", "image");
            }

            // Incremented before writing, so the first page sees 1 and gets page index 0.
            this.channelImageCount[channelIndex]++;

            if (this.compression == "Jetraw")
            {
                IntPtr jetrawHandle = this.channelJetrawTiffFiles[channelIndex];

                // Exactly one frame is copied into the staging buffer; dpcore_prepare_image then
                // works on it in place before jetraw_tiff_append takes it.
                Marshal.Copy(image, 0, this.jetrawImageBuffer, this.width * this.height * this.pixelBytes);

                Dpcore.dpcore_prepare_image(this.jetrawImageBuffer, this.width * this.height, this.jetrawDevice, 1);
                JetrawTiff.jetraw_tiff_append(jetrawHandle, this.jetrawImageBuffer);
            }
            else
            {
                Tiff bitMiracleTiffFile = this.channelBitMiracleTiffFiles[channelIndex];

                // Every tag is set again for each page because WriteDirectory closes the current
                // directory and the next page starts a new one. ROWSPERSTRIP equal to height
                // stores the whole frame as strip 0.
                bitMiracleTiffFile.SetField(TiffTag.IMAGEWIDTH, this.width);
                bitMiracleTiffFile.SetField(TiffTag.IMAGELENGTH, this.height);
                bitMiracleTiffFile.SetField(TiffTag.SAMPLESPERPIXEL, 1);
                bitMiracleTiffFile.SetField(TiffTag.BITSPERSAMPLE, this.pixelBytes * 8);
                bitMiracleTiffFile.SetField(TiffTag.ORIENTATION, BitMiracle.LibTiff.Classic.Orientation.TOPLEFT);
                bitMiracleTiffFile.SetField(TiffTag.ROWSPERSTRIP, this.height);
                bitMiracleTiffFile.SetField(TiffTag.XRESOLUTION, 96.0);
                bitMiracleTiffFile.SetField(TiffTag.YRESOLUTION, 96.0);
                bitMiracleTiffFile.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);
                bitMiracleTiffFile.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                bitMiracleTiffFile.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);

                // Any other value, including "None", writes uncompressed pages.
                if (this.compression == "ZIP")
                {
                    bitMiracleTiffFile.SetField(TiffTag.COMPRESSION, Compression.DEFLATE);
                }
                else if (this.compression == "LZW")
                {
                    bitMiracleTiffFile.SetField(TiffTag.COMPRESSION, Compression.LZW);
                }
                else
                {
                    bitMiracleTiffFile.SetField(TiffTag.COMPRESSION, Compression.NONE);
                }

                bitMiracleTiffFile.SetField(TiffTag.FILLORDER, FillOrder.MSB2LSB);
                bitMiracleTiffFile.SetField(TiffTag.SUBFILETYPE, FileType.PAGE);

                // Holds the zero-based page index and the expected plane total, e.g. the third
                // page of a 50-plane stack is (2, 50); Convert.ToUInt16 throws OverflowException
                // above 65535.
                bitMiracleTiffFile.SetField(TiffTag.PAGENUMBER, Convert.ToUInt16(this.channelImageCount[channelIndex] - 1), Convert.ToUInt16(this.planes));

                // Only the first page carries the OME header, a BinaryOnly block pointing at the
                // companion; its GUID is kept so FinalizeWriting can add this file's TiffData
                // entry.
                if (this.channelImageCount[channelIndex] == 1)
                {
                    Byte[] metadataInfo = omeXmlWriter.GenerateTiffMetadataBytes(out String tiffFileGuid);

                    this.channelTiffFileGuids[channelIndex] = tiffFileGuid;

                    bitMiracleTiffFile.SetField(TiffTag.IMAGEDESCRIPTION, metadataInfo);
                }

                bitMiracleTiffFile.WriteEncodedStrip(0, image, length);

                bitMiracleTiffFile.WriteDirectory();
            }

            // The projection reads the caller's managed array, not the Jetraw-prepared staging
            // buffer.
            if (this.project == true)
            {
                ImageFunctions.MaxProjectImage(this.channelMaxProjections[channelIndex], image, this.width, this.height, this.pixelBytes);
            }

            return null;
        }

        /// <summary>
        /// Saves projections, closes every file, appends a TiffData entry for each channel that got
        /// a GUID, then resets so InitializeWriting can run again. A run whose initialization
        /// failed only has its files closed. Returns the first error or null.
        /// </summary>
        public String FinalizeWriting()
        {
            String error = null;

            // Projections are saved only for a fully initialized run; AbortWriting clears project
            // to skip them.
            if (this.project == true && this.initialized == true)
            {
                error = this.SaveMaxProjections();
            }

            // compression still holds the last run's value, so only the list that run filled is
            // closed.
            if (this.compression == "Jetraw")
            {
                foreach (IntPtr jetTif in this.channelJetrawTiffFiles)
                {
                    IntPtr jetHandle = jetTif;
                    JetrawTiff.jetraw_tiff_close(ref jetHandle);
                }
            }
            else
            {
                foreach (Tiff tif in this.channelBitMiracleTiffFiles)
                {
                    tif.Close();
                    tif.Dispose();
                }
            }

            // The initialized test in the loop condition skips linking when initialization failed.
            // Because of ??, once an error is set no later TryAppendTiffData runs, so the
            // remaining channels stay unlinked.
            for (Int32 i = 0; this.initialized == true && i < this.channelNames.Count; i++)
            {
                if (this.channelTiffFileGuids[i] != null)
                {
                    error = error ?? this.omeXmlWriter.TryAppendTiffData(this.channelTiffFileNames[i], this.channelTiffFileGuids[i], i, this.planes, this.timePoint);
                }
            }

            // InitializeWriting appends to these lists rather than replacing them, so they must be
            // empty before the next run.
            this.channelPaths.Clear();
            this.channelBitMiracleTiffFiles.Clear();
            this.channelJetrawTiffFiles.Clear();
            this.channelTiffFileNames.Clear();
            this.channelTiffFileGuids.Clear();
            this.channelImageCount.Clear();
            this.channelMaxProjections.Clear();

            this.initialized = false;

            return error;
        }

        /// <summary>
        /// Clears project so FinalizeWriting skips saving projections; the files are still closed
        /// and linked in the companion. project stays false until the next InitializeWriting sets
        /// it.
        /// </summary>
        public String AbortWriting()
        {
            this.project = false;

            return this.FinalizeWriting();
        }

        /// <summary>
        /// Requires [P] and [S] and forbids [CH], matching InitializeWriting, which replaces only
        /// [P] and [S] in the directory. The file parameter is not read.
        /// </summary>
        public String ValidateDirectory(String directory, String file)
        {
            if (!directory.Contains("[P]"))
            {
                return "Directory name must contain position name, add '[P]' string.";
            }

            if (!directory.Contains("[S]"))
            {
                return "Directory name must contain settings name, add '[S]' string.";
            }

            if (directory.Contains("[CH]"))
            {
                return "Directory name must not contain channel name, remove '[CH]' string.";
            }

            if (Validation.IsValidFileName(directory) == false)
            {
                return "Directory name can not contain invalid characters.";
            }

            return null;
        }

        /// <summary>
        /// [CH] and [T] are required because InitializeWriting substitutes both into each file
        /// name, giving distinct names per channel and time point; [Z] is rejected since all planes
        /// share one file.
        /// </summary>
        public String ValidateFile(String file, String directory)
        {
            if (!file.Contains("[CH]"))
            {
                return "File name must contain channel name, add '[CH]' string.";
            }

            if (!file.Contains("[T]"))
            {
                return "File name must contain time pont, add '[T]' string.";
            }

            if (file.Contains("[Z]"))
            {
                return "File name must not contain plane, remove '[Z]' string.";
            }

            if (Validation.IsValidFileName(file) == false)
            {
                return "File name can not contain invalid characters.";
            }

            return null;
        }

        /// <summary>
        /// "Jetraw" passes only when the constructor's probe left jetrawError null; any value other
        /// than the four listed gets an error message.
        /// </summary>
        public String ValidateCompression(String compression)
        {
            if (compression == "LZW")
            {
                return null;
            }
            else if (compression == "ZIP")
            {
                return null;
            }
            else if (compression == "None")
            {
                return null;
            }
            else if (compression == "Jetraw")
            {
                return this.jetrawError;
            }

            return "Compression '" + compression + "' is not supported. Valid value is 'None', 'ZIP' or 'LZW'.";
        }

        /// <summary>
        /// Every projection setting is accepted.
        /// </summary>
        public String ValidateProject(Boolean project)
        {
            return null;
        }

        /// <summary>
        /// Writes each channel's maximum as an uncompressed single-page TIFF, named like its stack,
        /// inside the channel directory plus "_max". Returns at the first file that cannot be
        /// opened, leaving later channels unsaved.
        /// </summary>
        private String SaveMaxProjections()
        {
            for (Int32 i = 0; i < this.channelNames.Count; i++)
            {
                String channel = this.file.Replace("[T]", timePoint.ToString("0000")).Replace("[CH]", this.channelNames[i]);

                String savePath = System.IO.Path.Combine(this.channelPaths[i] + "_max", channel + ".tif");

                using (Tiff tif = Tiff.Open(savePath, "w"))
                {
                    if (tif == null)
                    {
                        return "Could not open file '" + savePath + "' for writing.";
                    }

                    tif.SetField(TiffTag.IMAGEWIDTH, this.width);
                    tif.SetField(TiffTag.IMAGELENGTH, this.height);
                    tif.SetField(TiffTag.SAMPLESPERPIXEL, 1);
                    tif.SetField(TiffTag.BITSPERSAMPLE, this.pixelBytes * 8);
                    tif.SetField(TiffTag.ORIENTATION, BitMiracle.LibTiff.Classic.Orientation.TOPLEFT);
                    tif.SetField(TiffTag.ROWSPERSTRIP, this.height);
                    tif.SetField(TiffTag.XRESOLUTION, 96.0);
                    tif.SetField(TiffTag.YRESOLUTION, 96.0);
                    tif.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);
                    tif.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                    tif.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
                    tif.SetField(TiffTag.COMPRESSION, Compression.NONE);
                    tif.SetField(TiffTag.FILLORDER, FillOrder.MSB2LSB);

                    tif.WriteEncodedStrip(0, this.channelMaxProjections[i], this.width * this.height * this.pixelBytes);

                    tif.Close();
                }
            }

            return null;
        }
    }
}
