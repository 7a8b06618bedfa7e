namespace DeviceCamera.ImageWriters
{
    using System.Collections.Generic;
    using ImageData;

    // ***********************************************************************

    public interface IImageWriter
    {
        /// <summary>
        /// Returns file path if OK else an error message
        /// </summary>
        string InitializeWriting(string path, string directory, string file, string compression, bool project, int width, int height, int planes, int pixelBytes, ImageMetadata metadata, List<string> channelNames, List<ImageColor> channelColors);

        /// <summary>
        /// Returns null if OK else an error message
        /// </summary>
        string WriteImage(byte[] imageData, int channelIndex, int length);

        /// <summary>
        /// Returns null if OK else an error message
        /// </summary>
        string FinalizeWriting();

        /// <summary>
        /// Ends writing without finalizing; its return value is not documented here.
        /// </summary>
        string AbortWriting();

        /// <summary>
        /// Returns valid and normalized directory else an error message as a string starting with the prefix "Error:"
        /// </summary>
        string ValidateDirectory(string directory, string file);

        /// <summary>
        /// Returns valid and normalized file else an error message as a string starting with the prefix "Error:"
        /// </summary>
        string ValidateFile(string file, string directory);

        /// <summary>
        /// Returns valid and normalized compression else an error message as a string starting with the prefix "Error:"
        /// </summary>
        string ValidateCompression(string compression);

        /// <summary>
        /// Returns null if project is valid else an error message as a string starting with the prefix "Error:"
        /// </summary>
        string ValidateProject(bool project);
    }
}
