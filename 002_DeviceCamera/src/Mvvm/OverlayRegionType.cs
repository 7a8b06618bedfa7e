/*
 * Lists the two kinds of overlay region: a point or a line.
 */
namespace DeviceCamera.Mvvm
{
    public enum OverlayRegionType
    {
        Point,
        Line,
    }
}
