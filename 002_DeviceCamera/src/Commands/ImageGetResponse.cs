/*
 * Builds the reply to an image request by cutting a region out of a raw frame with two bytes per
 * pixel and encoding it as Base64. Missing region values default to the full frame size and a
 * centred position. A region that falls outside the frame gives a failed response with no data.
 * The second constructor carries only an error message.
 */
namespace DeviceCamera.Commands
{
    using MicroscopeCommon.Commands;

    // ************************************************************

    public class ImageGetResponse : ResponseGeneric
    {
        public ImageGetResponse(byte[] imageData, ImageData.ImageSize imageSize, ImageGetCommand getImageCommand) : base((string)null)
        {
            // fill in undefined arguments with default size

            int width = getImageCommand.Width ?? imageSize.Width;
            int height = getImageCommand.Height ?? imageSize.Height;
            // Unset offsets centre the region. For example, a 640x480 frame with width 100 and
            // height 50 gives left 270 and top 215.
            int left = getImageCommand.Left ?? imageSize.Width / 2 - width / 2;
            int top = getImageCommand.Top ?? imageSize.Height / 2 - height / 2;

            // The region must lie wholly inside the frame.
            if (width <= 0 || height <= 0 || left < 0 || top < 0 || left + width > imageSize.Width || top + height > imageSize.Height)
            {
                Success = false;
                ErrorMessage = "The image size to get (Top, Left, Width, Height) is not valid!";
                ImageData = null;
                Width = 0;
                Height = 0;                
                return;
            }

            // encode the data into Base64 string (.Net serializes its contents into a Base64 string by default)

            if (width == imageSize.Width)
            {
                // At full width the bounds check forces left to zero, so the requested rows form
                // one contiguous span starting at row top.
                ImageData = System.Convert.ToBase64String(imageData, top * imageSize.Width * 2, width * height * 2);
            }
            else
            {
                // just take the ROI - pixels of the region of interest are not continguous

                var ROIData = new byte[width * height * 2];

                var rowIndex = top * imageSize.Width * 2 + left * 2;
                var ROIIndex = 0;

                var jumpIndex = imageSize.Width * 2;
                var copyIndex = width * 2;

                // Each pass copies one row of width*2 bytes, then moves the source on by a full
                // frame row.
                for (var i = 0; i < height; i++)
                {
                    System.Buffer.BlockCopy(imageData, rowIndex, ROIData, ROIIndex, copyIndex);
                    rowIndex += jumpIndex;
                    ROIIndex += copyIndex;                    
                }

                ImageData = System.Convert.ToBase64String(ROIData, 0, width * height * 2);
            }

            Width = width;
            Height = height;
        }

        public ImageGetResponse(string errorMessage) : base(errorMessage)
        {
            ImageData = null;
            Width = 0;
            Height = 0;
        }

        public int Width { get; }
        public int Height { get; }
        public string ImageData { get; }
    }
}
