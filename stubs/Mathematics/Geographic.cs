// Stand-in for Solribex.Mathematics.Model.Geographic: WGS84 positions in degrees, polylines, polygons and
// edges, and a real UTM (transverse Mercator, Krüger series) projection relative to a reference point.
using System.Collections;
using System.Globalization;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Mathematics.Model.Geometry.DoublePrecision;
using Edge2D = Solribex.Mathematics.Model.Geometry.SinglePrecision.Edge2D;

namespace Solribex.Mathematics.Model.Geographic
{
    /// <summary>A geographic position (WGS84), latitude and longitude in degrees.</summary>
    public readonly struct Position2D : IEquatable<Position2D>
    {
        /// <summary>Mean Earth radius (IUGG), used by the spherical distances.</summary>
        private const double RaioMedio = 6371008.8;

        public Position2D(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }
        public double Longitude { get; }

        public static Position2D Zero => default;

        /// <summary>The position itself (callers treat positions and nullable positions alike).</summary>
        public Position2D Value => this;

        /// <summary>The position itself: there is no other representation to centralise into.</summary>
        public Position2D SingletonCentralMathematics() => this;

        /// <summary>Great-circle distance in metres (haversine on the mean-radius sphere).</summary>
        public double DistanceTo(Position2D destino)
        {
            double f1 = Rad(Latitude), f2 = Rad(destino.Latitude);
            double df = f2 - f1, dl = Rad(destino.Longitude - Longitude);
            double h = Math.Pow(Math.Sin(df / 2), 2) + Math.Cos(f1) * Math.Cos(f2) * Math.Pow(Math.Sin(dl / 2), 2);
            return 2 * RaioMedio * Math.Asin(Math.Min(1, Math.Sqrt(h)));
        }

        /// <summary>Distance along the rhumb line (constant bearing) on the mean-radius sphere.</summary>
        public Distancia RhumbDistanceTo(Position2D destino)
        {
            double f1 = Rad(Latitude), f2 = Rad(destino.Latitude), df = f2 - f1;
            double dl = Rad(Math.IEEERemainder(destino.Longitude - Longitude, 360));
            double dPsi = Math.Log(Math.Tan(Math.PI / 4 + f2 / 2) / Math.Tan(Math.PI / 4 + f1 / 2));
            double q = Math.Abs(dPsi) > 1e-12 ? df / dPsi : Math.Cos(f1);
            return new Distancia(new Metre(Math.Sqrt(df * df + q * q * dl * dl) * RaioMedio));
        }

        /// <summary>Offset of <paramref name="a"/> from <paramref name="b"/>, measured in b's UTM zone.</summary>
        public static DiferencaGeo2D operator -(Position2D a, Position2D b)
        {
            var p = new UtmZoneRelative(b).ConvertGeoToUtm(a);
            return new DiferencaGeo2D(Math.Sqrt(p.X.Value * p.X.Value + p.Y.Value * p.Y.Value));
        }

        public static bool operator ==(Position2D a, Position2D b) => a.Equals(b);
        public static bool operator !=(Position2D a, Position2D b) => !a.Equals(b);
        public bool Equals(Position2D outro) => Latitude.Equals(outro.Latitude) && Longitude.Equals(outro.Longitude);
        public override bool Equals(object? obj) => obj is Position2D outro && Equals(outro);
        public override int GetHashCode() => HashCode.Combine(Latitude, Longitude);
        public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"({Latitude:F7}; {Longitude:F7})");

        internal static double Rad(double graus) => graus * Math.PI / 180.0;
    }

    /// <summary>Difference of two positions; DistanceBase is the planar distance in metres.</summary>
    public readonly record struct DiferencaGeo2D(double DistanceBase);

    /// <summary>A metric position (X = east, Y = north) in metres.</summary>
    public readonly struct PositionUtm2D : IEquatable<PositionUtm2D>
    {
        public PositionUtm2D(Metre x, Metre y)
        {
            X = x;
            Y = y;
        }

        public Metre X { get; }
        public Metre Y { get; }

        public static PositionUtm2D Zero => default;

        /// <summary>The metric point (same as <see cref="ToMetrePoint"/>).</summary>
        public Point2D Value => ToMetrePoint();

        public Point2D ToMetrePoint() => new(X.Value, Y.Value);

        /// <summary>Euclidean distance.</summary>
        public Metre Distance(PositionUtm2D outro) =>
            new(Math.Sqrt(Math.Pow(outro.X.Value - X.Value, 2) + Math.Pow(outro.Y.Value - Y.Value, 2)));

        public bool Equals(PositionUtm2D outro) => X.Equals(outro.X) && Y.Equals(outro.Y);
        public override bool Equals(object? obj) => obj is PositionUtm2D outro && Equals(outro);
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"({X.Value:F3} E; {Y.Value:F3} N)");
    }

    /// <summary>
    /// UTM projection (WGS84, k0 = 0.9996) in the zone of a reference position. Results are offsets in metres
    /// from the reference point (east, north), so the reference converts to <see cref="PositionUtm2D.Zero"/>.
    /// </summary>
    public sealed class UtmZoneRelative
    {
        private const double A = 6378137.0, F = 1 / 298.257223563, K0 = 0.9996;
        private static readonly double E = Math.Sqrt(F * (2 - F)), N = F / (2 - F);
        private static readonly double Raio = A / (1 + N) * (1 + N * N / 4 + Math.Pow(N, 4) / 64 + Math.Pow(N, 6) / 256);
        // Krüger series coefficients to order n^6 (Karney 2011): forward (alfa) and inverse (beta).
        private static readonly double[] Alfa =
        [
            N / 2 - 2 * N * N / 3 + 5 * Math.Pow(N, 3) / 16 + 41 * Math.Pow(N, 4) / 180 - 127 * Math.Pow(N, 5) / 288 + 7891 * Math.Pow(N, 6) / 37800,
            13 * N * N / 48 - 3 * Math.Pow(N, 3) / 5 + 557 * Math.Pow(N, 4) / 1440 + 281 * Math.Pow(N, 5) / 630 - 1983433 * Math.Pow(N, 6) / 1935360,
            61 * Math.Pow(N, 3) / 240 - 103 * Math.Pow(N, 4) / 140 + 15061 * Math.Pow(N, 5) / 26880 + 167603 * Math.Pow(N, 6) / 181440,
            49561 * Math.Pow(N, 4) / 161280 - 179 * Math.Pow(N, 5) / 168 + 6601661 * Math.Pow(N, 6) / 7257600,
            34729 * Math.Pow(N, 5) / 80640 - 3418889 * Math.Pow(N, 6) / 1995840,
            212378941 * Math.Pow(N, 6) / 319334400,
        ];
        private static readonly double[] Beta =
        [
            N / 2 - 2 * N * N / 3 + 37 * Math.Pow(N, 3) / 96 - Math.Pow(N, 4) / 360 - 81 * Math.Pow(N, 5) / 512 + 96199 * Math.Pow(N, 6) / 604800,
            N * N / 48 + Math.Pow(N, 3) / 15 - 437 * Math.Pow(N, 4) / 1440 + 46 * Math.Pow(N, 5) / 105 - 1118711 * Math.Pow(N, 6) / 3870720,
            17 * Math.Pow(N, 3) / 480 - 37 * Math.Pow(N, 4) / 840 - 209 * Math.Pow(N, 5) / 4480 + 5569 * Math.Pow(N, 6) / 90720,
            4397 * Math.Pow(N, 4) / 161280 - 11 * Math.Pow(N, 5) / 504 - 830251 * Math.Pow(N, 6) / 7257600,
            4583 * Math.Pow(N, 5) / 161280 - 108847 * Math.Pow(N, 6) / 3991680,
            20648693 * Math.Pow(N, 6) / 638668800,
        ];

        private readonly double meridianoCentral, origemX, origemY;

        public UtmZoneRelative(Position2D referencia)
        {
            int zona = Math.Clamp((int)Math.Floor((referencia.Longitude + 180) / 6) + 1, 1, 60);
            double lat = referencia.Latitude, lon = referencia.Longitude;
            if (lat is >= 56 and < 64 && lon is >= 3 and < 12) zona = 32; // Norway
            if (lat is >= 72 and < 84 && lon is >= 0 and < 42) zona = lon < 9 ? 31 : lon < 21 ? 33 : lon < 33 ? 35 : 37; // Svalbard
            meridianoCentral = zona * 6 - 183;
            (origemX, origemY) = Projetar(referencia);
        }

        public PositionUtm2D ConvertGeoToUtm(Position2D posicao)
        {
            var (x, y) = Projetar(posicao);
            return new PositionUtm2D(new Metre(x - origemX), new Metre(y - origemY));
        }

        public Position2D ConvertUtmToGeo(PositionUtm2D posicao)
        {
            double eta = (posicao.X.Value + origemX) / (K0 * Raio), xi = (posicao.Y.Value + origemY) / (K0 * Raio);
            double xiL = xi, etaL = eta;
            for (int j = 1; j <= 6; j++)
            {
                xiL -= Beta[j - 1] * Math.Sin(2 * j * xi) * Math.Cosh(2 * j * eta);
                etaL -= Beta[j - 1] * Math.Cos(2 * j * xi) * Math.Sinh(2 * j * eta);
            }
            double sinhEta = Math.Sinh(etaL), cosXi = Math.Cos(xiL);
            double tauL = Math.Sin(xiL) / Math.Sqrt(sinhEta * sinhEta + cosXi * cosXi), tau = tauL, e2 = E * E;
            for (int i = 0; i < 10; i++) // Newton iteration for tau = tan(latitude)
            {
                double sigma = Math.Sinh(E * Math.Atanh(E * tau / Math.Sqrt(1 + tau * tau)));
                double tauI = tau * Math.Sqrt(1 + sigma * sigma) - sigma * Math.Sqrt(1 + tau * tau);
                double delta = (tauL - tauI) / Math.Sqrt(1 + tauI * tauI) * (1 + (1 - e2) * tau * tau) / ((1 - e2) * Math.Sqrt(1 + tau * tau));
                tau += delta;
                if (Math.Abs(delta) < 1e-13) break;
            }
            double lon = meridianoCentral + Math.Atan2(sinhEta, cosXi) * 180 / Math.PI;
            return new Position2D(Math.Atan(tau) * 180 / Math.PI, Math.IEEERemainder(lon, 360));
        }

        /// <summary>Transverse Mercator (x east of the central meridian, y from the equator), scaled by k0.</summary>
        private (double X, double Y) Projetar(Position2D p)
        {
            double phi = Position2D.Rad(p.Latitude), lambda = Position2D.Rad(Math.IEEERemainder(p.Longitude - meridianoCentral, 360));
            double tau = Math.Tan(phi), cosL = Math.Cos(lambda);
            double sigma = Math.Sinh(E * Math.Atanh(E * tau / Math.Sqrt(1 + tau * tau)));
            double tauL = tau * Math.Sqrt(1 + sigma * sigma) - sigma * Math.Sqrt(1 + tau * tau);
            double xiL = Math.Atan2(tauL, cosL), etaL = Math.Asinh(Math.Sin(lambda) / Math.Sqrt(tauL * tauL + cosL * cosL));
            double xi = xiL, eta = etaL;
            for (int j = 1; j <= 6; j++)
            {
                xi += Alfa[j - 1] * Math.Sin(2 * j * xiL) * Math.Cosh(2 * j * etaL);
                eta += Alfa[j - 1] * Math.Cos(2 * j * xiL) * Math.Sinh(2 * j * etaL);
            }
            return (K0 * Raio * eta, K0 * Raio * xi);
        }
    }

    /// <summary>A geographic segment.</summary>
    public readonly record struct GeoEdge2D(Position2D StartPoint, Position2D EndPoint)
    {
        /// <summary>Unsigned perpendicular distance in metres from the point to the edge's (infinite) line,
        /// measured in the UTM zone of the start point; for a degenerate edge, the distance to the start.</summary>
        public Distancia DistanceToCross(Position2D ponto)
        {
            var zona = new UtmZoneRelative(StartPoint);
            var linha = new Line2D(default, zona.ConvertGeoToUtm(EndPoint).ToMetrePoint());
            return new Distancia(new Metre(Math.Abs(linha.DistanceFromPointNormal(zona.ConvertGeoToUtm(ponto).ToMetrePoint()))));
        }

        /// <summary>Projects both ends, in the given zone or else in the zone of the start point.</summary>
        public ArestaUtm2D ToUtm(UtmZoneRelative? zona = null)
        {
            zona ??= new UtmZoneRelative(StartPoint);
            return new ArestaUtm2D(zona.ConvertGeoToUtm(StartPoint), zona.ConvertGeoToUtm(EndPoint));
        }
    }

    /// <summary>A projected (metric) segment.</summary>
    public readonly record struct ArestaUtm2D(PositionUtm2D StartPoint, PositionUtm2D EndPoint)
    {
        public Edge2D ToMetreEdge() => new(StartPoint.ToMetrePoint().ToSinglePrecision(), EndPoint.ToMetrePoint().ToSinglePrecision());
    }

    /// <summary>A projected (metric) polygon.</summary>
    public sealed class PoligonoUtm2D(IEnumerable<PositionUtm2D> vertices)
    {
        private readonly PositionUtm2D[] vertices = vertices.ToArray();

        public Polygon2D ToMetrePolygon() => new(vertices.Select(v => v.ToMetrePoint()));
    }

    /// <summary>
    /// A mutable geographic polyline. <see cref="Zero"/> is a new empty line on every access.
    /// AddPoint(p, distanciaMinima) appends p only when it is at least distanciaMinima metres (great-circle)
    /// from the current last point (always when the line is empty).
    /// </summary>
    public sealed class GeoPolyLine2D(IEnumerable<Position2D> pontos) : IEnumerable<Position2D>
    {
        private readonly List<Position2D> pontos = [.. pontos];

        public static GeoPolyLine2D Zero => new([]);

        public IReadOnlyList<Position2D> Points => pontos;
        public int Length => pontos.Count;
        public Position2D this[int indice] => pontos[indice];
        public Position2D? StartPosition => pontos.Count > 0 ? pontos[0] : null;

        /// <summary>Sum of the great-circle lengths of the segments, in metres (0 with fewer than 2 points).</summary>
        public double TotalLength => Enumerable.Range(1, Math.Max(0, pontos.Count - 1)).Sum(i => pontos[i - 1].DistanceTo(pontos[i]));

        public void AddPoint(Position2D ponto) => pontos.Add(ponto);

        public void AddPoint(Position2D ponto, double distanciaMinima)
        {
            if (pontos.Count == 0 || pontos[^1].DistanceTo(ponto) >= distanciaMinima)
                pontos.Add(ponto);
        }

        /// <summary>The recorded outline closed into a polygon.</summary>
        public GeoPolygon2D BlindToNetTopologySuite() => new(this);

        public IEnumerator<Position2D> GetEnumerator() => pontos.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A geographic polygon (ring of vertices, closed implicitly). default == Zero == empty polygon.</summary>
    public readonly struct GeoPolygon2D : IEquatable<GeoPolygon2D>
    {
        private readonly Position2D[]? vertices;

        /// <summary>The polygon of the line's points (a closing point equal to the first is dropped).</summary>
        public GeoPolygon2D(GeoPolyLine2D contorno) => vertices = Anel(contorno.Points);

        public GeoPolygon2D(ref GeoPolyLine2D contorno) : this(contorno) { }

        /// <summary>The polygon of the trail points followed by <paramref name="pontos"/>; a vertex closer than
        /// <paramref name="limitBuffer"/> metres to the previous kept vertex is dropped.</summary>
        public GeoPolygon2D(Position2D[] pontos, Position2D[] rastro, double limitBuffer)
        {
            var mantidos = new List<Position2D>();
            foreach (var p in rastro.Concat(pontos))
                if (mantidos.Count == 0 || mantidos[^1].DistanceTo(p) >= limitBuffer)
                    mantidos.Add(p);
            vertices = Anel(mantidos);
        }

        public static GeoPolygon2D Zero => default;

        private Position2D[] Vertices => vertices ?? [];

        public Position2D this[int indice] => Vertices[indice];

        /// <summary>The outline as a closed polyline (the first vertex repeated at the end); empty if no vertices.</summary>
        public GeoPolyLine2D GeoPolyLine2D => new(Vertices.Length > 0 ? Vertices.Append(Vertices[0]) : []);

        /// <summary>Area in m² (shoelace on the vertices projected in the UTM zone of the first vertex).</summary>
        public double TotalAreaMeterSq => Vertices.Length < 3 ? 0 : ToUtm(new UtmZoneRelative(Vertices[0])).ToMetrePolygon().Area();

        public PoligonoUtm2D ToUtm(UtmZoneRelative zona) => new(Vertices.Select(zona.ConvertGeoToUtm));

        public static bool operator ==(GeoPolygon2D a, GeoPolygon2D b) => a.Equals(b);
        public static bool operator !=(GeoPolygon2D a, GeoPolygon2D b) => !a.Equals(b);
        public bool Equals(GeoPolygon2D outro) => Vertices.AsSpan().SequenceEqual(outro.Vertices);
        public override bool Equals(object? obj) => obj is GeoPolygon2D outro && Equals(outro);
        public override int GetHashCode() => Vertices.Aggregate(Vertices.Length, (h, v) => HashCode.Combine(h, v));

        private static Position2D[] Anel(IEnumerable<Position2D> pontos)
        {
            var anel = pontos.ToList();
            if (anel.Count > 1 && anel[0] == anel[^1])
                anel.RemoveAt(anel.Count - 1);
            return [.. anel];
        }
    }

    public static class UtmConversions
    {
        public static ArestaUtm2D ToUtm(GeoEdge2D aresta, UtmZoneRelative zona) => aresta.ToUtm(zona);
    }

    /// <summary>Operations on polylines done in the UTM zone of the line's first point.</summary>
    public static class GeoUtmConversion
    {
        /// <summary>
        /// The line shifted sideways by <paramref name="deslocamento"/>, positive to the RIGHT of the direction of
        /// travel. Each vertex moves along the (mitred) normal of its adjacent segments, so straight runs stay
        /// exactly parallel. Lines with fewer than 2 distinct points are returned as copies.
        /// </summary>
        public static GeoPolyLine2D TranslateX(GeoPolyLine2D linha, Metre deslocamento)
        {
            if (linha.Length < 2)
                return new GeoPolyLine2D(linha);
            var zona = new UtmZoneRelative(linha[0]);
            var p = linha.Select(zona.ConvertGeoToUtm).Select(u => u.ToMetrePoint()).ToArray();
            // Right-hand unit normal of each segment; degenerate segments borrow a neighbour's normal.
            var normais = new Vector2D?[p.Length - 1];
            for (int i = 0; i < normais.Length; i++)
            {
                var d = new Vector2D(p[i], p[i + 1]);
                normais[i] = d.Length > 1e-9 ? new Vector2D(d.Y, -d.X).Normalize() : null;
            }
            for (int i = 1; i < normais.Length; i++) normais[i] ??= normais[i - 1];
            for (int i = normais.Length - 2; i >= 0; i--) normais[i] ??= normais[i + 1];
            if (normais[0] is null)
                return new GeoPolyLine2D(linha);

            // A closed line (last point == first, as GeoPolygon2D.GeoPolyLine2D gives) is mitred at its joint too.
            bool fechada = p.Length > 3 && linha[0] == linha[^1];
            var resultado = new List<Position2D>(p.Length);
            for (int i = 0; i < p.Length; i++)
            {
                bool junta = fechada && (i == 0 || i == p.Length - 1);
                Vector2D antes = normais[junta ? ^1 : Math.Max(i - 1, 0)]!.Value, depois = normais[junta ? 0 : Math.Min(i, normais.Length - 1)]!.Value;
                var soma = new Vector2D(antes.X + depois.X, antes.Y + depois.Y);
                var n = soma.Length < 1e-9 ? antes : soma.Normalize();
                // Mitre: scale so the offset measured along each adjacent normal is exactly the distance (capped at 4x).
                double escala = deslocamento.Value / Math.Max(n.X * antes.X + n.Y * antes.Y, 0.25);
                resultado.Add(zona.ConvertUtmToGeo(new PositionUtm2D(new Metre(p[i].X + n.X * escala), new Metre(p[i].Y + n.Y * escala))));
            }
            return new GeoPolyLine2D(resultado);
        }

        /// <summary>
        /// The line with one point added at its END, <paramref name="distancia"/> beyond the last point along the
        /// direction of the last (non-degenerate) segment. Lines with fewer than 2 distinct points are returned as copies.
        /// </summary>
        public static GeoPolyLine2D Extend(GeoPolyLine2D linha, Metre distancia)
        {
            var copia = new GeoPolyLine2D(linha);
            if (linha.Length < 2)
                return copia;
            var zona = new UtmZoneRelative(linha[0]);
            var ultimo = zona.ConvertGeoToUtm(linha[^1]).ToMetrePoint();
            for (int i = linha.Length - 2; i >= 0; i--)
            {
                var d = new Vector2D(zona.ConvertGeoToUtm(linha[i]).ToMetrePoint(), ultimo);
                if (d.Length <= 1e-9)
                    continue;
                var u = d.Normalize();
                copia.AddPoint(zona.ConvertUtmToGeo(new PositionUtm2D(new Metre(ultimo.X + u.X * distancia.Value), new Metre(ultimo.Y + u.Y * distancia.Value))));
                break;
            }
            return copia;
        }
    }
}
