/*
 * Converts between geographic positions and metres east and north of one fixed origin, through a
 * UTM zone taken relative to that origin, and wraps the Hospedeiro calls the tests repeat. Guia
 * starts the device and leaves it at the origin, Percorrer moves it through east/north points, and
 * Comando sends a state-machine command. Ultimo returns the arguments of the latest event with a
 * given name.
 */
using Exemplo;
using Solribex.Framework.Modelo;
using Solribex.Maquina.Controladores.Modelo.Veiculo.Enum;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Mathematics.Model.Geographic;

namespace Veiculo.Tests;

/// <summary>
/// Positions in metres east and north of one origin, and the guidance device started there.
/// </summary>
static class Trajeto
{
    public static readonly Position2D Origem = new(-23.5, -47.5);
    /// <summary>
    /// Ponto(0, 0) maps back to Origem, which the A-B tests rely on when they compare A with
    /// Origem.
    /// </summary>
    private static readonly UtmZoneRelative zona = new(Origem);

    public static Position2D Ponto(double leste, double norte) => zona.ConvertUtmToGeo(new PositionUtm2D(new Metre(leste), new Metre(norte)));

    public static (double Leste, double Norte) Metros(Position2D posicao)
    {
        var utm = zona.ConvertGeoToUtm(posicao);
        // Rounded to 0.1 m so that round trips through geographic coordinates compare equal to the
        // exact metres in the tests.
        return (Math.Round(utm.X.Value, 1), Math.Round(utm.Y.Value, 1));
    }

    public static GeoPolyLine2D Linha(params (double Leste, double Norte)[] pontos) => new(pontos.Select(p => Ponto(p.Leste, p.Norte)));

    public static async Task Percorrer(this Hospedeiro hospedeiro, params (double Leste, double Norte)[] pontos)
    {
        foreach (var (leste, norte) in pontos)
            await hospedeiro.Mover(Ponto(leste, norte), 0, 8);
    }

    /// <summary>A guidance device (type 1) started at the origin.</summary>
    public static async Task<Hospedeiro> Guia(double largura = 12, bool sensorPreciso = true, Action<string>? relatar = null)
    {
        var hospedeiro = new Hospedeiro(relatar ?? (_ => { }));
        await hospedeiro.IniciarDispositivo(1, largura, sensorPreciso);
        // The first move gives the device a position at the origin before any test step.
        await hospedeiro.Mover(Origem, 0, 8);
        return hospedeiro;
    }

    public static Task<DomainEvent> Comando(this Hospedeiro hospedeiro, ComandoMaquinaDeEstadosModelo comando) =>
        hospedeiro.Fabrica.ComandoVeiculoComandoMaquinaDeEstadosAlterado(hospedeiro.Identidade!, comando, CancellationToken.None);

    /// <summary>
    /// Last throws if no event with that name has been published.
    /// </summary>
    public static object?[] Ultimo(this Hospedeiro hospedeiro, string evento) => hospedeiro.Eventos.Todos(evento).Last();
}
