// Stand-in for Solribex.Mathematics dimensions (Length, PlaneAngle, Speed, Area): small unit-carrying values
// (metre, kilometre, degree, radian, km/h, m², hectare) with the conversions and operators the module uses.
using System.Globalization;

namespace Solribex.Mathematics.Model.Dimensions.Length
{
    /// <summary>A length in metres.</summary>
    public readonly record struct Metre(double Value)
    {
        public static Metre Zero => default;

        public static Metre operator -(Metre a) => new(-a.Value);
        public static Metre operator *(Metre a, double k) => new(a.Value * k);
        public static bool operator <(Metre a, Metre b) => a.Value < b.Value;
        public static bool operator >(Metre a, Metre b) => a.Value > b.Value;
    }

    /// <summary>A length in kilometres.</summary>
    public readonly record struct Kilometre(double Value)
    {
        public Metre ToMetre() => new(Value * 1000.0);
    }

    /// <summary>The result of a distance measurement between geographic elements.</summary>
    public readonly record struct Distancia(Metre Metre);
}

namespace Solribex.Mathematics.Model.Dimensions.PlaneAngle
{
    /// <summary>A plane angle in degrees (default is 0°). Headings are clockwise from north.</summary>
    public readonly record struct ArcDegree(double Value)
    {
        /// <summary>C# remainder semantics: the sign follows the dividend.</summary>
        public static ArcDegree operator %(ArcDegree a, double divisor) => new(a.Value % divisor);
        public static bool operator <=(ArcDegree a, ArcDegree b) => a.Value <= b.Value;
        public static bool operator >=(ArcDegree a, ArcDegree b) => a.Value >= b.Value;
    }

    /// <summary>A plane angle in radians.</summary>
    public readonly record struct Radiano(double Value);

    public static class Conversion
    {
        public static Radiano ToRadian(ArcDegree angulo) => new(angulo.Value * Math.PI / 180.0);
    }
}

namespace Solribex.Mathematics.Model.Dimensions.Speed
{
    /// <summary>A speed in kilometres per hour.</summary>
    public readonly record struct KilometrePerHour(double Value)
    {
        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture) + " km/h";
    }
}

namespace Solribex.Mathematics.Model.Dimensions.Area
{
    /// <summary>An area in square metres (the base unit of area).</summary>
    public readonly record struct SquareMetre(double Value)
    {
        public Hectare ToHectare() => new(Value / 10000.0);

        /// <summary>Converts a value in square metres to the base unit of area, which is the square metre itself.</summary>
        public static double ConverterParaBase(double valor) => valor;
    }

    /// <summary>An area in hectares (10 000 m²).</summary>
    public readonly record struct Hectare(double Value);
}
