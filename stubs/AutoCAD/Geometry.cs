// Stands in for AutoCAD's Autodesk.AutoCAD.Geometry, which can't be had here: only the members
// that the plug-in calls, computed for real.
using System;
using System.Globalization;
using System.Linq;

namespace Autodesk.AutoCAD.Geometry
{
  public struct Vector2d
  {
    public Vector2d(double x, double y) { X = x; Y = y; }

    public double X { get; }

    public double Y { get; }

    public Vector2d RotateBy(double angle)
    {
      return new Vector2d(X * Math.Cos(angle) - Y * Math.Sin(angle), X * Math.Sin(angle) + Y * Math.Cos(angle));
    }

    public static Vector2d operator /(Vector2d v, double d) { return new Vector2d(v.X / d, v.Y / d); }
  }

  public struct Point2d
  {
    public Point2d(double x, double y) { X = x; Y = y; }

    public double X { get; }

    public double Y { get; }

    public static Point2d operator +(Point2d p, Vector2d v) { return new Point2d(p.X + v.X, p.Y + v.Y); }

    public static Vector2d operator -(Point2d a, Point2d b) { return new Vector2d(a.X - b.X, a.Y - b.Y); }
  }

  public struct Vector3d
  {
    public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

    public double X { get; }

    public double Y { get; }

    public double Z { get; }

    internal Vector3d GetNormal()
    {
      var length = Math.Sqrt(X * X + Y * Y + Z * Z);
      return new Vector3d(X / length, Y / length, Z / length);
    }

    internal Vector3d CrossProduct(Vector3d v)
    {
      return new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
    }
  }

  public struct Point3d
  {
    public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }

    public static Point3d Origin { get { return new Point3d(0, 0, 0); } }

    public double X { get; }

    public double Y { get; }

    public double Z { get; }

    public Point3d TransformBy(Matrix3d m) { return m.Apply(this); }

    public static Vector3d operator -(Point3d a, Point3d b) { return new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }

    /// <summary>
    /// Reads "x,y" or "x,y,z", as a point is typed and as the drawing file holds it; null for other text.
    /// </summary>
    internal static Point3d? Parse(string text)
    {
      var values = text.Split(',').Select(s => { double v; return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : (double?)null; }).ToArray();
      if (values.Length < 2 || values.Length > 3 || values.Any(v => !v.HasValue))
        return null;
      return new Point3d(values[0].Value, values[1].Value, values.Length == 3 ? values[2].Value : 0);
    }

    /// <summary>
    /// This gives x,y,z without the parentheses that AutoCAD's Point3d.ToString puts around the
    /// coordinates.
    /// </summary>
    public override string ToString()
    {
      return string.Join(",", new[] { X, Y, Z }.Select(v => v.ToString("R", CultureInfo.InvariantCulture)));
    }
  }

  /// <summary>
  /// A 4x4 matrix, row by row, that transforms a point given as a column.
  /// </summary>
  public struct Matrix3d
  {
    private readonly double[] m_;

    private Matrix3d(params double[] m) { m_ = m; }

    public static Matrix3d Displacement(Vector3d v)
    {
      return new Matrix3d(1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1);
    }

    /// <summary>
    /// The plane's X axis comes from the arbitrary axis algorithm, as for AutoCAD's object coordinate systems.
    /// </summary>
    public static Matrix3d PlaneToWorld(Vector3d normal)
    {
      var n = normal.GetNormal();
      var near = Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64;
      var x = (near ? new Vector3d(0, 1, 0) : new Vector3d(0, 0, 1)).CrossProduct(n).GetNormal();
      var y = n.CrossProduct(x);
      return new Matrix3d(x.X, y.X, n.X, 0, x.Y, y.Y, n.Y, 0, x.Z, y.Z, n.Z, 0, 0, 0, 0, 1);
    }

    public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
    {
      var u = axis.GetNormal();
      double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
      var rotation = new Matrix3d(
        t * u.X * u.X + c, t * u.X * u.Y - s * u.Z, t * u.X * u.Z + s * u.Y, 0,
        t * u.X * u.Y + s * u.Z, t * u.Y * u.Y + c, t * u.Y * u.Z - s * u.X, 0,
        t * u.X * u.Z - s * u.Y, t * u.Y * u.Z + s * u.X, t * u.Z * u.Z + c, 0,
        0, 0, 0, 1);
      return Displacement(center - Point3d.Origin) * rotation * Displacement(Point3d.Origin - center);
    }

    public static Matrix3d operator *(Matrix3d a, Matrix3d b)
    {
      var m = new double[16];
      for (var i = 0; i < 16; i++)
        for (var k = 0; k < 4; k++)
          m[i] += a.m_[i / 4 * 4 + k] * b.m_[k * 4 + i % 4];
      return new Matrix3d(m);
    }

    /// <summary>
    /// Gauss-Jordan elimination with partial pivoting.
    /// </summary>
    public Matrix3d Inverse()
    {
      var a = (double[])m_.Clone();
      var inv = Displacement(new Vector3d(0, 0, 0)).m_;
      for (var col = 0; col < 4; col++)
      {
        var pivot = Enumerable.Range(col, 4 - col).OrderByDescending(r => Math.Abs(a[r * 4 + col])).First();
        for (var k = 0; k < 4; k++)
        {
          Swap(a, pivot * 4 + k, col * 4 + k);
          Swap(inv, pivot * 4 + k, col * 4 + k);
        }
        var p = a[col * 4 + col];
        for (var k = 0; k < 4; k++)
        {
          a[col * 4 + k] /= p;
          inv[col * 4 + k] /= p;
        }
        for (var r = 0; r < 4; r++)
        {
          var f = a[r * 4 + col];
          if (r == col || f == 0)
            continue;
          for (var k = 0; k < 4; k++)
          {
            a[r * 4 + k] -= f * a[col * 4 + k];
            inv[r * 4 + k] -= f * inv[col * 4 + k];
          }
        }
      }
      return new Matrix3d(inv);
    }

    private static void Swap(double[] m, int i, int j)
    {
      var t = m[i];
      m[i] = m[j];
      m[j] = t;
    }

    internal Point3d Apply(Point3d p)
    {
      var m = m_;
      Func<int, double> row = r => m[r * 4] * p.X + m[r * 4 + 1] * p.Y + m[r * 4 + 2] * p.Z + m[r * 4 + 3];
      return new Point3d(row(0), row(1), row(2));
    }
  }
}
