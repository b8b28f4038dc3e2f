// Stand-in for vvvv: the vector and matrix types of its utilities that the node uses.
using System.Linq;

namespace VVVV.Utils.VColor
{
    // The node only names this namespace; a type must stand in it for the name to exist.
    internal static class VColor { }
}

namespace VVVV.Utils.VMath
{
    public struct Vector2D
    {
        public double x, y;
        public Vector2D(double x, double y) { this.x = x; this.y = y; }
        public override string ToString() { return $"({x:0.####}, {y:0.####})"; }
    }

    public struct Vector3D
    {
        public double x, y, z;
        public Vector3D(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        public override string ToString() { return $"({x:0.####}, {y:0.####}, {z:0.####})"; }
    }

    public struct Vector4D
    {
        public double x, y, z, w;
        public Vector4D(double x, double y, double z, double w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public override string ToString() { return $"({x:0.####}, {y:0.####}, {z:0.####}, {w:0.####})"; }
    }

    public struct Matrix4x4
    {
        // The sixteen values row by row, m11 first and m44 last.
        public double[] Values;

        public Matrix4x4(double m11, double m12, double m13, double m14, double m21, double m22, double m23, double m24,
                         double m31, double m32, double m33, double m34, double m41, double m42, double m43, double m44)
        {
            Values = new[] { m11, m12, m13, m14, m21, m22, m23, m24, m31, m32, m33, m34, m41, m42, m43, m44 };
        }

        public Matrix4x4 Transpose()
        {
            var transposed = new double[16];
            for (int i = 0; i < 16; i++)
            {
                transposed[i] = Values[i % 4 * 4 + i / 4];
            }
            return new Matrix4x4 { Values = transposed };
        }

        public override string ToString() { return "(" + string.Join(" ", Values.Select(v => v.ToString("0.####"))) + ")"; }
    }
}
