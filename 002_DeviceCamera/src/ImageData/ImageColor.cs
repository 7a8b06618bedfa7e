/*
 * Names nine colours with fixed integer values, keeping None and Black as separate entries.
 */
namespace DeviceCamera.ImageData
{
    // ***************************************************************

    /// <summary>
    /// An enum which describes colors
    /// </summary>
    public enum ImageColor
    {
        Red = 0,
        Green = 1,
        Blue = 2,
        Cyan = 3,
        Magenta = 4,
        Yellow = 5,
        White = 6,
        None = 7,
        Black = 8
    }
}
