using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Mathematics.Model.Dimensions.PlaneAngle;
using Solribex.Mathematics.Model.Geographic;
using Solribex.Mathematics.Model.Geometry;
using Solribex.Mathematics.Model.Geometry.DoublePrecision;
using Solribex.Mathematics.Model.Geometry.SinglePrecision;
using Point2D = Solribex.Mathematics.Model.Geometry.SinglePrecision.Point2D;

namespace Solribex.Maquina.Controladores.Modelo.Veiculo.Extensions
{
    public static class MathUtils
    {
        /// <summary>
        /// Calcula a direção de um vetor, a partir de um ponto 0,0 em N
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        public static float VectorAngle(float x, float y)
        {
            // Converts the counter-clockwise-from-east angle into a clockwise-from-north heading,
            // for example (0,1) gives 90 and then 0.
            return -(VectorAnglePlus90(x, y) - 90);
        }

        /// <summary>
        /// Verfica se deve ser simplificado com base na tolerancia em cm.
        /// </summary>
        /// <param name="points"></param>
        /// <param name="tolerance"></param>
        /// <returns></returns>
        public static bool MustBeSimplified(IReadOnlyList<Point2D> points, float tolerance)
        {
            // Checks whether any interior point lies farther than the tolerance from the chord
            // joining the first and last points.
            Validation.Requires.NotNull(points, nameof(points));

            //se a quantidade de pontos for maior ou igual a 1000 retorna true direto por performance.
            if (points.Count >= 1000)
                return true;

            // With fewer than three points the loop does not run and the result is false.
            int lastPointIndex = points.Count - 1;
            for (int i = 1; i < lastPointIndex; i++)
            {
                double distancia = DistancePointToLine(points[i], points[0], points[lastPointIndex]);
                if (distancia > tolerance)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Verfica se deve ser simplificado com base na tolerancia em cm.
        /// </summary>
        /// <param name="positions"></param>
        /// <param name="tolerance"></param>
        /// <returns></returns>
        public static bool MustBeSimplified(IReadOnlyList<Position2D> positions, float tolerance)
        {
            Validation.Requires.NotNull(positions, nameof(positions));

            //se a quantidade de pontos for maior ou igual a 1000 retorna true direto por performance.
            if (positions.Count >= 1000)
                return true;

            // All points are projected into the UTM zone of the first point so distances are in
            // metres; an empty list fails here.
            UtmZoneRelative zone = new UtmZoneRelative(positions[0]);
            List<Point2D> points = Position2DToPoint2D(ImmutableCollectionsMarshal.AsImmutableArray(positions.ToArray()), zone).ToList();

            int lastPointIndex = points.Count - 1;
            for (int i = 1; i < lastPointIndex; i++)
            {
                double distancia = DistancePointToLine(points[i], points[0], points[lastPointIndex]);
                if (distancia > tolerance)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Intersects two geographic segments after projecting both into the zone of the first
        /// segment's start point.
        /// </summary>
        public static bool GetLineIntersection(GeoEdge2D geoEdge0, GeoEdge2D geoEdge1, out Position2D position)
        {
            UtmZoneRelative utmZoneRelative = new UtmZoneRelative(geoEdge0.StartPoint);

            Edge2D metricEdge0 = new Edge2D(utmZoneRelative.ConvertGeoToUtm(geoEdge0.StartPoint).ToMetrePoint().ToSinglePrecision(), utmZoneRelative.ConvertGeoToUtm(geoEdge0.EndPoint).ToMetrePoint().ToSinglePrecision());
            Edge2D metricEdge1 = new Edge2D(utmZoneRelative.ConvertGeoToUtm(geoEdge1.StartPoint).ToMetrePoint().ToSinglePrecision(), utmZoneRelative.ConvertGeoToUtm(geoEdge1.EndPoint).ToMetrePoint().ToSinglePrecision());

            // Calculando as variáveis de direção para cada linha
            float a1 = metricEdge0.EndPoint.X - metricEdge0.StartPoint.X;
            float b1 = metricEdge0.EndPoint.Y - metricEdge0.StartPoint.Y;

            float a2 = metricEdge1.EndPoint.X - metricEdge1.StartPoint.X;
            float b2 = metricEdge1.EndPoint.Y - metricEdge1.StartPoint.Y;

            // Calculando os parâmetros de interseção para ambas as linhas
            float t = (-b1 * (metricEdge0.StartPoint.X - metricEdge1.StartPoint.X) + a1 * (metricEdge0.StartPoint.Y - metricEdge1.StartPoint.Y)) / (-a2 * b1 + a1 * b2);
            float s = (a2 * (metricEdge0.StartPoint.Y - metricEdge1.StartPoint.Y) - b2 * (metricEdge0.StartPoint.X - metricEdge1.StartPoint.X)) / (-a2 * b1 + a1 * b2);

            // Verificando se há interseção
            if (t >= 0 && t <= 1 && s >= 0 && s <= 1)
            {
                // The point is rebuilt along the first segment using s, then converted back to
                // geographic coordinates.
                PositionUtm2D utmPosition = new PositionUtm2D(new Metre(metricEdge0.StartPoint.X + s * a1), new Metre(metricEdge0.StartPoint.Y + s * b1));
                position = utmZoneRelative.ConvertUtmToGeo(utmPosition);
                return true;
            }
            else
            {
                position = Position2D.Zero;
                return false;
            }
        }

        public static float RadToDeg(float rad)
        {
            return (180 / (float)Math.PI) * rad;
        }

        public static float DegToRad(float deg)
        {
            return ((float)Math.PI / 180) * deg;
        }

        public static ImmutableArray<Point2D> Position2DToPoint2D(ImmutableArray<Position2D> positions, UtmZoneRelative referencePoint)
        {
            return positions.Select(x =>
            {
                var utmPosition = referencePoint.ConvertGeoToUtm(x);
                return utmPosition.ToMetrePoint().ToSinglePrecision();
            }).ToImmutableArray();
        }

        public static ImmutableArray<Position2D> Point2DToPosition2D(ImmutableArray<Point2D> points, UtmZoneRelative referencePoint)
        {
            return points.Select(x =>
            {
                var utmPosition = new PositionUtm2D(new Metre(x.X), new Metre(x.Y));
                return referencePoint.ConvertUtmToGeo(utmPosition);
            }).ToImmutableArray();
        }

        /// <summary>
        /// Tranforma um angulo entre -180 e 180 em um angulo entre 0 e 360, exemplo se entrar -90 sairar 270
        /// </summary>
        /// <param name="angle"></param>
        /// <returns></returns>
        public static ArcDegree AbsAngle(this ArcDegree angle)
        {
            // Adding 360 before the last modulo keeps negative input positive, for example -90
            // gives 270 and 450 gives 90.
            return new ArcDegree((360f + (angle.Value % 360))) % 360;
        }

        /// <summary>
        /// Calcula a diferença de angulos, o retorno pode ser positivo ou negativo, o valor absoluto é a diferença do angulo.
        /// O signal é direção da menor distancia.
        /// </summary>
        public static ArcDegree DeltaAngle(ArcDegree angle1, ArcDegree angle2)
        {
            var currHeadingDegreeAbs = AbsAngle(angle1).Value;
            var referenceHeadingDegreeAbs = AbsAngle(angle2).Value;
            // The raw difference lies in [0,360); 180 minus |d-180| folds it into the shorter arc,
            // for example 350 and 10 give 20.
            var absDeltaHeading = Math.Abs(currHeadingDegreeAbs - referenceHeadingDegreeAbs);
            // The sign flips when angle1 is larger or the short way crosses zero, but not both,
            // giving the direction of the shorter turn.
            int multiplyingFactor = (currHeadingDegreeAbs > referenceHeadingDegreeAbs) != (absDeltaHeading >= 180)
                ? -1
                : 1;
            return new ArcDegree((180 - Math.Abs(absDeltaHeading - 180)) * multiplyingFactor);
        }

        /// <summary>
        /// Simplifies in three passes on projected points: drop near neighbours, drop sharp turns,
        /// then drop points close to the current straight run.
        /// </summary>
        public static GeoPolyLine2D SimplifySeba(this GeoPolyLine2D line, Metre distanciaTolerancia, ArcDegree deltaAngle)
        {
            // Lines of three or fewer points are returned unchanged.
            if (line.Points.Count <= 3)
                return line;

            UtmZoneRelative zone = new UtmZoneRelative(line.Points[0]);
            var points = new List<Point2D>(line.Points.Select(x => zone.ConvertGeoToUtm(x).ToMetrePoint().ToSinglePrecision()).ToArray());
            int beginIndex = 0;
            //Remove Pontos com distancia pequena(a tolerancia).
            for (int i = 1; i < points.Count; i++)
            {
                Point2D pointA = points[beginIndex];
                Point2D pointB = points[i];

                double distance = pointA.Distance(pointB);

                if (distance < distanciaTolerancia.Value)
                    continue;

                // Once a point is at least the tolerance away from the anchor, the points skipped
                // in between are removed and i is moved back to match.
                int count = i - beginIndex - 1;

                points.RemoveRange(beginIndex + 1, count);
                i -= count;

                beginIndex = i;
            }

            // Trailing points all within tolerance of the last anchor are removed, but the last
            // original point is kept so the line still ends where it did.
            if (beginIndex < points.Count - 2)
            {
                points.RemoveRange(beginIndex + 1, points.Count - beginIndex - 2);
            }

            //Remove pontos cuja mudança de direção passa do delta de angulo.
            for (int i = 2; i < points.Count; i++)
            {
                Point2D pointA = points[i - 2];
                Point2D pointB = points[i - 1];

                ArcDegree angulo1 = GetAngleAndMagnitudeFromEdge(new Edge2D(pointA, pointB)).Item1;

                pointA = points[i - 1];
                pointB = points[i];
                ArcDegree angulo2 = GetAngleAndMagnitudeFromEdge(new Edge2D(pointA, pointB)).Item1;

                // Compares the heading of the edge entering point i-1 with the edge leaving it.
                var deltaAngleResult = angulo1.DeltaAngleAbs(angulo2);

                if (deltaAngleResult <= deltaAngle)
                    continue;

                // A turn above the limit removes the far point and rechecks the same index against
                // the next one.
                points.RemoveAt(i);
                i--;
            }

            //Remove Pontos que criam uma reta paralela com distancia menor que a tolerancia.
            beginIndex = 0;
            for (int i = 2; i < points.Count; i++)
            {
                // The reference line passes through the anchor and the point after it; later
                // points within tolerance of that line are candidates for removal.
                var linha = new Line2D(points[beginIndex].ToDoublePrecision(), points[beginIndex + 1].ToDoublePrecision());
                var distancia = linha.DistanceFromPointNormal(points[i].ToDoublePrecision());

                if (Math.Abs(distancia) < distanciaTolerancia.Value)
                    continue;

                // Removes the points between the anchor and the last point on the line, which ends
                // the straight run and becomes the new anchor.
                int count = i - beginIndex - 2;

                points.RemoveRange(beginIndex + 1, count);
                i -= count;

                beginIndex = i - 1;
            }

            if (beginIndex < points.Count - 1)
            {
                points.RemoveRange(beginIndex + 1, points.Count - beginIndex - 2);
            }

            // Projected points are converted back with the same zone used for projecting.
            return new GeoPolyLine2D(points.Select(x => zone.ConvertUtmToGeo(new PositionUtm2D(new Metre(x.X), new Metre(x.Y)))).ToArray());
        }

        /// <summary>
        /// Caclula o angulo da aresta de maneira geográfica.
        /// </summary>
        /// <param name="edge"></param>
        /// <returns></returns>
        public static Tuple<ArcDegree, double> GetAngleAndMagnitudeFromGeoEdge(GeoEdge2D edge)
        {
            UtmZoneRelative zone = new UtmZoneRelative(edge.StartPoint);

            // The edge is projected into the zone of its own start point so direction and length
            // are in metres.
            var line = UtmConversions.ToUtm(edge, zone).ToMetreEdge().SegmentOf();

            double angleRad = Math.Atan2(line.Direction.Y, line.Direction.X);
            double angleDeg = angleRad * 180 / Math.PI;
            // Adding 540 and taking modulo 360 turns the atan2 range (-180,180] into [0,360) with
            // a half-turn offset, for example 0 becomes 180.
            angleDeg = (angleDeg + 540) % 360;

            return new Tuple<ArcDegree, double>(new ArcDegree(angleDeg), line.Magnitude);
        }

        public static Tuple<ArcDegree, double> GetAngleAndMagnitudeFromEdge(Edge2D edge)
        {
            var line = edge.SegmentOf();
            double angleRad = Math.Atan2(line.Direction.Y, line.Direction.X);
            double angleDeg = angleRad * 180 / Math.PI;
            angleDeg = (angleDeg + 540) % 360;
            return new Tuple<ArcDegree, double>(new ArcDegree(angleDeg), line.Magnitude);
        }

        /// <summary>
        /// Calcula a diferença (Absoluta) entre dois angulos.
        /// </summary>
        /// <param name="degree"></param>
        /// <param name="angleToCompare"></param>
        /// <returns></returns>
        public static ArcDegree DeltaAngleAbs(this ArcDegree degree, ArcDegree angleToCompare)
        {
            var currHeadingDegreeAbs = degree.AbsAngle().Value;
            var referenceHeadingDegreeAbs = angleToCompare.AbsAngle().Value;
            var absDeltaHeading = Math.Abs(currHeadingDegreeAbs - referenceHeadingDegreeAbs);
            // Folds the difference into [0,180], the unsigned shorter arc between the two
            // headings.
            return new ArcDegree(180.0f - Math.Abs(absDeltaHeading - 180.0f));
        }

        /// <summary>
        /// Returns the angle counter-clockwise from the positive x axis in [0,360); axis cases are
        /// handled first to avoid dividing by zero in the atan.
        /// </summary>
        private static float VectorAnglePlus90(float x, float y)
        {
            if (x == 0)
                return (y > 0 ? 90 : (y == 0 ? 0 : 270));
            else if (y == 0)
                return (x >= 0 ? 0 : 180);

            float ret = RadToDeg((float)Math.Atan(y / x));
            if (x < 0 && y < 0) //Q3
                ret = 180 + ret;
            else if (x < 0) //Q2
                ret = 180 + ret; /* ret is negative */
            else if (y < 0) //Q4
                ret = 270 + (90 + ret);
            return ret;
        }

        // Função para calcular a distância entre um ponto e uma reta
        private static float DistancePointToLine(Point2D point, Point2D lineStart, Point2D lineEnd)
        {
            float x0 = lineStart.X;
            float y0 = lineStart.Y;
            float x1 = lineEnd.X;
            float y1 = lineEnd.Y;
            float x = point.X;
            float y = point.Y;

            // Perpendicular distance from the point to the infinite line through both ends; equal
            // ends make the divisor zero.
            return Math.Abs((y1 - y0) * x - (x1 - x0) * y + x1 * y0 - y1 * x0) / (float)Math.Sqrt(Math.Pow(y1 - y0, 2) + Math.Pow(x1 - x0, 2));
        }
    }
}
