// Stand-in for the machine's controller aggregate: the controller the host fills and updates, the in-memory
// repository that hands out copies of it, the lifecycle interface of a controller-type service, the abstract
// factory that picks one and forwards commands, the marker of an application-specific service, and the two
// "controller not found / switched off" answers.
using System.Collections.ObjectModel;
using Solribex.Framework.Modelo;
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos.Dados;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.ComponentesTeorico;
using Solribex.Maquina.Mensagens.ModuloCapacidade.Trabalhos.Dados;
using Solribex.Maquina.Mensagens.ModuloCapacidade.TrabalhosPorAplicacao.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Mathematics.Model.Dimensions.PlaneAngle;
using Solribex.Mathematics.Model.Dimensions.Speed;
using Solribex.Mathematics.Model.Geographic;

namespace Solribex.Maquina.Controladores.Modelo.AgregadoControladores
{
    /// <summary>Where the controlled vehicle is, as the host last reported it.</summary>
    public sealed record StatusPosicao
    {
        public Position2D Posicao { get; set; }
        public ArcDegree Heading { get; set; }
        public KilometrePerHour Velocidade { get; set; }
    }

    /// <summary>The controlling device as the controller sees it: identity, parameters and position-sensor slot.</summary>
    public sealed class DispositivoDoControlador<TParametro>(
        IdentidadeDispositivoControlando identidade, TParametro parametros, ComponenteTeorico componenteTeoricoSensorPosicao)
    {
        public IdentidadeDispositivoControlando Identidade { get; } = identidade;
        public TParametro Parametros { get; } = parametros;
        public ComponenteTeorico ComponenteTeoricoSensorPosicao { get; } = componenteTeoricoSensorPosicao;
    }

    public sealed record ConfiguracaoDispositivoControlando(ComponenteTeorico ComponenteTeoricoSensorPosicao);

    public sealed record ConfiguracaoControlador(ConfiguracaoDispositivoControlando DispositivoControlando);

    public class Controlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando>
    {
        public required DispositivoDoControlador<TParametro> DispositivoControlando { get; set; }

        /// <summary>The stored configuration: it names the same position sensor as DispositivoControlando.</summary>
        public ConfiguracaoControlador Configuracao => new(new(DispositivoControlando.ComponenteTeoricoSensorPosicao));

        public required TSensores Sensores { get; set; }
        public required TIndicadores Indicador { get; set; }
        public StatusPosicao StatusPosicao { get; set; } = new();
        /// <summary>True while the controller is working (implement on).</summary>
        public bool Status { get; set; }
        public required TrabalhoPorAplicacao TrabalhoPorAplicacao { get; set; }
        /// <summary>The current job, if any.</summary>
        public Trabalho? Trabalho { get; set; }

        public void AlterarInformacaoPlanejamento(InformacaoSerializada informacaoPlanejamento) =>
            TrabalhoPorAplicacao = TrabalhoPorAplicacao with { InformacaoPlanejamento = informacaoPlanejamento };

        /// <summary>A copy whose mutable parts (parameters, sensors, indicators, position) are copied too.</summary>
        public Controlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando> Copiar() => new()
        {
            DispositivoControlando = new(DispositivoControlando.Identidade, Copia(DispositivoControlando.Parametros),
                DispositivoControlando.ComponenteTeoricoSensorPosicao),
            Sensores = Copia(Sensores),
            Indicador = Copia(Indicador),
            StatusPosicao = StatusPosicao with { },
            Status = Status,
            TrabalhoPorAplicacao = TrabalhoPorAplicacao,
            Trabalho = Trabalho,
        };

        private static T Copia<T>(T valor) => valor is ICloneable copiavel ? (T)copiavel.Clone() : valor;
    }

    /// <summary>Keeps controllers by identity in memory; every read hands out a copy and every save stores one.</summary>
    public sealed class RepositorioControlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando>
    {
        private readonly Dictionary<IdentidadeDispositivoControlando,
            Controlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando>> controladores = [];

        /// <summary>A copy to read; null when no controller is stored for the identity (or there is no identity).</summary>
        public Task<Controlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando>?> Restaurar(
            IdentidadeDispositivoControlando? identidade, CancellationToken cancellationToken) => Task.FromResult(Copia(identidade, cancellationToken));

        /// <summary>A copy to change and hand back to Salvar; null when no controller is stored for the identity (or there is no identity).</summary>
        public Task<Controlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando>?> ObterParaSalvar(
            IdentidadeDispositivoControlando? identidade, CancellationToken cancellationToken) => Task.FromResult(Copia(identidade, cancellationToken));

        public Task Salvar(Controlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando> controlador,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var copia = controlador.Copiar();
            lock (controladores) controladores[copia.DispositivoControlando.Identidade] = copia;
            return Task.CompletedTask;
        }

        /// <summary>The host switches the controller off: it is no longer stored, so reads answer null.</summary>
        public void Remover(IdentidadeDispositivoControlando identidade)
        {
            lock (controladores) controladores.Remove(identidade);
        }

        private Controlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando>? Copia(
            IdentidadeDispositivoControlando? identidade, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (identidade == null) return null;
            lock (controladores) return controladores.TryGetValue(identidade, out var controlador) ? controlador.Copiar() : null;
        }
    }

    public class ServicoControlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando>
    {
        public RepositorioControlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando> Repositorio { get; } = new();
    }

    /// <summary>What the host calls on the service of a controller type as the controlling device lives.</summary>
    public interface ServicoControladorEspecifico<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando>
    {
        Task Inicializado(Controlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando> ctrl, CancellationToken cancellationToken);
        Task Finalizado(Controlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando> ctrl, CancellationToken cancellationToken);
        Task TrocouStatus(Controlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando> ctrl, LocalControlador secao, CancellationToken cancellationToken);
        Task TrocouComando(Controlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando> ctrl, CancellationToken cancellationToken);
        Task TrocouPosicao(Controlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando> ctrl, CancellationToken cancellationToken);
        Task TrocouTrabalhoPorAplicacao(Controlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando> ctrl, CancellationToken cancellationToken);
        Task TrocouTrabalho(Controlador<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando> ctrl, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Picks the service for a controller type and forwards the operator's commands to it. (The realign and
    /// state-machine commands take the module's own enums, so the module declares them itself.)
    /// </summary>
    public abstract class ServicoControladorEspecificoFabrica<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando>
    {
        public abstract ServicoControladorEspecifico<TMetasSensor, TMetasAlarme, TMetasIndicador, TParametro, TIndicadores, TSensores, TComando>? Criar(
            IdentidadeTipoControlador identidade);

        public abstract Task<DomainEvent> ComandoCriarBandeiraAlterado(IdentidadeDispositivoControlando identidade, Position2D posicaoBandeira, CancellationToken cancellationToken);
        public abstract Task<DomainEvent> ComandoMotrarUltimaBandeiraAlterado(IdentidadeDispositivoControlando identidade, Position2D posicaoBandeira, CancellationToken cancellationToken);
        public abstract Task<DomainEvent> ComandoCriarLinhaAbAlterado(IdentidadeDispositivoControlando identidade, GeoPolyLine2D linhaAb, CancellationToken cancellationToken);
        public abstract Task<DomainEvent> ComandoCriarBordaduraAlterado(IdentidadeDispositivoControlando identidade, bool criando, bool pausa, GeoPolygon2D? bordadura, CancellationToken cancellationToken);
        public abstract Task<DomainEvent> ComandoVeiculoImportarLinhasAlterado(IdentidadeDispositivoControlando identidade, Collection<GeoPolyLine2D> linhasGuia, bool salvarInfoPlanejamento, CancellationToken cancellationToken);
        public abstract Task<DomainEvent> ComandoManobraAlterado(IdentidadeDispositivoControlando identidade, bool direita, CancellationToken cancellationToken);
        public abstract Task<DomainEvent> ComandoVeiculoApagarLinhaGuardadaAlterado(IdentidadeDispositivoControlando identidade, string nomeDaLinha, CancellationToken cancellationToken);
        public abstract Task<DomainEvent> ComandoVeiculoTrocarBufferAlterado(IdentidadeDispositivoControlando identidade, bool direitaBuffer, CancellationToken cancellationToken);
        public abstract Task<DomainEvent> ComandoVeiculoIniciarBordaduraAlterado(IdentidadeDispositivoControlando identidade, Metre deslocamentoBordadura, CancellationToken cancellationToken);
    }
}

namespace Solribex.Maquina.Controladores.Modelo.AgregadoControladores.Avisos
{
    /// <summary>No service handles the identity's controller type (or the identity is not the one being tracked).</summary>
    public sealed class ControladorNaoEncontrado(IdentidadeDispositivoControlando? identidade) : DomainEvent
    {
        public IdentidadeDispositivoControlando? Identidade { get; } = identidade;
    }

    /// <summary>The identity is tracked but no controller is stored for it.</summary>
    public sealed class ControladorDesligado(IdentidadeDispositivoControlando identidade) : DomainEvent
    {
        public IdentidadeDispositivoControlando Identidade { get; } = identidade;
    }
}
