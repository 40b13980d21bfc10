// Stand-in for the AutoCAD API, part Autodesk.AutoCAD.Geometry: points and the matrix the plug-in uses.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point2d
    {
        readonly double x, y;
        public Point2d(double x, double y) { this.x = x; this.y = y; }
        public double X => x;
        public double Y => y;
    }

    public struct Point3d
    {
        readonly double x, y, z;
        public Point3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        public double X => x;
        public double Y => y;
        public double Z => z;

        public Point3d TransformBy(Matrix3d m)
        {
            double[] a = m.Elements;
            double w = a[12] * x + a[13] * y + a[14] * z + a[15];
            if (w == 0) w = 1;
            return new Point3d((a[0] * x + a[1] * y + a[2] * z + a[3]) / w,
                               (a[4] * x + a[5] * y + a[6] * z + a[7]) / w,
                               (a[8] * x + a[9] * y + a[10] * z + a[11]) / w);
        }
    }

    /// <summary>A 4×4 transform, row-major; the default value is the identity.</summary>
    public struct Matrix3d
    {
        readonly double[] m;
        public Matrix3d(double[] data)
        {
            if (data == null || data.Length != 16) throw new ArgumentException("eInvalidInput");
            m = (double[])data.Clone();
        }
        public static Matrix3d Identity => new Matrix3d(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });
        internal double[] Elements => m ?? Identity.m;
    }
}
