/*
 * Lists the two photomanipulation region shapes: a point or a line.
 */
namespace DevicePhotomanipulation.Mvvm
{
    public enum PhotomanRegionType
    {
        Point,
        Line
    }
}
