using System.Globalization;
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos.Dados;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladoresEspecificos;
using Solribex.Maquina.Controladores.Modelo.Veiculo.AgregadoVeiculo;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Mathematics.Model.Dimensions.PlaneAngle;
using Solribex.Mathematics.Model.Dimensions.Speed;
using Solribex.Mathematics.Model.Geographic;

namespace Exemplo;

/// <summary>
/// The host's side of the module's events: each one is reported on one line with its arguments and
/// kept, in order, with the arguments as they were.
/// </summary>
public sealed class EventosRelatados(Action<string> relatar) : EventoDominioControladorVeiculo
{
    /// <summary>
    /// Every access locks on this list itself, so an add never interleaves with a snapshot. Callers
    /// read it only through Recebidos.
    /// </summary>
    private readonly List<(string Nome, object?[] Argumentos)> recebidos = [];

    public IReadOnlyList<(string Nome, object?[] Argumentos)> Recebidos
    {
        // Returns a new list copied under the lock, so a caller can enumerate it while further
        // events are added.
        get { lock (recebidos) return [.. recebidos]; }
    }

    public IEnumerable<object?[]> Todos(string nome) => Recebidos.Where(e => e.Nome == nome).Select(e => e.Argumentos);

    /// <summary>
    /// Each event is recorded under a fixed name, with its payload arguments in the order of the
    /// method's parameters.
    /// </summary>
    public Task LinhaAbCriada(IdentidadeDispositivoControlando identidade, GeoPolyLine2D linhaAb, CancellationToken cancellationToken = default) => Registrar("LinhaAbCriada", linhaAb);
    public Task BordaduraCriadaNaoCriada(IdentidadeDispositivoControlando identidade, bool bordaduraCriada, CancellationToken cancellationToken = default) => Registrar("BordaduraCriadaNaoCriada", bordaduraCriada);
    /// <summary>
    /// The guide lines are gathered into a new array, so the record doesn't depend on enumerating
    /// the module's sequence again. Registrar copies only lines passed as separate arguments, so
    /// the lines inside this array are the module's own objects.
    /// </summary>
    public Task LinhasGuiaCriadas(IdentidadeDispositivoControlando identidade, IEnumerable<GeoPolyLine2D> linhasGuia, int selectedLineIndex, int zeroLineIndex, bool planejamentoCompleto, CancellationToken cancellationToken) => Registrar("LinhasGuiaCriadas", linhasGuia.ToArray(), selectedLineIndex, zeroLineIndex, planejamentoCompleto);
    public Task BordaduraCriada(IdentidadeDispositivoControlando identidade, GeoPolyLine2D bordaduraLine, bool bordaduraClosed, CancellationToken cancellationToken) => Registrar("BordaduraCriada", bordaduraLine, bordaduraClosed);
    public Task BordaduraCriada(IdentidadeDispositivoControlando identidade, GeoPolygon2D bordadura, bool bordaduraClosed, CancellationToken cancellationToken) => Registrar("BordaduraCriada", bordadura, bordaduraClosed);
    public Task BordaduraCriada(IdentidadeDispositivoControlando identidade, GeoPolyLine2D bordaduraLine, GeoPolygon2D bordadura, bool passaInvalido = false, CancellationToken cancellationToken = default) => Registrar("BordaduraCriada", bordaduraLine, bordadura, passaInvalido);
    public Task LinhaSelecionadaMudada(IdentidadeDispositivoControlando identidade, int selectedLineIndex, int zeroLineIndex, int linhasParalelasCount, bool linhasPatternImportadas, CancellationToken cancellationToken) => Registrar("LinhaSelecionadaMudada", selectedLineIndex, zeroLineIndex, linhasParalelasCount, linhasPatternImportadas);
    public Task LinhasAbSalvas(IdentidadeDispositivoControlando identidade, InformacaoCurvaAB curvasSalvas, CancellationToken cancellationToken) => Registrar("LinhasAbSalvas", curvasSalvas);
    public Task ManobraCriada(IdentidadeDispositivoControlando identidade, Metre size, Position2D position, ArcDegree angle, bool direita, CancellationToken cancellationToken) => Registrar("ManobraCriada", size, position, angle, direita);
    public Task PoligonosKdTreeMudado(IdentidadeDispositivoControlando identidade, IEnumerable<GeoPolygon2D> polygonTrajetoria, CancellationToken cancellationToken) => Registrar("PoligonosKdTreeMudado", polygonTrajetoria.ToArray());
    public Task MarcarA(IdentidadeDispositivoControlando identidade, Position2D pontoA, CancellationToken cancellationToken) => Registrar("MarcarA", pontoA);
    public Task MarcarA(IdentidadeDispositivoControlando identidade, Position2D pontoA, ComandoVeiculo.TipoDeLinhaModelo tipoDeLinha, CancellationToken cancellationToken = default) => Registrar("MarcarA", pontoA, tipoDeLinha);
    public Task MarcarB(IdentidadeDispositivoControlando identidade, Position2D pontoB, CancellationToken cancellationToken = default) => Registrar("MarcarB", pontoB);
    public Task VelocidadeMudada(IdentidadeDispositivoControlando identidade, KilometrePerHour velocidade, CancellationToken cancellationToken) => Registrar("VelocidadeMudada", velocidade);
    public Task BandeiraCriada(IdentidadeDispositivoControlando identidade, Position2D posicaoBandeira, CancellationToken cancellationToken) => Registrar("BandeiraCriada", posicaoBandeira);
    public Task IniciarCalculoDistanciaReta(IdentidadeDispositivoControlando identidade, CancellationToken cancellationToken = default) => Registrar("IniciarCalculoDistanciaReta");
    public Task IniciarCalculoDistanciaCurva(IdentidadeDispositivoControlando identidade, CancellationToken cancellationToken = default) => Registrar("IniciarCalculoDistanciaCurva");
    /// <summary>
    /// Of the parameters, only the Obstaculo value is recorded.
    /// </summary>
    public Task CriarLinhaParalela(IdentidadeDispositivoControlando identidade, GeoPolyLine2D linha, ParametrosLinhaParalela parametros, CancellationToken cancellationToken = default) => Registrar("CriarLinhaParalela", linha, parametros.Obstaculo);
    public Task PararSensores(IdentidadeDispositivoControlando identidade, CancellationToken cancellationToken = default) => Registrar("PararSensores");
    public Task SearchForwardLines(IdentidadeDispositivoControlando identidade, CancellationToken cancellationToken) => Registrar("SearchForwardLines");

    /// <summary>
    /// Called for every event. argumentos is empty for events without payload, as with
    /// PararSensores or SearchForwardLines.
    /// </summary>
    private Task Registrar(string nome, params object?[] argumentos)
    {
        // Lines are copied: the module keeps changing the ones it records into.
        var copia = argumentos.Select(a => a is GeoPolyLine2D linha ? new GeoPolyLine2D([.. linha]) : a).ToArray();
        // Name and copied arguments are appended as one entry, so Recebidos keeps arrival order.
        lock (recebidos) recebidos.Add((nome, copia));
        // relatar runs outside the lock. Example: IniciarCalculoDistanciaReta prints "Evento
        // IniciarCalculoDistanciaReta()". A BordaduraCriada call with a polygon and true prints
        // "Evento BordaduraCriada(poligono[...], True)".
        relatar($"Evento {nome}({string.Join(", ", copia.Select(Formatar))})");
        // Nothing is awaited, so by the time the module's await returns, the event is already in
        // the list and already printed.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Lines and polygons are summed up: point count, ends, length or area.
    /// </summary>
    public static string Formatar(object? valor) => valor switch
    {
        GeoPolyLine2D linha when linha.Length == 0 => "linha[vazia]",
        GeoPolyLine2D linha => string.Create(CultureInfo.InvariantCulture, $"linha[{linha.Length} pts {linha[0]}..{linha[^1]} {linha.TotalLength:F1} m]"),
        GeoPolygon2D poligono => string.Create(CultureInfo.InvariantCulture, $"poligono[{poligono.GeoPolyLine2D.Length} pts {poligono.TotalAreaMeterSq:F0} m²]"),
        GeoPolyLine2D[] linhas => $"{linhas.Length} linhas",
        GeoPolygon2D[] poligonos => $"{poligonos.Length} poligonos",
        IFormattable formatavel => formatavel.ToString(null, CultureInfo.InvariantCulture),
        _ => valor?.ToString() ?? "null",
    };
}
