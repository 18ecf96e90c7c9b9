/*
 * Declares asynchronous notifications, each addressed to one controlled device through an
 * IdentidadeDispositivoControlando and returning a Task for the implementer to complete. The
 * payloads are geographic shapes (polylines, polygons, positions) together with indexes, flags and
 * typed quantities such as length, angle and speed. The interface itself enforces no shared state
 * and no order of calls. ParametrosLinhaParalela is a plain settable object passed with each
 * parallel pass.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Mathematics.Model.Geographic;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Mathematics.Model.Dimensions.PlaneAngle;
using Solribex.Mathematics.Model.Dimensions.Speed;
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos.Dados;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladoresEspecificos;

namespace Solribex.Maquina.Controladores.Modelo.Veiculo.AgregadoVeiculo;

public interface EventoDominioControladorVeiculo
{
    Task LinhaAbCriada(IdentidadeDispositivoControlando identidade, GeoPolyLine2D linhaAb, CancellationToken cancellationToken = default);
    Task BordaduraCriadaNaoCriada(IdentidadeDispositivoControlando identidade, bool bordaduraCriada, CancellationToken cancellationToken = default);
    /// <summary>
    /// linhasGuia is an IEnumerable and may be lazy, so an implementer that walks it more than once
    /// may re-run its source. selectedLineIndex and zeroLineIndex are plain Int32 values with no
    /// range check at this level.
    /// </summary>
    Task LinhasGuiaCriadas(IdentidadeDispositivoControlando identidade, IEnumerable<GeoPolyLine2D> linhasGuia, Int32 selectedLineIndex, Int32 zeroLineIndex, Boolean planejamentoCompleto, CancellationToken cancellationToken);
    /// <summary>
    /// The first two BordaduraCriada overloads differ only in the shape type, GeoPolyLine2D or
    /// GeoPolygon2D, and both require a token. The third overload takes both shapes at once.
    /// </summary>
    Task BordaduraCriada(IdentidadeDispositivoControlando identidade, GeoPolyLine2D bordaduraLine, Boolean bordaduraClosed, CancellationToken cancellationToken);
    Task BordaduraCriada(IdentidadeDispositivoControlando identidade, GeoPolygon2D bordadura, Boolean bordaduraClosed, CancellationToken cancellationToken);
    /// <summary>
    /// Both trailing parameters are optional. To pass a token while leaving passaInvalido false,
    /// the caller must use a named argument, because a CancellationToken cannot bind to the Boolean
    /// position.
    /// </summary>
    Task BordaduraCriada(IdentidadeDispositivoControlando identidade, GeoPolyLine2D bordaduraLine, GeoPolygon2D bordadura, Boolean passaInvalido = false, CancellationToken cancellationToken = default);
    Task LinhaSelecionadaMudada(IdentidadeDispositivoControlando identidade, Int32 selectedLineIndex, Int32 zeroLineIndex, Int32 linhasParalelasCount, Boolean linhasPatternImportadas, CancellationToken cancellationToken);
    Task LinhasAbSalvas(IdentidadeDispositivoControlando identidade, InformacaoCurvaAB curvasSalvas, CancellationToken cancellationToken);
    /// <summary>
    /// Units are fixed by the parameter types: size is in Metre, angle is in ArcDegree, and direita
    /// is a separate flag.
    /// </summary>
    Task ManobraCriada(IdentidadeDispositivoControlando identidade, Metre size, Position2D position, ArcDegree angle, Boolean direita, CancellationToken cancellationToken);
    Task PoligonosKdTreeMudado(IdentidadeDispositivoControlando identidade, IEnumerable<GeoPolygon2D> polygonTrajetoria, CancellationToken cancellationToken);
    /// <summary>
    /// This overload requires a token, unlike the line-type variant below. A call with identity,
    /// point and token binds here.
    /// </summary>
    Task MarcarA(IdentidadeDispositivoControlando identidade, Position2D pontoA, CancellationToken cancellationToken);
    /// <summary>
    /// Marks A together with the kind of line being made (straight, curve or free curve).
    /// </summary>
    Task MarcarA(IdentidadeDispositivoControlando identidade, Position2D pontoA, ComandoVeiculo.TipoDeLinhaModelo tipoDeLinha, CancellationToken cancellationToken = default);
    Task MarcarB(IdentidadeDispositivoControlando identidade, Position2D pontoB, CancellationToken cancellationToken = default);
    /// <summary>
    /// The speed is typed as KilometrePerHour, so callers holding other units must convert before
    /// calling.
    /// </summary>
    Task VelocidadeMudada(IdentidadeDispositivoControlando identidade, KilometrePerHour velocidade, CancellationToken cancellationToken);
    Task BandeiraCriada(IdentidadeDispositivoControlando identidade, Position2D posicaoBandeira, CancellationToken cancellationToken);
    /// <summary>
    /// A has been marked and the client starts measuring the distance driven for a straight line or
    /// a curve.
    /// </summary>
    Task IniciarCalculoDistanciaReta(IdentidadeDispositivoControlando identidade, CancellationToken cancellationToken = default);
    Task IniciarCalculoDistanciaCurva(IdentidadeDispositivoControlando identidade, CancellationToken cancellationToken = default);
    /// <summary>
    /// One parallel pass, sent one at a time in the order of the passes.
    /// </summary>
    Task CriarLinhaParalela(IdentidadeDispositivoControlando identidade, GeoPolyLine2D linha, ParametrosLinhaParalela parametros, CancellationToken cancellationToken = default);
    Task PararSensores(IdentidadeDispositivoControlando identidade, CancellationToken cancellationToken = default);
    Task SearchForwardLines(IdentidadeDispositivoControlando identidade, CancellationToken cancellationToken);
}

/// <summary>
/// Parameters sent with each parallel pass; those not set are zero.
/// </summary>
public class ParametrosLinhaParalela
{
    public int Obstaculo { get; set; }
}
