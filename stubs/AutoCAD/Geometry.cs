// Stand-in for AutoCAD (Autodesk.AutoCAD.Geometry): points, vectors and affine transforms.
namespace Autodesk.AutoCAD.Geometry
{
    public struct Point3d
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

        public Vector3d GetVectorTo(Point3d point)
        {
            return new Vector3d(point.X - X, point.Y - Y, point.Z - Z);
        }

        public Point3d TransformBy(Matrix3d transform)
        {
            double[] result = transform.Apply(X, Y, Z, 1);
            return new Point3d(result[0], result[1], result[2]);
        }
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }

        public double Y { get; }

        public double Z { get; }

        public Vector3d TransformBy(Matrix3d transform)
        {
            double[] result = transform.Apply(X, Y, Z, 0);
            return new Vector3d(result[0], result[1], result[2]);
        }
    }

    /// <summary>
    /// A 4x4 matrix by rows; the last row is 0, 0, 0, 1.
    /// </summary>
    public struct Matrix3d
    {
        private readonly double[] elements;

        public Matrix3d(double[] data)
        {
            elements = (double[])data.Clone();
        }

        public static Matrix3d Identity
        {
            get { return new Matrix3d(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 }); }
        }

        public static Matrix3d Displacement(Vector3d vector)
        {
            return new Matrix3d(new double[] { 1, 0, 0, vector.X, 0, 1, 0, vector.Y, 0, 0, 1, vector.Z, 0, 0, 0, 1 });
        }

        internal double[] Apply(double x, double y, double z, double w)
        {
            double[] result = new double[3];
            for (int row = 0; row < 3; row++)
            {
                // Only the first three rows are used, with no division by the fourth. The results
                // therefore match AutoCAD only for matrices whose last row is 0, 0, 0, 1.
                result[row] = elements[row * 4] * x + elements[row * 4 + 1] * y + elements[row * 4 + 2] * z + elements[row * 4 + 3] * w;
            }

            return result;
        }
    }
}
