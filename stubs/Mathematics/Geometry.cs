// Stand-in for Solribex.Mathematics.Model.Geometry (SinglePrecision / DoublePrecision): planar points, edges,
// lines, polygons and vectors in metres (X = east, Y = north), with single/double precision conversions.

namespace Solribex.Mathematics.Model.Geometry
{
    /// <summary>A segment as a unit direction (start → end) and a length.</summary>
    public readonly record struct Segmento2D(DoublePrecision.Vector2D Direction, double Magnitude);
}

namespace Solribex.Mathematics.Model.Geometry.SinglePrecision
{
    public readonly record struct Point2D(float X, float Y)
    {
        public double Distance(Point2D outro)
        {
            double dx = (double)outro.X - X, dy = (double)outro.Y - Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        public DoublePrecision.Point2D ToDoublePrecision() => new(X, Y);
    }

    public readonly record struct Edge2D(Point2D StartPoint, Point2D EndPoint)
    {
        public Segmento2D SegmentOf()
        {
            var direcao = new DoublePrecision.Vector2D(StartPoint.ToDoublePrecision(), EndPoint.ToDoublePrecision());
            return new Segmento2D(direcao.Normalize(), direcao.Length);
        }
    }
}

namespace Solribex.Mathematics.Model.Geometry.DoublePrecision
{
    public readonly record struct Point2D(double X, double Y)
    {
        public SinglePrecision.Point2D ToSinglePrecision() => new((float)X, (float)Y);
    }

    public readonly record struct Vector2D(double X, double Y)
    {
        /// <summary>The vector from <paramref name="de"/> to <paramref name="para"/>.</summary>
        public Vector2D(Point2D de, Point2D para) : this(para.X - de.X, para.Y - de.Y) { }

        internal double Length => Math.Sqrt(X * X + Y * Y);

        /// <summary>The unit vector with the same direction; the zero vector stays zero.</summary>
        public Vector2D Normalize()
        {
            double comprimento = Length;
            return comprimento == 0 ? this : new Vector2D(X / comprimento, Y / comprimento);
        }
    }

    /// <summary>The infinite line through two points.</summary>
    public readonly record struct Line2D(Point2D A, Point2D B)
    {
        /// <summary>
        /// Signed perpendicular distance from <paramref name="p"/> to the line (positive to the left of A→B).
        /// When A == B it is the distance from p to A.
        /// </summary>
        public double DistanceFromPointNormal(Point2D p)
        {
            double dx = B.X - A.X, dy = B.Y - A.Y, comprimento = Math.Sqrt(dx * dx + dy * dy);
            if (comprimento == 0)
                return Math.Sqrt((p.X - A.X) * (p.X - A.X) + (p.Y - A.Y) * (p.Y - A.Y));
            return (dx * (p.Y - A.Y) - dy * (p.X - A.X)) / comprimento;
        }
    }

    /// <summary>A simple polygon given by its vertices (the ring is closed implicitly).</summary>
    public sealed class Polygon2D(IEnumerable<Point2D> pontos)
    {
        private readonly Point2D[] vertices = pontos.ToArray();

        /// <summary>Absolute area by the shoelace formula, in the square of the coordinate unit (m²).</summary>
        public double Area()
        {
            double dobro = 0;
            for (int i = 0; i < vertices.Length; i++)
            {
                Point2D a = vertices[i], b = vertices[(i + 1) % vertices.Length];
                dobro += a.X * b.Y - b.X * a.Y;
            }
            return Math.Abs(dobro) / 2.0;
        }
    }
}
