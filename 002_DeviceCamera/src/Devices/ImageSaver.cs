/*
 * Writes the images of an ImageBuffer to disk on one background thread, using one of three TIFF
 * writers chosen by a format string. StartSavingImages stores the storage settings and the buffer
 * in fields and wakes the thread. Run reads those fields and initializes the writer. It then
 * repeatedly copies newly arrived images for every channel and view until each has Planes images
 * or an abort is requested, finalizes the writer and signals completion. AbortSavingImages and
 * WaitSavingComplete block on that completion signal, and Dispose stops the thread. Static
 * validators check settings against the writers of an instance registered through SetImageSaver.
 */
using DeviceCamera.ImageData;
using DeviceCamera.ImageWriters;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace DeviceCamera.Devices
{
    public class ImageSaver : IDisposable
    {
        // Storage settings.
        private string storagePath;
        /// <summary>
        /// Like storagePath, these are written by StartSavingImages on the caller's thread and read
        /// by Run on the write thread once it is woken.
        /// </summary>
        private string storageDirectory;
        private string storageFile;
        private string storageFormat;
        private string storageCompression;
        private bool storageProject;

        private int timePoint;

        // Settings names.
        private string positionName;
        private string settingsName;

        /// <summary>
        /// Run checks this only before each pass over the buffer, so a pass already under way
        /// completes before an abort takes effect.
        /// </summary>
        private bool abortSaving;

        private ImageBuffer imageBuffer;
        /// <summary>
        /// Starts unset so Run blocks until StartSavingImages or Dispose sets it.
        /// </summary>
        private ManualResetEventSlim writeThreadWakeUpEvent = new ManualResetEventSlim(false);
        /// <summary>
        /// Starts set so that waiting before any save has started returns at once; it is reset at
        /// each start and set again by Run after the writer is finalized.
        /// </summary>
        private ManualResetEventSlim writeThreadFinishedEvent = new ManualResetEventSlim(true);
        private Thread writeThread;
        private bool writeThreadTerminate;

        private OMETiffStackWriter imageWriterOMETiffStack;
        private TiffStackWriter imageWriterTiffStack;
        private TiffImageWriter imageWriterTiffImage;

        private bool disposed;

        /// <summary>
        /// Creates all three writers up front, the OME-TIFF one from the device settings, and
        /// starts the single write thread, which then waits for work.
        /// </summary>
        public ImageSaver(DeviceSettings deviceSettings)
        {
            imageWriterOMETiffStack = new OMETiffStackWriter(deviceSettings);
            imageWriterTiffStack = new TiffStackWriter();
            imageWriterTiffImage = new TiffImageWriter();

            writeThreadTerminate = false;
            writeThread = new Thread(new ThreadStart(Run));
            writeThread.Priority = ThreadPriority.Normal;
            writeThread.Start();
        }

        /// <summary>
        /// Returns null in every case; the save itself runs on the write thread, so the caller
        /// returns before any image is written.
        /// </summary>
        public string StartSavingImages(string path, string directory, string file, string format, string compression,
            bool project, string positionName, string settingsName, int timePoint, ImageBuffer imageBuffer)
        {
            // A save still running, left by an acquisition that ended without waiting for it or
            // aborting it, is aborted first, so its fields and its finished signal stay its own.
            AbortSavingImages();

            storagePath = path;
            storageDirectory = directory;
            storageFile = file;
            storageFormat = format;
            storageCompression = compression;
            storageProject = project;

            this.positionName = positionName;
            this.settingsName = settingsName;
            this.timePoint = timePoint;

            this.imageBuffer = imageBuffer;

            // Reset comes before the wake-up so that a WaitSavingComplete call made right after
            // this one blocks until Run sets the event again.
            writeThreadFinishedEvent.Reset();
            writeThreadWakeUpEvent.Set();

            return null;
        }

        /// <summary>
        /// Raises the abort flag, blocks until Run reports finished, then clears the flag so the
        /// next save is not aborted; with no save running it returns at once.
        /// </summary>
        public string AbortSavingImages()
        {
            abortSaving = true;
            writeThreadFinishedEvent.Wait();
            abortSaving = false;
            return null;
        }

        /// <summary>
        /// Blocks until the current save finishes. If no save is running, this returns at once.
        /// </summary>
        public string WaitSavingComplete()
        {
            writeThreadFinishedEvent.Wait();
            return null;
        }

        /// <summary>
        /// Second calls do nothing. Run sees the terminate flag only after it wakes again, so if a
        /// save is running, Join blocks until that save has been finalized.
        /// </summary>
        public void Dispose()
        {
            if (!disposed)
            {
                disposed = true;
                writeThreadTerminate = true;
                writeThreadWakeUpEvent.Set();
                writeThread.Join();
            }
        }

        /// <summary>
        /// Shared instance used by every static validator except ValidateFormat; SetImageSaver must
        /// have been given one before those validators are called.
        /// </summary>
        private static ImageSaver imageSaver;

        public static void SetImageSaver(ImageSaver imageSaver)
        { 
            ImageSaver.imageSaver = imageSaver;
        }

        /// <summary>
        /// Returns an error message for an unknown format, or null when the format is one of the
        /// three accepted names; the other validators follow the same null-means-valid convention.
        /// </summary>
        public static string ValidateFormat(string format)
        {
            if (format != "TIFF Image" && format != "TIFF Stack" && format != "OME-TIFF Stack")
            {
                return "Format '" + format + "' is not supported.";
            }
            return null;
        }

        /// <summary>
        /// The format is checked first so that GetImageWriter, which throws on unknown formats, is
        /// reached only with a valid one; the argument order differs between ValidateDirectory and
        /// ValidateFile.
        /// </summary>
        public static string ValidateDirectory(string format, string directory, string file)
        {
            if (ValidateFormat(format) != null)
                return "Format is not supported. Directory can not be validated.";

            return imageSaver.GetImageWriter(format).ValidateDirectory(directory, file);
        }

        public static string ValidateFile(string format, string file, string directory)
        {
            if (ValidateFormat(format) != null)
                return "Format is not supported. File can not be validated.";

            return imageSaver.GetImageWriter(format).ValidateFile(file, directory);
        }

        public static string ValidateCompression(string format, string compression)
        {
            if (ValidateFormat(format) != null)
                return "Format is not supported. Compression can not be validated.";

            return imageSaver.GetImageWriter(format).ValidateCompression(compression);
        }

        public static string ValidateProject(string format, bool project)
        {
            if (ValidateFormat(format) != null)
                return "Format is not supported. Projection can not be validated.";

            return imageSaver.GetImageWriter(format).ValidateProject(project);
        }

        private IImageWriter GetImageWriter(string format)
        {
            if (format == "OME-TIFF Stack")
                return imageWriterOMETiffStack;
            else if (format == "TIFF Stack")
                return imageWriterTiffStack;
            else if (format == "TIFF Image")
                return imageWriterTiffImage;
            else
                throw new ArgumentException("Format not supported.", "format");
        }

        private void Run()
        {
            while (true)
            {
                // Reset right after waking so the next iteration blocks again until the next
                // start; when woken by Dispose, the loop exits instead of saving.
                writeThreadWakeUpEvent.Wait();
                writeThreadWakeUpEvent.Reset();

                if (writeThreadTerminate)
                    break;

                bool end = false;

                int numChannels = imageBuffer.Size.Channels;
                int numViews = imageBuffer.Size.Views;

                int[,] imageIndices = new int[numChannels, Math.Max(numViews, 2)];
                Array.Clear(imageIndices, 0, imageIndices.Length);

                List<string> names = new List<string>();
                List<ImageColor> colors = new List<ImageColor>();

                // Names get one entry per channel when there is a single view, else one per
                // channel and view, e.g. channel Ch1 with two views gives Ch1_View1 and Ch1_View2;
                // colors get one entry per channel and view.
                for (int c = 0; c < imageBuffer.Size.Channels; c++)
                {
                    if (numViews == 1)
                    {
                        names.Add(imageBuffer.GetChannelSettings(c).Name);
                    }
                    else
                    {
                        for (int v = 0; v < numViews; v++)
                        {
                            names.Add(imageBuffer.GetChannelSettings(c).Name + "_View" + (v + 1).ToString());
                        }
                    }
                    for (int v = 0; v < numViews; v++)
                    {
                        colors.Add(imageBuffer.GetChannelSettings(c).Color);
                    }
                }

                IImageWriter imageWriter = GetImageWriter(storageFormat);
                // A writer that could not open its files writes nothing; it is still finalized.
                end = imageWriter.InitializeWriting(storagePath, storageDirectory, storageFile, storageCompression, 
                    storageProject, imageBuffer.Size.Width, imageBuffer.Size.Height, imageBuffer.Size.Planes, 
                    imageBuffer.PixelBytes, imageBuffer.GetMetadata(), names, colors) != null;

                // Each pass writes the images that arrived since the previous pass, so saving can
                // proceed while the buffer is still being filled.
                while (!end && !abortSaving)
                {
                    for (int c = 0; c < numChannels; c++)
                    {
                        for (int v = 0; v < numViews; v++)
                        {
                            int numImages = imageBuffer.GetImageCount(c, v).Value;
                            // Resumes at the first image not yet written for this channel and
                            // view.
                            for (int i = imageIndices[c, v]; i < numImages; i++)
                            {
                                int? imageNumber;
                                ImageSize imageSize;
                                byte[] bytes = imageBuffer.GetImage(c, v, i, out imageNumber, out imageSize);
                                // Images go to a flat index c * numViews + v, e.g. zero-based
                                // channel 1, view 2 of three views gives 5; the length is width
                                // times height times bytes per pixel, e.g. 512 x 512 x 2 = 524288.
                                imageWriter.WriteImage(bytes, c * numViews + v, imageSize.Width * imageSize.Height * imageBuffer.PixelBytes);
                                // Progress is reported after each image, so the buffer always
                                // knows how many images of this channel and view are saved.
                                imageBuffer.SetImageSavedCount(c, v, i + 1);
                            }
                            imageIndices[c, v] = numImages;
                        }
                    }

                    // The flag becomes true when any channel-view index still differs from Planes,
                    // so end is set and the loop stops only once every channel and view has Planes
                    // images written.
                    bool allImagesWritten = false;
                    for (int c = 0; c < numChannels; c++)
                    {
                        for (int v = 0; v < numViews; v++)
                        {
                            if (imageIndices[c, v] != imageBuffer.Size.Planes)
                            {
                                allImagesWritten = true;
                                break;
                            }
                        }
                    }
                    end = !allImagesWritten;
                }

                // Reached after completion, abort or failed initialization; the finished event is
                // set last, so callers of AbortSavingImages and WaitSavingComplete are released
                // only after the files are finalized.
                imageWriter.FinalizeWriting();
                writeThreadFinishedEvent.Set();
            }
        }
    }
}
