/*
 * Builds and edits the OME-XML companion file that ties per-channel TIFF stacks together, plus the
 * short BinaryOnly headers embedded in each TIFF. TryCreateOmeXml or TryOpenOmeXml first records
 * the companion's path, file name and UUID. The Generate methods embed that name and UUID
 * alongside a fresh per-file UUID. TryAppendTiffData later patches SizeT and inserts a TiffData
 * entry before the closing tags. Editing works at fixed byte positions, so it depends on the exact
 * text layout TryCreateOmeXml writes.
 */
using System;
using System.Collections.Generic;
using DeviceCamera.ImageData;
using System.Linq;
using System.Text;
using System.IO;

namespace DeviceCamera.ImageWriters
{
    class OMEXmlWriter
    {
        /// <summary>
        /// The companion's UUID without the urn:uuid: prefix, as a 36-character GUID string.
        /// </summary>
        private String omeXmlGuid;
        private String omeXmlFileName;
        private String omeXmlFilePath;

        public OMEXmlWriter()
        {
        }

        /// <summary>
        /// Writes a new companion file, replacing any existing one through FileMode.Create, with a
        /// new UUID and one Channel element per name. Returns null on success or a message on I/O
        /// or access failure. channelColors needs at least as many entries as channelNames.
        /// </summary>
        public String TryCreateOmeXml(String omeXmlFilePath, String name, Int32 width, Int32 height, Int32 planes, Int32 pixelBytes, ImageMetadata metadata, List<String> channelNames, List<ImageColor> channelColors)
        {
            this.omeXmlGuid = Guid.NewGuid().ToString();

            this.omeXmlFileName = Path.GetFileName(omeXmlFilePath);

            this.omeXmlFilePath = omeXmlFilePath;

            List<String> channelInfoList = new List<String>();

            for (Int32 i = 0; i < channelNames.Count; i++)
            {
                // Colors are packed RGBA with alpha in the low byte and written as signed decimal,
                // so the unchecked casts turn red 0xFF0000FF into -16776961, and the default -1 is
                // 0xFFFFFFFF.
                Int32 rgba32 = -1; // Default is WHITE

                // RED

                if (channelColors[i] == ImageColor.Red)
                {
                    rgba32 = unchecked((Int32)0xFF0000FF);
                }

                // GREEN

                if (channelColors[i] == ImageColor.Green)
                {
                    rgba32 = unchecked((Int32)0x00FF00FF);
                }

                // BLUE

                if (channelColors[i] == ImageColor.Blue)
                {
                    rgba32 = unchecked((Int32)0x0000FFFF);
                }

                // CYAN

                if (channelColors[i] == ImageColor.Cyan)
                {
                    rgba32 = unchecked((Int32)0x00FFFFFF);
                }

                // MAGENTA

                if (channelColors[i] == ImageColor.Magenta)
                {
                    rgba32 = unchecked((Int32)0xFF00FFFF);
                }

                // YELLOW

                if (channelColors[i] == ImageColor.Yellow)
                {
                    rgba32 = unchecked((Int32)0xFFFF00FF);
                }

                // SecurityElement.Escape escapes XML special characters in the name, and Invariant
                // formatting keeps numbers independent of the current culture.
                String channel = FormattableString.Invariant($"        <Channel ID=\"Channel:{i + 1}\" Name=\"{System.Security.SecurityElement.Escape(channelNames[i])}\" Color=\"{rgba32}\" SamplesPerPixel=\"1\"/>");

                channelInfoList.Add(channel);
            }

            String pixels;

            // SizeT starts as "0"; TryAppendTiffData overwrites it in place, in the spaces that
            // follow it.
            pixels = $"    <Pixels ID=\"Pixels:1\" SizeT=\"0\"" +
                FormattableString.Invariant($"      SizeX=\"{width}\" SizeY=\"{height}\" SizeZ=\"{planes}\" SizeC=\"{channelNames.Count}\" PhysicalSizeX=\"{metadata.VoxelXSize}\" PhysicalSizeY=\"{metadata.VoxelYSize}\"");
      
            // PhysicalSizeZ is written only when VoxelZSize has a value, while the
            // PhysicalSizeZUnit attribute below is always written.
            if (metadata.VoxelZSize.HasValue)
            {
                pixels += FormattableString.Invariant($" PhysicalSizeZ=\"{metadata.VoxelZSize}\"");
            }

            pixels += $" PhysicalSizeXUnit=\"µm\" PhysicalSizeYUnit=\"µm\" PhysicalSizeZUnit=\"µm\"";

            if (metadata.TimeInterval.HasValue)
            {
                pixels += FormattableString.Invariant($" TimeIncrement=\"{metadata.TimeInterval}\" TimeIncrementUnit=\"s\"");
            }

            pixels += $" DimensionOrder=\"XYZCT\" Type=\"uint16\">";

            String closePixels = "    </Pixels>";

            // This layout fixes two offsets used elsewhere. The UUID starts at byte 60: the
            // 38-character declaration, then CRLF, then the 20 characters of <OME UUID="urn:uuid:.
            // The file also ends with 31 bytes of closing Pixels, Image and OME tags, which
            // TryAppendTiffData overwrites.
            String omeXmlText = $"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
              $"<OME UUID=\"urn:uuid:{this.omeXmlGuid}\" xmlns=\"http://www.openmicroscopy.org/Schemas/OME/2016-06\" " +
                "xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"http://www.openmicroscopy.org/Schemas/OME/2016-06 " +
                "http://www.openmicroscopy.org/Schemas/OME/2016-06/ome.xsd\">\r\n" +
              $"<Image ID=\"Image:1\" Name=\"{System.Security.SecurityElement.Escape(name)}\">\r\n" +
              $"{pixels}\r\n" +
              $"{String.Join("\r\n", channelInfoList)}\r\n" +
              $"{closePixels}\r\n" +
              "</Image>\r\n" +
              "</OME>";

            Byte[] bytes = System.Text.Encoding.UTF8.GetBytes(omeXmlText);

            try
            {
                using (Stream stream = new FileStream(this.omeXmlFilePath, FileMode.Create))
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return "Could not create ome-tiff companion file.";
            }

            return null;
        }

        /// <summary>
        /// Takes the UUID from an existing companion by reading the 36 bytes at offset 60, where
        /// TryCreateOmeXml places it; the rest of the file is not checked.
        /// </summary>
        public String TryOpenOmeXml(String omeXmlFilePath)
        {
            this.omeXmlFileName = Path.GetFileName(omeXmlFilePath);

            this.omeXmlFilePath = omeXmlFilePath;

            Int32 indexOuidInFile = 60; // zero indexed

            Byte[] bytes = new Byte[36];

            try
            {
                using (Stream stream = new FileStream(this.omeXmlFilePath, FileMode.Open, FileAccess.Read))
                {
                    stream.Seek(indexOuidInFile, SeekOrigin.Begin);

                    stream.Read(bytes, 0, bytes.Length);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return "Could not read ome-tiff companion file.";
            }

            this.omeXmlGuid = System.Text.Encoding.UTF8.GetString(bytes);

            return null;
        }

        /// <summary>
        /// Returns the per-file OME header as UTF-8 bytes for a LibTiff IMAGEDESCRIPTION. Each call
        /// draws a new GUID, returned through tiffFileGuid, and references whichever companion name
        /// and UUID were last stored.
        /// </summary>
        public Byte[] GenerateTiffMetadataBytes(out String tiffFileGuid)
        {
            tiffFileGuid = Guid.NewGuid().ToString();

            String xmlString =
                 "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
                $"<OME UUID=\"urn:uuid:{tiffFileGuid}\" " +
                 "xmlns=\"http://www.openmicroscopy.org/Schemas/OME/2016-06\" " +
                 "xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
                 "xsi:schemaLocation=\"http://www.openmicroscopy.org/Schemas/OME/2016-06 " +
                 "http://www.openmicroscopy.org/Schemas/OME/2016-06/ome.xsd\">\r\n" +
                $"    <BinaryOnly MetadataFile=\"{this.omeXmlFileName}\" UUID=\"urn:uuid:{this.omeXmlGuid}\"/>\r\n" +
                 "</OME>";

            Byte[] bytes = System.Text.Encoding.UTF8.GetBytes(xmlString);

            return bytes;
        }

        /// <summary>
        /// Same text as GenerateTiffMetadataBytes, returned as a string for the description
        /// parameter of jetraw_tiff_open.
        /// </summary>
        public String GenerateTiffMetadataString(out String tiffFileGuid)
        {
            tiffFileGuid = Guid.NewGuid().ToString();

            String xmlString =
                 "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
                $"<OME UUID=\"urn:uuid:{tiffFileGuid}\" " +
                 "xmlns=\"http://www.openmicroscopy.org/Schemas/OME/2016-06\" " +
                 "xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
                 "xsi:schemaLocation=\"http://www.openmicroscopy.org/Schemas/OME/2016-06 " +
                 "http://www.openmicroscopy.org/Schemas/OME/2016-06/ome.xsd\">\r\n" +
                $"    <BinaryOnly MetadataFile=\"{this.omeXmlFileName}\" UUID=\"urn:uuid:{this.omeXmlGuid}\"/>\r\n" +
                 "</OME>";

            return xmlString;
        }

        /// <summary>
        /// Adds one TiffData entry mapping planes pages of tiffFileName, starting at IFD 0, to
        /// channel channelIndex and time index timePoint - 1, and sets SizeT to timePoint. E.g.
        /// time point 3, channel 1 and 50 planes give FirstT="2" FirstC="1" PlaneCount="50" and
        /// SizeT="3". A null name or GUID throws ArgumentNullException; I/O failures return a
        /// message.
        /// </summary>
        public String TryAppendTiffData(String tiffFileName, String tiffFileGuid, Int32 channelIndex, Int32 planes, Int32 timePoint)
        {
            if (tiffFileName == null)
            {
                throw new ArgumentNullException(nameof(tiffFileName));
            }

            if (tiffFileGuid == null)
            {
                throw new ArgumentNullException(nameof(tiffFileGuid));
            }

            String imageEnd = FormattableString.Invariant($"        <TiffData FirstT=\"{timePoint - 1}\" FirstC=\"{channelIndex}\" FirstZ=\"0\" IFD=\"0\" PlaneCount=\"{planes}\"><UUID FileName=\"{System.Security.SecurityElement.Escape(tiffFileName)}\">urn:uuid:{tiffFileGuid}</UUID></TiffData>\r\n") +
                               "    </Pixels>\r\n" +
                               "</Image>\r\n" +
                               "</OME>";

            String sizeT = FormattableString.Invariant($"SizeT=\"{timePoint}\"");

            // Seeking 31 bytes back from the end lands on the start of the closing tags. The entry
            // is written there followed by the same closing tags, so the file stays well formed
            // and the next call can repeat this.
            Int32 imageEndBytes = -31;
            Byte[] imageEndArray = System.Text.Encoding.UTF8.GetBytes(imageEnd);

            // SizeT follows the image name, whose byte length varies, so its byte offset is looked
            // up in the file; ASCII decoding keeps one character per byte. A wider SizeT value
            // such as "10" takes one of the spaces that follow it.
            Byte[] sizeTArray = System.Text.Encoding.UTF8.GetBytes(sizeT);

            try
            {
                Int32 sizeTBytes = System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(this.omeXmlFilePath)).IndexOf("SizeT=\"", StringComparison.Ordinal);
                if (sizeTBytes < 0)
                {
                    return "Could not write into ome-tiff companion file.";
                }

                using (Stream stream = new FileStream(this.omeXmlFilePath, FileMode.Open, FileAccess.Write))
                {
                    stream.Seek(sizeTBytes, SeekOrigin.Begin);

                    stream.Write(sizeTArray, 0, sizeTArray.Length);

                    stream.Seek(imageEndBytes, SeekOrigin.End);

                    stream.Write(imageEndArray, 0, imageEndArray.Length);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return "Could not write into ome-tiff companion file.";
            }

            return null;
        }
    }
}
