/*
 * Holds how one image channel is displayed: its visibility, name, color, autoscale flag and
 * min/max range. Instances are immutable, and each Set method returns a new copy with one value
 * changed, so callers must keep the returned object. Equality compares all six values, and the
 * hash is built from the same values.
 */
using System;

namespace DeviceCamera.ImageData
{
    public class ChannelDisplaySettings : IEquatable<ChannelDisplaySettings>
    {
        public ChannelDisplaySettings(string name, int pixelBytes)
        {
            Show = true;
            Name = name;
            Color = ImageColor.White;
            Autoscale = true;
            Min = 0;
            // Max is the largest unsigned value a pixel of that many bytes can hold. For example,
            // pixelBytes 1 gives 2^8 - 1 = 255, and pixelBytes 2 gives 65535.
            Max = (int)Math.Pow(2, pixelBytes * 8) - 1;
        }
        public ChannelDisplaySettings(string name, ImageColor color, int pixelBytes)
        {
            Show = true;
            Name = name;
            Color = color;
            Autoscale = true;
            Min = 0;
            Max = (int)Math.Pow(2, pixelBytes * 8) - 1;
        }
        /// <summary>
        /// Takes every value as given, without checking min against max or against the pixel size.
        /// </summary>
        public ChannelDisplaySettings(bool show, string name, ImageColor color, bool autoscale, int min, int max)
        {
            Show = show;
            Name = name;
            Color = color;
            Autoscale = autoscale;
            Min = min;
            Max = max;
        }

        public bool Show { get; }
        public string Name { get; }
        public ImageColor Color { get; }
        public bool Autoscale { get; }
        public int Min { get; }
        public int Max { get; }

        /// <summary>
        /// Leaves this instance unchanged.
        /// </summary>
        public ChannelDisplaySettings SetShow(bool show)
        {
            return new ChannelDisplaySettings(show, Name, Color, Autoscale, Min, Max);
        }
        public ChannelDisplaySettings SetName(string name)
        {
            return new ChannelDisplaySettings(Show, name, Color, Autoscale, Min, Max);
        }
        public ChannelDisplaySettings SetColor(ImageColor color)
        {
            return new ChannelDisplaySettings(Show, Name, color, Autoscale, Min, Max);
        }
        public ChannelDisplaySettings SetAutoscale(bool autoscale)
        {
            return new ChannelDisplaySettings(Show, Name, Color, autoscale, Min, Max);
        }
        public ChannelDisplaySettings SetMin(int min)
        {
            return new ChannelDisplaySettings(Show, Name, Color, Autoscale, min, Max);
        }
        public ChannelDisplaySettings SetMax(int max)
        {
            return new ChannelDisplaySettings(Show, Name, Color, Autoscale, Min, max);
        }

        public override bool Equals(object obj)
        {
            // A null, or an object of another type, becomes null through the as cast and so
            // compares unequal.
            return Equals(obj as ChannelDisplaySettings);
        }

        public bool Equals(ChannelDisplaySettings ibc)
        {
            if (ibc is null)
            {
                return false;
            }
            else if (ReferenceEquals(this, ibc))
            {
                return true;
            }
            else
            {
                // Name uses string value equality, so two distinct string objects with the same
                // text match.
                return Show == ibc.Show &&
                       Name == ibc.Name &&
                       Color == ibc.Color &&
                       Autoscale == ibc.Autoscale &&
                       Min == ibc.Min &&
                       Max == ibc.Max;
            }
        }
        public override int GetHashCode()
        {
            // Joins the text of all six values into one string and hashes it, so instances that
            // are equal under Equals give the same hash.
            return (Show.ToString() + Name + Color.ToString() + Autoscale.ToString() + Min.ToString() + Max.ToString()).GetHashCode();
        }
    }
}
