namespace RHINO2IFC.Export
{
    // Neutral 3D point (model units, Z-up).
    public readonly struct ExportPoint
    {
        public double X { get; } public double Y { get; } public double Z { get; }
        public ExportPoint(double x, double y, double z) { X = x; Y = y; Z = z; }
    }

    // Diffuse (RGB) colour of an exported body.
    public readonly struct ExportColor
    {
        public byte R { get; } public byte G { get; } public byte B { get; }
        public ExportColor(byte r, byte g, byte b) { R = r; G = g; B = b; }
        /// <summary>
        /// Fallback colour for bodies that have no colour of their own.
        /// </summary>
        public static ExportColor DefaultGray { get; } = new ExportColor(180, 180, 180);
    }
}
