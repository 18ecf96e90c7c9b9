// Stand-in for Solribex.Mathematics.Infraestrutura.KDTree.Typed: a nearest-neighbour index of values keyed by
// geographic position (a plain list, sorted on each query by planar distance in the query point's UTM zone).
using Solribex.Mathematics.Model.Geographic;

namespace Solribex.Mathematics.Infraestrutura.KDTree.Typed
{
    /// <summary>A stored point and its value.</summary>
    public readonly record struct KDTreeEntry<TValor>(Position2D Point, TValor Value);

    public sealed class KDTree<TValor>
    {
        private readonly List<KDTreeEntry<TValor>> entradas = [];

        /// <summary>Number of stored points.</summary>
        public int Size => entradas.Count;

        public void AddPoint(ref Position2D ponto, TValor valor) => entradas.Add(new(ponto, valor));

        /// <summary>Up to <paramref name="quantidade"/> entries, nearest first (ties keep insertion order).</summary>
        public IEnumerable<KDTreeEntry<TValor>> NearestNeighbours(Position2D ponto, int quantidade)
        {
            var zona = new UtmZoneRelative(ponto);
            return entradas
                .Select(e => (Entrada: e, Distancia: zona.ConvertGeoToUtm(e.Point).Distance(PositionUtm2D.Zero).Value))
                .OrderBy(t => t.Distancia)
                .Take(Math.Max(0, quantidade))
                .Select(t => t.Entrada)
                .ToArray();
        }
    }
}
