// Stand-in for the netDxf library, which no package registry serves here.
// Selmelia names only netDxf.Vector3 (its X and Y, in DocumentProcessor's CadDrawingTransform); nothing reads or writes DXF through it.
namespace netDxf
{
    public struct Vector3
    {
        public Vector3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }
}
