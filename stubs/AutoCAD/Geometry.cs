// Stand-in for AutoCAD's Autodesk.AutoCAD.Geometry: only what the RalvaNo plug-in calls.
namespace Autodesk.AutoCAD.Geometry
{
    public readonly struct Point3d
    {
        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public override string ToString() => "(" + X + "," + Y + "," + Z + ")";
    }
}
