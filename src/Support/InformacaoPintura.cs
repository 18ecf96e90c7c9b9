/*
 * Holds one geographic polyline plus collections of polylines, polygons and booleans, all
 * initialised empty so that a new instance has no null members.
 */
using System.Collections.ObjectModel;
using Solribex.Mathematics.Model.Geographic;

namespace Solribex.Maquina.Controladores.Modelo.Veiculo.Support
{
    public class InformacaoPintura
    {
        public InformacaoPintura()
        {
            LinhaPrincipal = GeoPolyLine2D.Zero;
            LinhasSecoes = [];
            PolygonosSecoes = [];
            StatusSecoes = [];
        }

        public GeoPolyLine2D LinhaPrincipal { get; set; }
        public Collection<GeoPolyLine2D> LinhasSecoes { get; set; }
        public Collection<GeoPolygon2D> PolygonosSecoes { get; set; }
        public Collection<bool> StatusSecoes { get; set; }
    }  
}
