// Part of the stand-in for the Datalogics PDF Library (see README.md): colours and the colour
// spaces they are given in.

namespace Datalogics.PDFL
{
    /// <summary>A colour space, known by its PDF name (DeviceRGB, DeviceCMYK, ...).</summary>
    public class ColorSpace
    {
        internal ColorSpace(string name)
        {
            Name = name;
        }

        /// <summary>The DeviceRGB colour space.</summary>
        public static ColorSpace DeviceRGB { get; } = new("DeviceRGB");

        /// <summary>The PDF name of the space.</summary>
        internal string Name { get; }

        /// <summary>Returns the space's PDF name.</summary>
        public override string ToString() => Name;
    }

    /// <summary>A colour: its components and the space they are in.</summary>
    public class Color
    {
        /// <summary>Creates an RGB colour; each component runs from 0 to 1.</summary>
        public Color(double c1, double c2, double c3)
            : this(ColorSpace.DeviceRGB, c1, c2, c3)
        {
        }

        internal Color(ColorSpace space, params double[] components)
        {
            Space = space;
            Components = components;
        }

        /// <summary>The colour space of the components.</summary>
        public ColorSpace Space { get; }

        /// <summary>The components, as many as the space has.</summary>
        internal IReadOnlyList<double> Components { get; }
    }
}
