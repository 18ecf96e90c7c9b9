/*
 * Tracks one vehicle controller and answers its lifecycle callbacks, status callbacks and guidance
 * commands with minimal behaviour. Inicializado must run first. When the controller's type
 * identity matches, it records the controller's identity, re-saves the controller and subscribes
 * to DispositivoControlandoAlterado so that parameter changes reach the stored controller. The
 * Trocou callbacks and Finalizado go through Controlando, which copies heading and speed from the
 * position status into the sensors; of the Trocou callbacks, only TrocouPosicao saves that copy.
 * Most guidance commands restore the tracked controller only to tell whether it exists, and
 * otherwise answer SemMudancas.
 */
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Framework.Modelo;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Mathematics.Model.Geographic;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.ComponentesTeorico;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.Alarmes;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.Indicadores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.Sensores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.TiposAplicacao;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladoresEspecificos;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores.Avisos;
using Solribex.Maquina.Controladores.Modelo.Veiculo.Enum;
using Solribex.Maquina.Embarcado.Componentes.Mensagens;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Eventos;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using System.Collections.ObjectModel;

namespace Solribex.Maquina.Controladores.Modelo.Veiculo;

/// <summary>
/// Vehicle-specific controller service whose state is two fields, the tracked identity and the
/// event subscription. Inicializado sets both and Dispose clears both. Most other members read
/// identidade to decide whether a call concerns them.
/// </summary>
public class ServicoControladorVeiculoNenhum(
    Bus bus,
    ServicoControlador<MetasSensorVeiculo, MetasAlarmeVeiculo, MetasIndicadorVeiculo, ParametroTipoAplicacaoVeiculo, IndicadoresVeiculo, SensoresVeiculo, ComandoVeiculo>
        servicoControlador)
    : ServicoControladorEspecificoVeiculo, ServicoControladorEspecifico<
        MetasSensorVeiculo, MetasAlarmeVeiculo, MetasIndicadorVeiculo, ParametroTipoAplicacaoVeiculo, IndicadoresVeiculo,
        SensoresVeiculo, ComandoVeiculo>
    , IDisposable
{
    /// <summary>
    /// Type identity this service accepts, built from the vehicle application type and 0.
    /// Inicializado ignores any controller whose type identity differs from it, so such a
    /// controller is never tracked.
    /// </summary>
    private readonly IdentidadeTipoControlador identidadeTipoControlador = new(
        FabricaIdentidadeTipoAplicacao.Veiculo, 0);

    /// <summary>
    /// Holds the DispositivoControlandoAlterado registration. It stays null until Inicializado
    /// subscribes, which is why the calls on it are null-conditional.
    /// </summary>
    private DisposableContainer disposable;
    /// <summary>
    /// Identity of the tracked controller. It is null before Inicializado and after Dispose, and
    /// callbacks compare against it to ignore calls for other controllers.
    /// </summary>
    private IdentidadeDispositivoControlando identidade;

    /// <summary>
    /// Releases the subscription and forgets the identity. Afterwards the command handlers that
    /// test identidade for null answer SemMudancas without touching the repository.
    /// </summary>
    public void Dispose()
    {
        disposable?.Dispose();
        identidade = null;
    }


    /// <summary>
    /// Starts tracking ctrl when its type identity matches. The identity is recorded before the
    /// repository lookup, so if ObterParaSalvar returns null the service still matches later
    /// callbacks for this controller but has no event subscription.
    /// </summary>
    public async Task Inicializado(
        Controlador<MetasSensorVeiculo, MetasAlarmeVeiculo, MetasIndicadorVeiculo, ParametroTipoAplicacaoVeiculo,
            IndicadoresVeiculo, SensoresVeiculo, ComandoVeiculo> ctrl
        , CancellationToken cancellationToken)
    {
        if (identidadeTipoControlador !=
            ctrl.DispositivoControlando.Identidade.IdentidadeTipoControlador) return;

        identidade = ctrl.DispositivoControlando.Identidade;
        // The controller is loaded and saved straight away, with no change made in between.
        var controlador = await servicoControlador.Repositorio.ObterParaSalvar(identidade, cancellationToken)
                              .NoSync();
        if (controlador == null) return;
        await servicoControlador.Repositorio.Salvar(controlador, cancellationToken).NoSync();
        // An earlier subscription is released before the new one is made, so repeated
        // initialisation keeps one registration instead of one per call.
        disposable?.Dispose();
        var disposableContainer = new DisposableContainer();
        // The registration goes into the container so that Dispose, or the next Inicializado, can
        // release it.
        disposableContainer.Add(
            bus.RegisterEventHandler<DispositivoControlandoAlterado>(
                new TransientEventMessageHandler<DispositivoControlandoAlterado>(
                    EventoDispositivoControlandoAlterado)));
        disposable = disposableContainer;
    }

    /// <summary>
    /// Runs the heading and speed copy a last time on the passed ctrl, then ends tracking. The copy
    /// lives only on ctrl and is not saved here.
    /// </summary>
    public async Task Finalizado(
        Controlador<MetasSensorVeiculo, MetasAlarmeVeiculo, MetasIndicadorVeiculo, ParametroTipoAplicacaoVeiculo
            , IndicadoresVeiculo, SensoresVeiculo, ComandoVeiculo> ctrl
        , CancellationToken cancellationToken)
    {
        // Another controller's end leaves the tracked one running.
        if (identidade != ctrl.DispositivoControlando.Identidade) return;

        // This must come before Dispose: Dispose clears identidade, and Controlando would then
        // find no match and do nothing.
        await Controlando(ctrl, cancellationToken).NoSync();

        Dispose();
    }

    /// <summary>
    /// Updates heading and speed on the passed ctrl in memory; nothing is written to the repository
    /// here.
    /// </summary>
    public async Task TrocouStatus(
        Controlador<MetasSensorVeiculo, MetasAlarmeVeiculo, MetasIndicadorVeiculo, ParametroTipoAplicacaoVeiculo, IndicadoresVeiculo, SensoresVeiculo, ComandoVeiculo> ctrl,
        LocalControlador secao, CancellationToken cancellationToken)
    {
        await Controlando(ctrl, cancellationToken).NoSync();
    }

    /// <summary>
    /// Same in-memory sensor update as TrocouStatus, applied when the command changes.
    /// </summary>
    public async Task TrocouComando(
       Controlador<MetasSensorVeiculo, MetasAlarmeVeiculo, MetasIndicadorVeiculo, ParametroTipoAplicacaoVeiculo
           , IndicadoresVeiculo, SensoresVeiculo, ComandoVeiculo> ctrl, CancellationToken cancellationToken)
    {
        await Controlando(ctrl, cancellationToken).NoSync();
    }

    /// <summary>
    /// Unlike the other Trocou callbacks, applies the copy to an instance loaded from the
    /// repository rather than to ctrl, then saves it. The stored controller therefore takes heading
    /// and speed from its own StatusPosicao.
    /// </summary>
    public async Task TrocouPosicao(
        Controlador<MetasSensorVeiculo, MetasAlarmeVeiculo, MetasIndicadorVeiculo, ParametroTipoAplicacaoVeiculo
            , IndicadoresVeiculo, SensoresVeiculo, ComandoVeiculo> ctrl,
        CancellationToken cancellationToken)
    {
        if (identidade != ctrl.DispositivoControlando.Identidade) return;

        var controlador = await servicoControlador.Repositorio.ObterParaSalvar(identidade, cancellationToken)
            .NoSync();
        if (controlador == null) return;
        await Controlando(controlador, cancellationToken).NoSync();
        // Salvar comes after Controlando so that the saved state includes the updated sensors.
        await servicoControlador.Repositorio.Salvar(controlador, cancellationToken).NoSync();
    }

    /// <summary>
    /// In-memory sensor update only; the work-per-application change itself is not examined.
    /// </summary>
    public async Task TrocouTrabalhoPorAplicacao(
        Controlador<MetasSensorVeiculo, MetasAlarmeVeiculo, MetasIndicadorVeiculo, ParametroTipoAplicacaoVeiculo, IndicadoresVeiculo, SensoresVeiculo, ComandoVeiculo> ctrl,
        CancellationToken cancellationToken)
    {
        await Controlando(ctrl, cancellationToken).NoSync();
    }

    /// <summary>
    /// Same in-memory sensor update when the work changes.
    /// </summary>
    public async Task TrocouTrabalho(
        Controlador<MetasSensorVeiculo, MetasAlarmeVeiculo, MetasIndicadorVeiculo, ParametroTipoAplicacaoVeiculo, IndicadoresVeiculo, SensoresVeiculo, ComandoVeiculo> ctrl,
        CancellationToken cancellationToken)
    {
        await Controlando(ctrl, cancellationToken).NoSync();
    }

    /// <summary>
    /// Unlike the other command handlers, compares the argument with the tracked identity and
    /// answers ControladorNaoEncontrado when they differ. When the controller is found, the flag
    /// position changes nothing and the answer is SemMudancas.
    /// </summary>
    public async Task<DomainEvent> ComandoVeiculoGuiaCriarBandeiraAlterado(IdentidadeDispositivoControlando identidadeDispositivoControlando
        ,
        Position2D posicaoBandeira
        , CancellationToken cancellationToken)
    {
        if (identidadeDispositivoControlando != identidade) return new ControladorNaoEncontrado(identidadeDispositivoControlando);

        // Restaurar serves only as an existence check; the restored controller is neither changed
        // nor saved.
        var controlador = await servicoControlador.Repositorio.Restaurar(identidade, cancellationToken).NoSync();
        if (controlador == null) return new ControladorDesligado(identidade);
        return AlteracaoRealizada.SemMudancas;
    }

    /// <summary>
    /// Answers SemMudancas at once, checking neither the identity nor the repository, even when no
    /// controller is tracked.
    /// </summary>
    public Task<DomainEvent> ComandoVeiculoGuiaMostrarUltimaBandeiraAlterado(
        IdentidadeDispositivoControlando identidadeDispositivoControlando
        ,
        Position2D posicaoBandeira
        , CancellationToken cancellationToken)
    {
        return Task.FromResult((DomainEvent)AlteracaoRealizada.SemMudancas);
    }

    /// <summary>
    /// Most handlers from here on follow one pattern. With no tracked identity the answer is
    /// SemMudancas, not an error. Otherwise the tracked controller is restored, not one chosen by
    /// the argument, and only its absence turns the answer into ControladorDesligado.
    /// </summary>
    public async Task<DomainEvent> ComandoVeiculoGuiaCriarLinhaAbAlterado(
        IdentidadeDispositivoControlando identidadeDispositivoControlando
        ,
        GeoPolyLine2D newLinhaAb
        , CancellationToken cancellationToken)
    {
        // A null identity means Inicializado never matched or Dispose has run.
        if (identidade == null) return AlteracaoRealizada.SemMudancas;

        var controlador = await servicoControlador.Repositorio.Restaurar(identidade, cancellationToken).NoSync();
        if (controlador == null) return new ControladorDesligado(identidade);
        return AlteracaoRealizada.SemMudancas;
    }


    /// <summary>
    /// criando, pausa and bordadura do not affect the answer; only the tracked identity and the
    /// Restaurar result do.
    /// </summary>
    public async Task<DomainEvent> ComandoVeiculoGuiaCriarBordaduraAlterado(
        IdentidadeDispositivoControlando identidadeDispositivoControlando
        ,
        bool criando, bool pausa, GeoPolygon2D? bordadura, CancellationToken cancellationToken)
    {
        if (identidade == null) return AlteracaoRealizada.SemMudancas;

        var controlador = await servicoControlador.Repositorio.Restaurar(identidade, cancellationToken).NoSync();
        if (controlador == null) return new ControladorDesligado(identidade);
        return AlteracaoRealizada.SemMudancas;
    }

    /// <summary>
    /// Same outcomes as the other guidance commands: null identity gives SemMudancas, a missing
    /// stored controller gives ControladorDesligado, and anything else gives SemMudancas.
    /// </summary>
    public async Task<DomainEvent> ComandoVeiculoRealinharAlterado(
        IdentidadeDispositivoControlando identidadeDispositivoControlando
        ,
        DirecaoDeRealinhamentoModelo direcaoDeRealinhamentoModelo
        , GeoPolyLine2D linhaReferencia
        , CancellationToken cancellationToken)
    {
        if (identidade == null) return AlteracaoRealizada.SemMudancas;

        var controlador = await servicoControlador.Repositorio.Restaurar(identidade, cancellationToken).NoSync();
        if (controlador == null) return new ControladorDesligado(identidade);
        return AlteracaoRealizada.SemMudancas;
    }

    /// <summary>
    /// An empty or large linhasGuia gives the same answer, and salvarInfoPlanejamento changes
    /// nothing, because the answer depends only on identidade and the repository.
    /// </summary>
    public async Task<DomainEvent> ComandoVeiculoImportarLinhasAlterado(
        IdentidadeDispositivoControlando identidadeDispositivoControlando
        ,
        Collection<GeoPolyLine2D> linhasGuia
        , bool salvarInfoPlanejamento,
        CancellationToken cancellationToken)
    {
        if (identidade == null) return AlteracaoRealizada.SemMudancas;

        var controlador = await servicoControlador.Repositorio.Restaurar(identidade, cancellationToken).NoSync();
        if (controlador == null) return new ControladorDesligado(identidade);
        return AlteracaoRealizada.SemMudancas;
    }

    /// <summary>
    /// The direita flag leaves the answer unchanged; only the existence check matters.
    /// </summary>
    public async Task<DomainEvent> ComandoVeiculoManobraAlterado(
        IdentidadeDispositivoControlando identidadeDispositivoControlando
        , bool direita
        , CancellationToken cancellationToken)
    {
        if (identidade == null) return AlteracaoRealizada.SemMudancas;

        var controlador = await servicoControlador.Repositorio.Restaurar(identidade, cancellationToken).NoSync();
        if (controlador == null) return new ControladorDesligado(identidade);
        return AlteracaoRealizada.SemMudancas;
    }

    /// <summary>
    /// The line name is not looked up; the answer comes only from the tracked identity and the
    /// repository.
    /// </summary>
    public async Task<DomainEvent> ComandoVeiculoApagarLinhaGuardadaAlterado(
        IdentidadeDispositivoControlando identidadeDispositivoControlando
        , string nomeDaLinha,
        CancellationToken cancellationToken)
    {
        if (identidade == null) return AlteracaoRealizada.SemMudancas;

        var controlador = await servicoControlador.Repositorio.Restaurar(identidade, cancellationToken).NoSync();
        if (controlador == null) return new ControladorDesligado(identidade);
        return AlteracaoRealizada.SemMudancas;
    }

    /// <summary>
    /// Starting a straight line yields the same three possible answers as the other guidance
    /// commands.
    /// </summary>
    public async Task<DomainEvent> ComandoVeiculoIniciarRetaAlterado(
        IdentidadeDispositivoControlando identidadeDispositivoControlando
        ,
        CancellationToken cancellationToken)
    {
        if (identidade == null) return AlteracaoRealizada.SemMudancas;

        var controlador = await servicoControlador.Repositorio.Restaurar(identidade, cancellationToken).NoSync();
        if (controlador == null) return new ControladorDesligado(identidade);
        return AlteracaoRealizada.SemMudancas;
    }

    /// <summary>
    /// Starting a curve follows the same check-then-SemMudancas pattern.
    /// </summary>
    public async Task<DomainEvent> ComandoVeiculoIniciarCurvaAlterado(
        IdentidadeDispositivoControlando identidadeDispositivoControlando
        ,
        CancellationToken cancellationToken)
    {
        if (identidade == null) return AlteracaoRealizada.SemMudancas;

        var controlador = await servicoControlador.Repositorio.Restaurar(identidade, cancellationToken).NoSync();
        if (controlador == null) return new ControladorDesligado(identidade);
        return AlteracaoRealizada.SemMudancas;
    }

    /// <summary>
    /// Free-curve start, handled like the straight and curve starts above.
    /// </summary>
    public async Task<DomainEvent> ComandoVeiculoIniciarCurvaLivreAlterado(
        IdentidadeDispositivoControlando identidadeDispositivoControlando
        ,
        CancellationToken cancellationToken)
    {
        if (identidade == null) return AlteracaoRealizada.SemMudancas;

        var controlador = await servicoControlador.Repositorio.Restaurar(identidade, cancellationToken).NoSync();
        if (controlador == null) return new ControladorDesligado(identidade);
        return AlteracaoRealizada.SemMudancas;
    }

    /// <summary>
    /// Overload without a distance; the Metre overload further down gives identical answers.
    /// </summary>
    public async Task<DomainEvent> ComandoVeiculoIniciarBordaduraAlterado(
        IdentidadeDispositivoControlando identidadeDispositivoControlando
        ,
        CancellationToken cancellationToken)
    {
        if (identidade == null) return AlteracaoRealizada.SemMudancas;

        var controlador = await servicoControlador.Repositorio.Restaurar(identidade, cancellationToken).NoSync();
        if (controlador == null) return new ControladorDesligado(identidade);

        return AlteracaoRealizada.SemMudancas;
    }

    /// <summary>
    /// Cancelling does not clear any state here; it only reports whether the tracked controller
    /// exists.
    /// </summary>
    public async Task<DomainEvent> ComandoVeiculoCancelarAlterado(
        IdentidadeDispositivoControlando identidadeDispositivoControlando
        ,
        CancellationToken cancellationToken)
    {
        if (identidade == null) return AlteracaoRealizada.SemMudancas;

        var controlador = await servicoControlador.Repositorio.Restaurar(identidade, cancellationToken).NoSync();
        if (controlador == null) return new ControladorDesligado(identidade);
        return AlteracaoRealizada.SemMudancas;
    }

    /// <summary>
    /// newPontoA is not stored; the reply depends only on whether the tracked controller can be
    /// restored.
    /// </summary>
    public async Task<DomainEvent> ComandoVeiculoMarcarAAlterado(
        IdentidadeDispositivoControlando identidadeDispositivoControlando
        ,
        Position2D newPontoA, CancellationToken cancellationToken)
    {
        if (identidade == null) return AlteracaoRealizada.SemMudancas;

        var controlador = await servicoControlador.Repositorio.Restaurar(identidade, cancellationToken).NoSync();
        if (controlador == null) return new ControladorDesligado(identidade);
        return AlteracaoRealizada.SemMudancas;
    }

    /// <summary>
    /// Same as marking point A, with newPontoB likewise not stored.
    /// </summary>
    public async Task<DomainEvent> ComandoVeiculoMarcarBAlterado(
        IdentidadeDispositivoControlando identidadeDispositivoControlando
        ,
        Position2D newPontoB, CancellationToken cancellationToken)
    {
        if (identidade == null) return AlteracaoRealizada.SemMudancas;

        var controlador = await servicoControlador.Repositorio.Restaurar(identidade, cancellationToken).NoSync();
        if (controlador == null) return new ControladorDesligado(identidade);
        return AlteracaoRealizada.SemMudancas;
    }

    public Task<DomainEvent> ComandoVeiculoComandoMaquinaDeEstadosAlterado(
        IdentidadeDispositivoControlando identidadeDispositivoControlando
        , ComandoMaquinaDeEstadosModelo comandoMaquinaDeEstadosModelo, CancellationToken cancellationToken)
    {
        // The repository is not consulted.
        return Task.FromResult((DomainEvent)AlteracaoRealizada.SemMudancas);
    }

    /// <summary>
    /// The buffer side flag does not alter the answer.
    /// </summary>
    public async Task<DomainEvent> ComandoVeiculoTrocarBufferAlterado(
        IdentidadeDispositivoControlando identidadeDispositivoControlando
        ,
        bool direitaBuffer, CancellationToken cancellationToken)
    {
        if (identidade == null) return AlteracaoRealizada.SemMudancas;

        var controlador = await servicoControlador.Repositorio.Restaurar(identidade, cancellationToken).NoSync();
        if (controlador == null) return new ControladorDesligado(identidade);
        return AlteracaoRealizada.SemMudancas;
    }

    /// <summary>
    /// Overload taking a deslocamento in metres; it answers exactly as the parameterless overload
    /// above.
    /// </summary>
    public async Task<DomainEvent> ComandoVeiculoIniciarBordaduraAlterado(
        IdentidadeDispositivoControlando identidadeDispositivoControlando
        , Metre deslocamento
        , CancellationToken cancellationToken)
    {
        if (identidade == null) return AlteracaoRealizada.SemMudancas;

        var controlador = await servicoControlador.Repositorio.Restaurar(identidade, cancellationToken).NoSync();
        if (controlador == null) return new ControladorDesligado(identidade);
        return AlteracaoRealizada.SemMudancas;
    }

    /// <summary>
    /// Keeps the stored controller's parameters in step with device changes published on the bus.
    /// Events for other devices are skipped by the identity check, and a controller missing from
    /// the repository ends the handler silently.
    /// </summary>
    private async Task EventoDispositivoControlandoAlterado(
        DispositivoControlandoAlterado notification, CancellationToken cancellationToken)
    {
        if (identidade != notification.DispositivoControlando.Identidade) return;

        var controlador = await servicoControlador.Repositorio.ObterParaSalvar(identidade, cancellationToken)
                              .NoSync();
        if (controlador == null) return;
        // The event's parameter list is copied into the stored controller before Salvar, so the
        // saved copy reflects the change.
        controlador.DispositivoControlando.Parametros.SubstituirValores(
            notification.DispositivoControlando.ColecaoParametros.ListaParametros, false);
        await servicoControlador.Repositorio.Salvar(controlador, cancellationToken).NoSync();
    }

    /// <summary>
    /// Throws OperationCanceledException before touching anything when cancellation is requested.
    /// It then copies sensor values only for the tracked controller. It completes synchronously;
    /// the Task return only lets callers await it.
    /// </summary>
    private Task Controlando(
        Controlador<MetasSensorVeiculo, MetasAlarmeVeiculo, MetasIndicadorVeiculo,
            ParametroTipoAplicacaoVeiculo, IndicadoresVeiculo, SensoresVeiculo, ComandoVeiculo> controlador,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (identidade != controlador.DispositivoControlando.Identidade) return Task.CompletedTask;
        // The heading is cast to float to fit Sensores.Heading. A value such as 90.123456789 keeps
        // only about seven significant digits and becomes roughly 90.12346.
        controlador.Sensores.Heading = (float)controlador.StatusPosicao.Heading.Value;
        // Speed is copied as is, with no cast.
        controlador.Sensores.Velocidade = controlador.StatusPosicao.Velocidade.Value;
        return Task.CompletedTask;
    }
}
