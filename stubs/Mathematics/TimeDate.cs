// Stand-in for Solribex.Mathematics.Model.TimeDate: a coarse (whole-second) instant counted from the
// Solribex epoch, taken here as 2000-01-01T00:00:00Z.
namespace Solribex.Mathematics.Model.TimeDate
{
    public readonly struct CoarseSolribexEpochDateTime
    {
        private static readonly DateTime Epoca = new(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private readonly long segundos;

        private CoarseSolribexEpochDateTime(long segundos) => this.segundos = segundos;

        public static CoarseSolribexEpochDateTime Now => new((DateTime.UtcNow - Epoca).Ticks / TimeSpan.TicksPerSecond);

        public DateTime ToLocalDateTime() => Epoca.AddSeconds(segundos).ToLocalTime();
    }
}
