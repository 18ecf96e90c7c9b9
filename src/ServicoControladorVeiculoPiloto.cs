/*
 * Keeps one vehicle controller, chosen by its controller-type identity, in step with device
 * changes and position updates. Inicializado claims a controller whose type matches, replacing any
 * earlier one. It records the controller's device identity, saves it back once and subscribes to
 * DispositivoControlandoAlterado on the bus; Finalizado or Dispose release that subscription and
 * clear the identity. Status, command, position and work callbacks go through Controlando, which
 * acts only on the tracked identity and copies heading and speed from the position status into the
 * sensors. Most vehicle command handlers restore the tracked controller only to report whether it
 * is off, and otherwise answer SemMudancas.
 */
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Framework.Modelo;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.ComponentesTeorico;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.Alarmes;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.Indicadores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.Sensores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.TiposAplicacao;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores.Avisos;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladoresEspecificos;
using Solribex.Maquina.Controladores.Modelo.Veiculo.Enum;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Eventos;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Mathematics.Model.Geographic;
using System.Collections.ObjectModel;


namespace Solribex.Maquina.Controladores.Modelo.Veiculo;

public class ServicoControladorVeiculoPiloto : ServicoControladorEspecificoVeiculo, ServicoControladorEspecifico<MetasSensorVeiculo, MetasAlarmeVeiculo, MetasIndicadorVeiculo, ParametroTipoAplicacaoVeiculo, IndicadoresVeiculo, SensoresVeiculo, ComandoVeiculo>, IDisposable
{
    private readonly Bus bus;
    private readonly ServicoControlador<MetasSensorVeiculo, MetasAlarmeVeiculo, MetasIndicadorVeiculo, ParametroTipoAplicacaoVeiculo, IndicadoresVeiculo, SensoresVeiculo, ComandoVeiculo> servicoControlador;
    /// <summary>
    /// Device identity of the tracked controller, which every callback uses as its filter; it is
    /// null before Inicializado finds a matching type and after Dispose.
    /// </summary>
    private IdentidadeDispositivoControlando? identidade;
    /// <summary>
    /// Holds the bus subscription created in Inicializado, so that Dispose can release it.
    /// </summary>
    private DisposableContainer? disposable;

    /// <summary>
    /// Inicializado claims only controllers whose type identity equals this value.
    /// </summary>
    private readonly IdentidadeTipoControlador identidadeTipoControlador = new(FabricaIdentidadeTipoAplicacao.Veiculo, 2);

    public ServicoControladorVeiculoPiloto(Bus bus, ServicoControlador<MetasSensorVeiculo, MetasAlarmeVeiculo, MetasIndicadorVeiculo, ParametroTipoAplicacaoVeiculo, IndicadoresVeiculo, SensoresVeiculo, ComandoVeiculo> servicoControlador)
    {
        this.bus = bus;
        this.servicoControlador = servicoControlador;
    }

    /// <summary>
    /// Releases the bus subscription and forgets the tracked device, so later callbacks no longer
    /// match until Inicializado runs again.
    /// </summary>
    public void Dispose()
    {
        disposable?.Dispose();
        this.identidade = null;
    }

    public async Task Inicializado(Controlador<MetasSensorVeiculo, MetasAlarmeVeiculo, MetasIndicadorVeiculo, ParametroTipoAplicacaoVeiculo, IndicadoresVeiculo, SensoresVeiculo, ComandoVeiculo> ctrl, CancellationToken cancellationToken)
    {
        // Controllers of any other type are left to other services, and nothing here changes.
        if (this.identidadeTipoControlador != ctrl.DispositivoControlando.Identidade.IdentidadeTipoControlador)
            return;

        // The identity is stored before the load, so it stays set even when ObterParaSalvar finds
        // nothing and the method returns without subscribing.
        identidade = ctrl.DispositivoControlando.Identidade;

        var controlador = await servicoControlador.Repositorio.ObterParaSalvar(identidade, cancellationToken).NoSync();
        if (controlador == null)
            return;

        // The loaded controller is saved back without changes before the event subscription is
        // made.
        await servicoControlador.Repositorio.Salvar(controlador, cancellationToken).NoSync();


        // Any earlier subscription is disposed first, so a repeated Inicializado leaves only one
        // handler registered.
        disposable?.Dispose();
        DisposableContainer disposableContainer = new();
        disposableContainer.Add(bus.RegisterEventHandler<DispositivoControlandoAlterado>(EventoDispositivoControlandoAlterado));
        this.disposable = disposableContainer;
    }

    public async Task Finalizado(Controlador<MetasSensorVeiculo, MetasAlarmeVeiculo, MetasIndicadorVeiculo, ParametroTipoAplicacaoVeiculo, IndicadoresVeiculo, SensoresVeiculo, ComandoVeiculo> ctrl, CancellationToken cancellationToken)
    {
        // Another controller's end leaves the tracked one running.
        if (identidade != ctrl.DispositivoControlando.Identidade)
            return;

        // Controlando must run before Dispose, because Dispose clears identidade and Controlando's
        // identity check would then skip the update.
        await Controlando(ctrl, cancellationToken).NoSync();
        Dispose();
    }

    /// <summary>
    /// Controlando applies its own identity check, so controllers other than the tracked one pass
    /// through unchanged.
    /// </summary>
    public async Task TrocouStatus(Controlador<MetasSensorVeiculo, MetasAlarmeVeiculo, MetasIndicadorVeiculo, ParametroTipoAplicacaoVeiculo, IndicadoresVeiculo, SensoresVeiculo, ComandoVeiculo> ctrl, LocalControlador secao, CancellationToken cancellationToken)
    {
        await Controlando(ctrl, cancellationToken).NoSync();
    }

    public async Task TrocouComando(Controlador<MetasSensorVeiculo, MetasAlarmeVeiculo, MetasIndicadorVeiculo, ParametroTipoAplicacaoVeiculo, IndicadoresVeiculo, SensoresVeiculo, ComandoVeiculo> ctrl, CancellationToken cancellationToken)
    {
        await Controlando(ctrl, cancellationToken).NoSync();
    }

    public async Task TrocouPosicao(Controlador<MetasSensorVeiculo, MetasAlarmeVeiculo, MetasIndicadorVeiculo, ParametroTipoAplicacaoVeiculo, IndicadoresVeiculo, SensoresVeiculo, ComandoVeiculo> ctrl, CancellationToken cancellationToken)
    {
        if (identidade != ctrl.DispositivoControlando.Identidade)
            return;

        // Unlike the other Trocou callbacks, the update is applied to a copy loaded with
        // ObterParaSalvar and then persisted, rather than only to the passed ctrl.
        var controlador = await servicoControlador.Repositorio.ObterParaSalvar(identidade, cancellationToken).NoSync();
        if (controlador == null)
            return;

        await Controlando(controlador, cancellationToken).NoSync();
        await servicoControlador.Repositorio.Salvar(controlador, cancellationToken).NoSync();
    }

    public async Task TrocouTrabalhoPorAplicacao(Controlador<MetasSensorVeiculo, MetasAlarmeVeiculo, MetasIndicadorVeiculo, ParametroTipoAplicacaoVeiculo, IndicadoresVeiculo, SensoresVeiculo, ComandoVeiculo> ctrl, CancellationToken cancellationToken)
    {
        await Controlando(ctrl, cancellationToken).NoSync();
    }
    public async Task TrocouTrabalho(Controlador<MetasSensorVeiculo, MetasAlarmeVeiculo, MetasIndicadorVeiculo, ParametroTipoAplicacaoVeiculo, IndicadoresVeiculo, SensoresVeiculo, ComandoVeiculo> ctrl, CancellationToken cancellationToken)
    {
        await Controlando(ctrl, cancellationToken).NoSync();
    }


    /// <summary>
    /// Only this handler compares the caller's identity with the tracked one, answering
    /// ControladorNaoEncontrado on a mismatch; the restore-based handlers below check only whether
    /// anything is tracked.
    /// </summary>
    public async Task<DomainEvent> ComandoVeiculoGuiaCriarBandeiraAlterado(IdentidadeDispositivoControlando identidadeDispositivoControlando, Position2D posicaoBandeira, CancellationToken cancellationToken)
    {
        if (identidadeDispositivoControlando != identidade)
            return new ControladorNaoEncontrado(identidadeDispositivoControlando);

        // The restored controller serves only as an existence check, and a null result is reported
        // as ControladorDesligado.
        var controlador = await servicoControlador.Repositorio.Restaurar(identidade, cancellationToken).NoSync();
        if (controlador == null)
            return new ControladorDesligado(identidade);

        return AlteracaoRealizada.SemMudancas;
    }

    /// <summary>
    /// Answers SemMudancas at once, without checking the identity or loading anything.
    /// </summary>
    public Task<DomainEvent> ComandoVeiculoGuiaMostrarUltimaBandeiraAlterado(IdentidadeDispositivoControlando identidadeDispositivoControlando, Position2D posicaoBandeira, CancellationToken cancellationToken)
    {
        return Task.FromResult<DomainEvent>(AlteracaoRealizada.SemMudancas);
    }

    /// <summary>
    /// When nothing is tracked this returns SemMudancas rather than ControladorDesligado, and the
    /// passed identity is not compared with the tracked one.
    /// </summary>
    public async Task<DomainEvent> ComandoVeiculoGuiaCriarLinhaAbAlterado(IdentidadeDispositivoControlando identidadeDispositivoControlando, GeoPolyLine2D newLinhaAb, CancellationToken cancellationToken)
    {
        if (identidade == null)
            return AlteracaoRealizada.SemMudancas;
        var controlador = await servicoControlador.Repositorio.Restaurar(identidade, cancellationToken).NoSync();
        if (controlador == null)
            return new ControladorDesligado(identidade);

        return AlteracaoRealizada.SemMudancas;
    }

    /// <summary>
    /// Same restore-and-report pattern as ComandoVeiculoGuiaCriarLinhaAbAlterado, so the outcome
    /// depends only on whether a controller is tracked and restorable.
    /// </summary>
    public async Task<DomainEvent> ComandoVeiculoGuiaCriarBordaduraAlterado(IdentidadeDispositivoControlando identidadeDispositivoControlando, bool criando, bool pausa, GeoPolygon2D? bordadura, CancellationToken cancellationToken)
    {
        if (identidade == null)
            return AlteracaoRealizada.SemMudancas;
        var controlador = await servicoControlador.Repositorio.Restaurar(identidade, cancellationToken).NoSync();
        if (controlador == null)
            return new ControladorDesligado(identidade);

        return AlteracaoRealizada.SemMudancas;
    }

    /// <summary>
    /// Same restore-and-report pattern; the result is SemMudancas unless a tracked controller fails
    /// to restore.
    /// </summary>
    public async Task<DomainEvent> ComandoVeiculoRealinharAlterado(IdentidadeDispositivoControlando identidadeDispositivoControlando, DirecaoDeRealinhamentoModelo direcaoDeRealinhamentoModelo, GeoPolyLine2D linhaReferencia, CancellationToken cancellationToken)
    {
        if (identidade == null)
            return AlteracaoRealizada.SemMudancas;
        var controlador = await servicoControlador.Repositorio.Restaurar(identidade, cancellationToken).NoSync();
        if (controlador == null)
            return new ControladorDesligado(identidade);

        return AlteracaoRealizada.SemMudancas;
    }

    /// <summary>
    /// Same restore-and-report pattern; the passed lines and planning flag do not change the
    /// result.
    /// </summary>
    public async Task<DomainEvent> ComandoVeiculoImportarLinhasAlterado(IdentidadeDispositivoControlando identidadeDispositivoControlando, Collection<GeoPolyLine2D> linhasGuia, bool salvarInfoPlanejamento, CancellationToken cancellationToken)
    {
        if (identidade == null)
            return AlteracaoRealizada.SemMudancas;
        var controlador = await servicoControlador.Repositorio.Restaurar(identidade, cancellationToken).NoSync();
        if (controlador == null)
            return new ControladorDesligado(identidade);

        return AlteracaoRealizada.SemMudancas;
    }
    /// <summary>
    /// Same restore-and-report pattern; the turn direction does not change the result.
    /// </summary>
    public async Task<DomainEvent> ComandoVeiculoManobraAlterado(IdentidadeDispositivoControlando identidadeDispositivoControlando, bool direita, CancellationToken cancellationToken)
    {
        if (identidade == null)
            return AlteracaoRealizada.SemMudancas;
        var controlador = await servicoControlador.Repositorio.Restaurar(identidade, cancellationToken).NoSync();
        if (controlador == null)
            return new ControladorDesligado(identidade);

        return AlteracaoRealizada.SemMudancas;
    }

    /// <summary>
    /// Same restore-and-report pattern; the line name does not change the result.
    /// </summary>
    public async Task<DomainEvent> ComandoVeiculoApagarLinhaGuardadaAlterado(IdentidadeDispositivoControlando identidadeDispositivoControlando, string nomeDaLinha, CancellationToken cancellationToken)
    {
        if (identidade == null)
            return AlteracaoRealizada.SemMudancas;
        var controlador = await servicoControlador.Repositorio.Restaurar(identidade, cancellationToken).NoSync();
        if (controlador == null)
            return new ControladorDesligado(identidade);

        return AlteracaoRealizada.SemMudancas;
    }

    /// <summary>
    /// Returns SemMudancas, and no repository lookup is made, so ControladorDesligado is never
    /// reported here.
    /// </summary>
    public Task<DomainEvent> ComandoVeiculoComandoMaquinaDeEstadosAlterado(IdentidadeDispositivoControlando identidadeDispositivoControlando, ComandoMaquinaDeEstadosModelo comandoMaquinaDeEstadosModelo, CancellationToken cancellationToken)
    {
        return Task.FromResult<DomainEvent>(AlteracaoRealizada.SemMudancas);
    }

    /// <summary>
    /// Same restore-and-report pattern; the buffer side does not change the result.
    /// </summary>
    public async Task<DomainEvent> ComandoVeiculoTrocarBufferAlterado(IdentidadeDispositivoControlando identidadeDispositivoControlando, bool direitaBuffer, CancellationToken cancellationToken)
    {
        if (identidade == null)
            return AlteracaoRealizada.SemMudancas;
        var controlador = await servicoControlador.Repositorio.Restaurar(identidade, cancellationToken).NoSync();
        if (controlador == null)
            return new ControladorDesligado(identidade);

        return AlteracaoRealizada.SemMudancas;
    }

    /// <summary>
    /// Same restore-and-report pattern; the offset does not change the result.
    /// </summary>
    public async Task<DomainEvent> ComandoVeiculoIniciarBordaduraAlterado(IdentidadeDispositivoControlando identidadeDispositivoControlando, Metre deslocamento, CancellationToken cancellationToken)
    {
        if (identidade == null)
            return AlteracaoRealizada.SemMudancas;
        var controlador = await servicoControlador.Repositorio.Restaurar(identidade, cancellationToken).NoSync();
        if (controlador == null)
            return new ControladorDesligado(identidade);

        return AlteracaoRealizada.SemMudancas;
    }

    /// <summary>
    /// Runs for every DispositivoControlandoAlterado published while subscribed, and notifications
    /// for other devices are ignored.
    /// </summary>
    private async Task EventoDispositivoControlandoAlterado(DispositivoControlandoAlterado notification, CancellationToken cancellationToken)
    {
        if (identidade != notification.DispositivoControlando.Identidade)
            return;

        var controlador = await servicoControlador.Repositorio.ObterParaSalvar(identidade, cancellationToken).NoSync();
        if (controlador == null)
            return;

        // Copies the notification's parameter list over the stored controller's parameters before
        // saving, so later loads see the new values.
        controlador.DispositivoControlando.Parametros.SubstituirValores(notification.DispositivoControlando.ColecaoParametros.ListaParametros, false);
        await servicoControlador.Repositorio.Salvar(controlador, cancellationToken).NoSync();
    }

    /// <summary>
    /// Runs synchronously despite the Task return: it changes the given controller in memory and
    /// does not save it, so callers that need persistence save it themselves, as TrocouPosicao
    /// does.
    /// </summary>
    private Task Controlando(Controlador<MetasSensorVeiculo, MetasAlarmeVeiculo, MetasIndicadorVeiculo, ParametroTipoAplicacaoVeiculo, IndicadoresVeiculo, SensoresVeiculo, ComandoVeiculo> controlador, CancellationToken cancellationToken)
    {
        // A cancelled token throws here before the identity check, so cancellation surfaces even
        // for controllers that are not tracked.
        cancellationToken.ThrowIfCancellationRequested();

        if (identidade != controlador.DispositivoControlando.Identidade)
            return Task.CompletedTask;

        // Heading is narrowed to float for the sensor, which can lose precision, while velocity is
        // copied unchanged.
        controlador.Sensores.Heading = (float)controlador.StatusPosicao.Heading.Value;
        controlador.Sensores.Velocidade = controlador.StatusPosicao.Velocidade.Value;
        return Task.CompletedTask;
    }

}
