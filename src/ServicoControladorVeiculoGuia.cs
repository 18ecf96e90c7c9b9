/*
 * Runs the guidance side of a vehicle controller: it takes operator commands for A-B lines,
 * imported patterns, boundaries, flags and realignment, and keeps the parallel passes and the
 * selected pass in step with the vehicle's position. Inicializado only goes on for the guidance
 * type identity. It loads the stored parameters and indicators, registers the bus handlers, builds
 * the state machine and then starts the timer. Until then, and after Dispose, the identity is null
 * and every entry point returns at once or answers SemMudancas. Position updates, timer ticks and
 * the state-machine commands run one at a time through ExecutarExclusivo. Controllers are read
 * with Restaurar, and a change is only kept when it is made on an ObterParaSalvar copy and then
 * passed to Salvar.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Collections.ObjectModel;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Framework.Modelo;
using Solribex.Mathematics.Model.Geographic;
using Solribex.Mathematics.Model.TimeDate;
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos;
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos.Dados;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.Alarmes;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.Indicadores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.Sensores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.TrabalhosPorAplicacao;
using Solribex.Maquina.Mensagens.ModuloCapacidade.Trabalhos.Dados;
using Solribex.Maquina.Mensagens.ModuloCapacidade.TrabalhosPorAplicacao;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores.Avisos;
using Solribex.Maquina.Controladores.Modelo.Veiculo.AgregadoVeiculo;
using Solribex.Maquina.Controladores.Modelo.Veiculo.Enum;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladoresEspecificos;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.ComponentesTeorico;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.TiposControlador;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Eventos;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicao.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicaoPreciso.Eventos;
using Solribex.Mathematics.Infraestrutura.KDTree.Typed;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Mathematics.Model.Dimensions.PlaneAngle;
using Solribex.Mathematics.Model.Dimensions.Speed;

namespace Solribex.Maquina.Controladores.Modelo.Veiculo;

public partial class ServicoControladorVeiculoGuia : ServicoControladorEspecificoVeiculo
{
    /// <summary>
    /// How often the timer runs CheckAlarmes, which records the vehicle's last position into the
    /// line being made.
    /// </summary>
    public static readonly TimeSpan PeriodoTimer = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Step of one left, right, forward or back realignment, in metres.
    /// </summary>
    private const double PassoRealinhamento = 0.01;

    /// <summary>
    /// Used both to send queries and messages (serialization, job lookups, client messages) and to
    /// register the event handlers that Inicializado keeps in disposable.
    /// </summary>
    private readonly Bus bus;
    /// <summary>
    /// Its Repositorio gives read-only copies through Restaurar and editable ones through
    /// ObterParaSalvar; only the latter, passed to Salvar, persist sensors, indicators and planning
    /// data.
    /// </summary>
    private readonly ServicoControlador<MetasSensorVeiculo, MetasAlarmeVeiculo, MetasIndicadorVeiculo, ParametroTipoAplicacaoVeiculo, IndicadoresVeiculo, SensoresVeiculo, ComandoVeiculo> servicoControlador;
    /// <summary>
    /// Raises the domain events that tell clients about marks, lines, passes, flags and saved
    /// curves.
    /// </summary>
    private readonly EventoDominioControladorVeiculo eventoDominioControladorVeiculo;

    /// <summary>
    /// Type identity this service claims: vehicle application, variant 1 (guidance). Inicializado
    /// ignores controllers of any other type.
    /// </summary>
    private readonly IdentidadeTipoControlador identidadeTipoControlador = new(FabricaIdentidadeTipoAplicacao.Veiculo, 1);

    /// <summary>
    /// A one-slot semaphore, and SemaphoreSlim is not reentrant. An action already inside
    /// ExecutarExclusivo must call ProcessarComando directly; calling ExecutarExclusivo again would
    /// wait forever.
    /// </summary>
    private readonly SemaphoreSlim exclusivo = new(1, 1);
    /// <summary>
    /// Null before Inicializado and after Dispose. Callers copy it to a local before awaiting so it
    /// cannot turn null halfway through a call.
    /// </summary>
    private IdentidadeDispositivoControlando? identidade;
    /// <summary>
    /// Holds the bus handler registrations. Inicializado disposes the previous set before replacing
    /// it, so the handlers are never registered twice.
    /// </summary>
    private DisposableContainer? disposable;
    private Timer? timer;
    /// <summary>
    /// Null until Inicializado. ProcessarComando and IniciarBordaduraPeloMenu dereference it with
    /// !, so neither may run before that.
    /// </summary>
    private StateMachine<ControladorEstado>? maquinaDeEstados;
    private bool controladorInicializado;
    /// <summary>
    /// Copy of the controller's Status flag, refreshed by TrocouStatus and on every position
    /// update.
    /// </summary>
    private bool controladorRun;

    // Máquina de estados e gravação
    private ComandoMaquinaDeEstadosModelo? comando;
    private ComandoVeiculo.TipoDeLinhaModelo currentTipoDeLinha;
    /// <summary>
    /// Set to the vehicle's position on MarcarA or GravarCurvaLivre, or to the first point of an
    /// operator's A-B line.
    /// </summary>
    private Position2D? pontoA;
    /// <summary>
    /// Set on MarcarB or StopGravarCurvaLivre, or to the last point of an operator's A-B line.
    /// </summary>
    private Position2D? pontoB;
    private Position2D? lastVeiclePosition;
    /// <summary>
    /// The base line CriarLinhasParalelas builds the passes from; it starts as GeoPolyLine2D.Zero.
    /// </summary>
    private GeoPolyLine2D linhaCriacaoLinhasAb = GeoPolyLine2D.Zero;
    private GeoPolyLine2D linhaCriacaoBordadura = GeoPolyLine2D.Zero;
    private GeoPolygon2D contorno = GeoPolygon2D.Zero;
    private bool habilitarGravacao;
    private bool pausarGravacao;
    private TipoGravacao tipoGravacao;
    private int contPontosGravacao;
    private bool checkAutoCloseBordadura;
    /// <summary>
    /// Null until ComandoVeiculoIniciarBordaduraAlterado sets it, and replaced on each such call.
    /// </summary>
    private ConfiguracaoRenderizacao? renderConfig;
    private bool Acordo { get; set; }

    // Linhas paralelas
    private LinkedList<GeoPolyLine2D> linhasParalelas = new();
    /// <summary>
    /// Rebuilt by CreateLinhasParalelasIndexKdTree whenever the import replaces linhasParalelas.
    /// </summary>
    private KDTree<Tuple<int, int>> linhasParalelasIndexesKdTree = new();
    /// <summary>
    /// Position in linhasParalelas of the pass being followed. SeguirLinhasParalelas updates it;
    /// creating or importing passes resets it.
    /// </summary>
    private int currentSelectedLineIndex;
    /// <summary>
    /// Position of the reference pass. It is set to 0 before A-B passes are built, and to the
    /// converged selection on import.
    /// </summary>
    private int zeroLineIndex;
    private int proximaLinhaSelecionada;
    /// <summary>
    /// As set here, this flag and linhasPatternImportadas are never both true: creating passes sets
    /// this one, and importing clears it.
    /// </summary>
    private bool linhasGuiaCriadas;
    /// <summary>
    /// While true, SeguirLinhasParalelas never adds passes.
    /// </summary>
    private bool linhasPatternImportadas;
    /// <summary>
    /// Read from the parameters; an unset width gives 0.
    /// </summary>
    private double larguraImplemento;
    /// <summary>
    /// Half the implement width, e.g. 12 m gives 6 m.
    /// </summary>
    private Metre distanciaExtensao;
    private readonly int numberOfExtraPointsPerLine = 3;
    private readonly Metre extensionDistancePerPoint = new(10);
    private readonly Metre distanciaSimplifyMeter = new(0.5);
    private readonly ArcDegree deltaAngulo = new(100);

    // Trabalho e parâmetros
    private Trabalho? trabalhoAtual;
    private bool primeiraLinhaAbInicializada;
    /// <summary>
    /// A clone of the stored parameters, so the realignment counts change only the counts below
    /// until they are sent back.
    /// </summary>
    private ParametroTipoAplicacaoVeiculo parametrosAtuaisVeiculoGuia = new();
    /// <summary>
    /// Accumulated lateral correction in metres, starting from the stored value; each Esquerda or
    /// Direita moves it by PassoRealinhamento.
    /// </summary>
    private double correcaoDeRealinhamentoXConta;
    /// <summary>
    /// Accumulated forward correction in metres, moved by Frente and Traz.
    /// </summary>
    private double correcaoDeRealinhamentoYConta;

    // Indicadores
    private KilometrePerHour velocidadeMinima;
    /// <summary>
    /// Restarted in Inicializado together with the transit and working stopwatches.
    /// </summary>
    private readonly Stopwatch tempoPerdidaSinhal = new();
    private readonly Stopwatch tempoParadoStopwatch = new();
    private readonly Stopwatch tempoTrabalhandoStopwatch = new();
    private readonly Stopwatch tempoTransladoStopwatch = new();
    private float initialTempoTrabalhando;
    private float initialTempoParado;
    private float initialTempoTranslado;
    /// <summary>
    /// The indicator fields are copied into the controller by GuardarIndicadores each time it runs.
    /// </summary>
    private float indicadorTempoTrabalhando;
    private float indicadorTempoParado;
    private float indicadorTempoTranslado;
    private float indicadorDistanciaPercorrida;
    private float indicadorDistanciaTrabalhada;
    private float indicadorAreaTrabalhada;
    private float indicadorVelocidadeMaxima;
    private float indicadorVelocidadeMedia;
    private float indicadorAreaContorno;
    private Position2D posicaoAnteriorStatusOn;

    /// <summary>
    /// Only stores the dependencies; nothing is tracked and no timer runs until Inicializado.
    /// </summary>
    public ServicoControladorVeiculoGuia(Bus bus, ServicoControlador<MetasSensorVeiculo, MetasAlarmeVeiculo, MetasIndicadorVeiculo, ParametroTipoAplicacaoVeiculo, IndicadoresVeiculo, SensoresVeiculo, ComandoVeiculo> servicoControlador, EventoDominioControladorVeiculo eventoDominioControladorVeiculo)
    {
        this.bus = bus;
        this.servicoControlador = servicoControlador;
        this.eventoDominioControladorVeiculo = eventoDominioControladorVeiculo;
    }

    public async Task<DomainEvent> ComandoVeiculoImportarLinhasAlterado(IdentidadeDispositivoControlando? identidadeDispositivoControlando, Collection<GeoPolyLine2D> linhasGuia, bool salvarInfoPlanejamento, CancellationToken cancellationToken)
    {
        // Works on the tracked identity, not the one passed in. A null list or a service not yet
        // started changes nothing.
        if (identidade == null || linhasGuia == null)
            return AlteracaoRealizada.SemMudancas;


        // A read-only copy is enough for the selection search; the write happens later on an
        // ObterParaSalvar copy.
        var controlador = await servicoControlador.Repositorio.Restaurar(identidade, cancellationToken).NoSync();


        if (controlador == null)
            return new ControladorDesligado(identidade);

        linhasParalelas.Clear();
        // The imported collection is copied into a new list, which replaces the previous passes
        // entirely.
        linhasParalelas = new LinkedList<GeoPolyLine2D>(linhasGuia);

        // Rebuilt for the new list before the selection searches below run.
        CreateLinhasParalelasIndexKdTree();

        // The all-zero selection. A search that converges to exactly this tuple counts as finding
        // nothing.
        var selecao = Tuple.Create(0, 0, 0f, false);
        // The search starts from the first imported line; the index of the previous set may not
        // exist in the new one.
        var currentIndexLinhaASeguir = SelecaoLinhaParalelaAtual(controlador, 0);

        Tuple<int, int, float, bool> lastIndexLinhaASeguir;
        int selectedLineIndex;

        // Searches again from the last selected index until two consecutive searches return equal
        // tuples. For example, from 0 the search gives index 3, from 3 it gives 4, and from 4 it
        // gives 4 again, so the loop stops with selectedLineIndex 4.
        do
        {
            selectedLineIndex = currentIndexLinhaASeguir.Item1;

            lastIndexLinhaASeguir = currentIndexLinhaASeguir;

            currentIndexLinhaASeguir = SelecaoLinhaParalelaAtual(controlador, selectedLineIndex);
        } while (!Equals(currentIndexLinhaASeguir, lastIndexLinhaASeguir));


        // The converged pass becomes both the followed pass and the reference pass.
        currentSelectedLineIndex = selectedLineIndex;
        zeroLineIndex = selectedLineIndex;

        // Tuples compare item by item. The new list and indexes stay in place even when this
        // returns SemMudancas.
        if (Equals(currentIndexLinhaASeguir, selecao))
            return AlteracaoRealizada.SemMudancas;


        // A fresh editable copy is taken so the signed distance to the selected pass is stored.
        controlador = await servicoControlador.Repositorio.ObterParaSalvar(identidade, cancellationToken).NoSync();

        if (controlador == null)
            return AlteracaoRealizada.SemMudancas;

        controlador.Sensores.DistanciaLinha = currentIndexLinhaASeguir.Item3;

        await servicoControlador.Repositorio.Salvar(controlador, cancellationToken).NoSync();

        // Current and zero index are the same pass here, and the flag is true, unlike
        // CriarLinhasParalelas.
        await eventoDominioControladorVeiculo.LinhasGuiaCriadas(identidade, linhasParalelas,
            currentIndexLinhaASeguir.Item1, currentIndexLinhaASeguir.Item1, true, cancellationToken).NoSync();

        linhasGuiaCriadas = false;
        linhasPatternImportadas = true;

        // Without salvarInfoPlanejamento, the imported lines are followed but never written into
        // the job's planning data.
        if (!salvarInfoPlanejamento)
            return AlteracaoRealizada.Corretamente;

        // Every imported line becomes one curve in a single set, named with the local time of the
        // import.
        var curvasObtidas = linhasGuia.Select(x => new ShapeCurva(x)).ToArray();

        var informacaoCurvaAB = new InformacaoCurvaAB(curvasObtidas, $"Curvas Importadas, {CoarseSolribexEpochDateTime.Now.ToLocalDateTime()}");

        var consulta = new ObterInformacaoSerializada<InformacaoCurvaAB>(identidade.IdentidadeDispositivo, informacaoCurvaAB);

        var resultado = await bus.Send(consulta, cancellationToken).NoSync();

        // If serialization fails, its warnings are dropped and the import still answers
        // Corretamente.
        if (resultado.TryGetValue(out var informacaoSerializada, out var avisosTrabalho))
        {
            controlador = await servicoControlador.Repositorio.ObterParaSalvar(identidade, cancellationToken).NoSync();

            // This answer carries the identity the caller passed, not the tracked one.
            if (controlador == null)
                return new ControladorNaoEncontrado(identidadeDispositivoControlando);

            controlador.AlterarInformacaoPlanejamento(informacaoSerializada);

            await servicoControlador.Repositorio.Salvar(controlador, cancellationToken).NoSync();

            // The job-per-application record is sent after the controller is saved, so it carries
            // the new planning data.
            await RepositorioTrabalhoPorAplicacaoVeiculo.Alterar(bus, controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.TrabalhoPorAplicacao, cancellationToken).NoSync();
        }

        return AlteracaoRealizada.Corretamente;
    }

    public Task<DomainEvent> ComandoVeiculoManobraAlterado(IdentidadeDispositivoControlando? identidadeDispositivoControlando, bool direita, CancellationToken cancellationToken)
    {
        // Accepted and answered as done, with no change to any state.
        return AlteracaoRealizada.Corretamente.ToTask();
    }

    /// <summary>
    /// Hides the first stored curve named nomeDaLinha, keeping it in the set, then re-serializes
    /// and saves the whole set. With no stored planning data, a failed lookup, a failed
    /// serialization or no match, it answers SemMudancas.
    /// </summary>
    public async Task<DomainEvent> ComandoVeiculoApagarLinhaGuardadaAlterado(IdentidadeDispositivoControlando? identidadeDispositivoControlando, string nomeDaLinha, CancellationToken cancellationToken)
    {
        if (identidade == null)
            return AlteracaoRealizada.SemMudancas;

        var controlador = await servicoControlador.Repositorio.Restaurar(identidade, cancellationToken).NoSync();

        if (controlador == null)
            return new ControladorDesligado(identidade);

        var curvasSalvas = new InformacaoCurvaAB();

        // No stored planning data means there is no curve to hide.
        if (controlador.TrabalhoPorAplicacao.InformacaoPlanejamento.Data.Any())
        {
            var consultaTrabalho = new ObterInformacaoTrabalho<InformacaoCurvaAB>(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.TrabalhoPorAplicacao.InformacaoPlanejamento);
            var resultadoTrabalho = await bus.Send(consultaTrabalho, cancellationToken).NoSync();

            if (resultadoTrabalho.TryGetValue(out var informacaoTrabalhoObtida, out var avisosTrabalho))
            {
                foreach (var curva in informacaoTrabalhoObtida.Curvas)
                    curvasSalvas.Curvas.Add(curva);

                // Only the first curve with that name is hidden; the method returns right after
                // it.
                for (var i = 0; i < curvasSalvas.Curvas.Count; i++)
                {
                    var curvasSalvasCurva = curvasSalvas.Curvas[i];

                    if (curvasSalvasCurva.Nome != nomeDaLinha)
                        continue;

                    // The curve stays in the set with IsVisible false, so the saved set keeps
                    // every curve.
                    curvasSalvas.Curvas[i].IsVisible = false;

                    var consulta = new ObterInformacaoSerializada<InformacaoCurvaAB>(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, curvasSalvas);

                    var resultado = await bus.Send(consulta, cancellationToken).NoSync();

                    if (!resultado.TryGetValue(out var informacaoSerializada, out avisosTrabalho))
                        break;

                    // A fresh editable copy is taken because the restored one above is read-only.
                    controlador = await servicoControlador.Repositorio.ObterParaSalvar(identidade, cancellationToken).NoSync();

                    if (controlador == null)
                        return new ControladorDesligado(identidade);

                    controlador.AlterarInformacaoPlanejamento(informacaoSerializada);

                    await servicoControlador.Repositorio.Salvar(controlador, cancellationToken).NoSync();

                    await RepositorioTrabalhoPorAplicacaoVeiculo.Alterar(bus, controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.TrabalhoPorAplicacao, cancellationToken).NoSync();

                    // Clients receive the whole set, hidden curve included.
                    await eventoDominioControladorVeiculo.LinhasAbSalvas(identidade, curvasSalvas, cancellationToken).NoSync();

                    return AlteracaoRealizada.Corretamente;
                }

                return AlteracaoRealizada.SemMudancas;
            }

            return AlteracaoRealizada.SemMudancas;
        }

        return AlteracaoRealizada.SemMudancas;
    }

    /// <summary>
    /// Runs on a thread-pool thread every PeriodoTimer. The task is not awaited, so the callback
    /// returns at once and slow ticks queue on the semaphore.
    /// </summary>
    private void TimerCallBack(object? state)
    {
        // Ticks and commands change the same guidance state, so a tick waits for the command or
        // tick being handled.
        ExecutarExclusivo(() => CheckAlarmes(CancellationToken.None)).NoSync();
    }

    public void Dispose()
    {
        // Stops the timer and the bus handlers; later callbacks and commands find no identity and
        // change nothing.
        timer?.Dispose();
        timer = null;
        disposable?.Dispose();
        disposable = null;
        controladorInicializado = false;
        identidade = null;
    }

    /// <summary>
    /// Order matters: the identity, parameters and indicators come first, then the handlers and the
    /// state machine, and the timer last. This way no tick finds maquinaDeEstados null.
    /// </summary>
    public async Task Inicializado(Controlador<MetasSensorVeiculo, MetasAlarmeVeiculo, MetasIndicadorVeiculo, ParametroTipoAplicacaoVeiculo, IndicadoresVeiculo, SensoresVeiculo, ComandoVeiculo> ctrl, CancellationToken cancellationToken)
    {
        if (identidadeTipoControlador != ctrl.DispositivoControlando.Identidade.IdentidadeTipoControlador)
            return;

        // Stored before the lookup, as the other vehicle services do; with no controller nothing is
        // registered and no timer runs.
        identidade = ctrl.DispositivoControlando.Identidade;

        // An editable copy, because the indicators computed below are saved into it.
        var controlador = await servicoControlador.Repositorio.ObterParaSalvar(identidade, cancellationToken).NoSync();
        if (controlador == null)
            return;

        // The realignment corrections start from the stored ones, so each realignment adds to them.
        parametrosAtuaisVeiculoGuia = controlador.DispositivoControlando.Parametros.Clone();
        // Parameters left unset count as 0 for the width and both corrections.
        larguraImplemento = parametrosAtuaisVeiculoGuia.LarguraImplemento.GetValueOrDefault();
        distanciaExtensao = new Metre(larguraImplemento / 2);
        correcaoDeRealinhamentoXConta = parametrosAtuaisVeiculoGuia.CorrecaoDeRealinhamentoX.GetValueOrDefault();
        correcaoDeRealinhamentoYConta = parametrosAtuaisVeiculoGuia.CorrecaoDeRealinhamentoY.GetValueOrDefault();
        trabalhoAtual = controlador.Trabalho;

        // The minimum speed and session indicators must exist before GuardarIndicadores copies
        // them and Salvar stores them.
        await ObterVelocidadeMinima(controlador, cancellationToken).NoSync();
        await CalcularIndicadoresSessoesTrabalho(controlador).NoSync();
        GuardarIndicadores(controlador);
        await servicoControlador.Repositorio.Salvar(controlador, cancellationToken).NoSync();

        // Disposing the previous registrations first keeps a second Inicializado from adding
        // handlers twice.
        disposable?.Dispose();
        DisposableContainer disposableContainer = new();
        disposableContainer.Add(bus.RegisterEventHandler<StatusSensorPosicaoAlterado>(EventoStatusSensorPosicaoAlterado));
        disposableContainer.Add(bus.RegisterEventHandler<StatusSensorPosicaoPrecisoAlterado>(EventoStatusSensorPosicaoPrecisoAlterado));
        disposableContainer.Add(bus.RegisterEventHandler<DispositivoControlandoAlterado>(EventoDispositivoControlandoAlterado));
        disposable = disposableContainer;

        // The first node is the start state.
        maquinaDeEstados = new StateMachine<ControladorEstado>(
            StateAguardarComando(),
            StateAguardarComandoLinha(),
            StateMarcarLinhaA(),
            StateMarcarLinhaB(),
            StateAguardarComandoCurva(),
            StateMarcarCurvaA(),
            StateMarcarCurvaB(),
            StateAguardarComandoCurvaLivre(),
            StateRecordingCurvaLivre(),
            StateStopRecordCurvaLivre(),
            StateAguardarComandoBordadura(),
            StateIniciarBordadura());

        // Transit and working time count from the start; CalculateIndicadoresTempos decides when
        // they are shown.
        tempoPerdidaSinhal.Restart();
        tempoTransladoStopwatch.Restart();
        tempoTrabalhandoStopwatch.Restart();
        // Set just before the timer starts, so it is only true once everything above is in place.
        controladorInicializado = true;

        // Any earlier timer is disposed so only one ticks. The first tick comes one PeriodoTimer
        // after start.
        timer?.Dispose();
        timer = new Timer(TimerCallBack, null, PeriodoTimer, PeriodoTimer);
    }

    public Task Finalizado(Controlador<MetasSensorVeiculo, MetasAlarmeVeiculo, MetasIndicadorVeiculo, ParametroTipoAplicacaoVeiculo, IndicadoresVeiculo, SensoresVeiculo, ComandoVeiculo> ctrl, CancellationToken cancellationToken)
    {
        // Only the tracked controller stops this service; finishing any other leaves it running.
        if (identidade != null && identidade == ctrl.DispositivoControlando.Identidade)
            Dispose();
        return Task.CompletedTask;
    }

    public Task TrocouStatus(Controlador<MetasSensorVeiculo, MetasAlarmeVeiculo, MetasIndicadorVeiculo, ParametroTipoAplicacaoVeiculo, IndicadoresVeiculo, SensoresVeiculo, ComandoVeiculo> ctrl, LocalControlador secao, CancellationToken cancellationToken)
    {
        if (identidade != null && identidade == ctrl.DispositivoControlando.Identidade)
        {
            // Status and time indicators are updated here without the semaphore and without saving
            // the controller.
            controladorRun = ctrl.Status;
            CalculateIndicadoresTempos(ctrl);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Guidance takes its commands through the factory, so a changed controller command changes
    /// nothing here.
    /// </summary>
    public Task TrocouComando(Controlador<MetasSensorVeiculo, MetasAlarmeVeiculo, MetasIndicadorVeiculo, ParametroTipoAplicacaoVeiculo, IndicadoresVeiculo, SensoresVeiculo, ComandoVeiculo> ctrl, CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Keeps the last position for the recording ticks, saves heading and speed and the time
    /// indicators, and follows the parallel passes.
    /// </summary>
    public async Task TrocouPosicao(Controlador<MetasSensorVeiculo, MetasAlarmeVeiculo, MetasIndicadorVeiculo, ParametroTipoAplicacaoVeiculo, IndicadoresVeiculo, SensoresVeiculo, ComandoVeiculo> ctrl, CancellationToken cancellationToken)
    {
        // Copied so a Dispose during the wait cannot null the identity used inside the action.
        var identidadeAtual = identidade;
        if (identidadeAtual == null || identidadeAtual != ctrl.DispositivoControlando.Identidade)
            return;

        await ExecutarExclusivo(async () =>
        {
            // An editable copy, because heading, speed, indicators and the pass distance are all
            // written into it.
            var controlador = await servicoControlador.Repositorio.ObterParaSalvar(identidadeAtual, cancellationToken).NoSync();
            if (controlador == null)
                return;

            lastVeiclePosition = controlador.StatusPosicao.Posicao;
            controladorRun = controlador.Status;
            // Heading is narrowed to float for the sensor field; speed is kept in the unit
            // StatusPosicao gives.
            controlador.Sensores.Heading = (float)controlador.StatusPosicao.Heading.Value;
            controlador.Sensores.Velocidade = controlador.StatusPosicao.Velocidade.Value;
            // Time indicators are computed before GuardarIndicadores copies them, and the pass is
            // selected before Salvar, so DistanciaLinha is stored in the same save.
            CalculateIndicadoresTempos(controlador);
            GuardarIndicadores(controlador);
            await SeguirLinhasParalelas(controlador, cancellationToken).NoSync();
            await servicoControlador.Repositorio.Salvar(controlador, cancellationToken).NoSync();
        }).NoSync();
    }

    public Task TrocouTrabalhoPorAplicacao(Controlador<MetasSensorVeiculo, MetasAlarmeVeiculo, MetasIndicadorVeiculo, ParametroTipoAplicacaoVeiculo, IndicadoresVeiculo, SensoresVeiculo, ComandoVeiculo> ctrl, CancellationToken cancellationToken)
    {
        // Both job callbacks share AdotarTrabalho, so either kind of change reloads the job and
        // its planning result.
        return AdotarTrabalho(ctrl);
    }

    public Task TrocouTrabalho(Controlador<MetasSensorVeiculo, MetasAlarmeVeiculo, MetasIndicadorVeiculo, ParametroTipoAplicacaoVeiculo, IndicadoresVeiculo, SensoresVeiculo, ComandoVeiculo> ctrl, CancellationToken cancellationToken)
    {
        return AdotarTrabalho(ctrl);
    }

    /// <summary>
    /// A new flag and the last flag are both shown by raising BandeiraCriada at the given position,
    /// for the tracked device only.
    /// </summary>
    public Task<DomainEvent> ComandoVeiculoGuiaCriarBandeiraAlterado(IdentidadeDispositivoControlando identidadeDispositivoControlando, Position2D posicaoBandeira, CancellationToken cancellationToken)
    {
        return MostrarBandeira(identidadeDispositivoControlando, posicaoBandeira, cancellationToken);
    }

    public Task<DomainEvent> ComandoVeiculoGuiaMostrarUltimaBandeiraAlterado(IdentidadeDispositivoControlando identidadeDispositivoControlando, Position2D posicaoBandeira, CancellationToken cancellationToken)
    {
        return MostrarBandeira(identidadeDispositivoControlando, posicaoBandeira, cancellationToken);
    }

    /// <summary>
    /// The operator's line becomes A, B and the A-B line, with its passes, and is saved as the job's
    /// A-B line.
    /// </summary>
    public async Task<DomainEvent> ComandoVeiculoGuiaCriarLinhaAbAlterado(IdentidadeDispositivoControlando? identidadeDispositivoControlando, GeoPolyLine2D linhaAb, CancellationToken cancellationToken)
    {
        // The restored controller only supplies the identity for the events below.
        var (controlador, resposta) = await ControladorAcompanhado(cancellationToken).NoSync();
        if (controlador == null)
            return resposta!;

        // The line needs at least one point; with only one, A and B are the same position.
        pontoA = linhaAb[0];
        pontoB = linhaAb[^1];
        // Must be set before CriarLinhasParalelas, which builds the passes from it.
        linhaCriacaoLinhasAb = linhaAb;
        var identidadeAtual = controlador.DispositivoControlando.Identidade;
        await eventoDominioControladorVeiculo.MarcarA(identidadeAtual, pontoA.Value, cancellationToken).NoSync();
        await eventoDominioControladorVeiculo.MarcarB(identidadeAtual, pontoB.Value, cancellationToken).NoSync();
        await eventoDominioControladorVeiculo.LinhaAbCriada(identidadeAtual, linhaCriacaoLinhasAb, cancellationToken).NoSync();
        // Passes are built, then the line list is stored, then the job data is changed with this
        // line.
        await CriarLinhasParalelas().NoSync();
        await GuardarListaLinhas().NoSync();
        await AlterarDadosDoTrabalho(linhaAb, null, cancellationToken).NoSync();
        return AlteracaoRealizada.Corretamente;
    }

    /// <summary>
    /// A given polygon becomes the boundary. Without one, criando starts (or, with pausa, pauses or
    /// resumes) the recording through the state machine, and criando false closes the recorded
    /// line.
    /// </summary>
    public async Task<DomainEvent> ComandoVeiculoGuiaCriarBordaduraAlterado(IdentidadeDispositivoControlando identidadeDispositivoControlando, bool criando, bool pausa, GeoPolygon2D? bordadura, CancellationToken cancellationToken)
    {
        var (controlador, resposta) = await ControladorAcompanhado(cancellationToken).NoSync();
        if (controlador == null)
            return resposta!;

        // Starts true, so pausing, starting or resuming always answers Corretamente; only a failed
        // boundary or a failed close answers SemMudancas.
        bool criada = true;
        // A given polygon is applied without taking the semaphore.
        if (bordadura != null)
            criada = await CriarBordadura(bordadura, cancellationToken).NoSync();
        else
            await ExecutarExclusivo(async () =>
            {
                if (!criando)
                {
                    // FecharBordadura is only sent when the recorded line was actually closed; a
                    // failed close leaves the machine where it was.
                    criada = await ConcluirCriacaoBordaduraAsync().NoSync();
                    // Once closed, the machine moves on as after FecharBordadura: back in the boundary menu.
                    if (criada)
                        await ProcessarComando(ComandoMaquinaDeEstadosModelo.FecharBordadura, controlador, cancellationToken).NoSync();
                }
                else if (pausa)
                    await ProcessarComando(ComandoMaquinaDeEstadosModelo.PausarGravacao, controlador, cancellationToken).NoSync();
                else
                    await IniciarBordaduraPeloMenu(controlador, cancellationToken).NoSync();
            }).NoSync();

        return criada ? AlteracaoRealizada.Corretamente : AlteracaoRealizada.SemMudancas;
    }

    /// <summary>
    /// Moves the realignment correction: Esquerda/Direita along X, Frente/Traz along Y by one step,
    /// Centro by the vehicle's lateral distance to the reference line (none without a line of two
    /// points); then the position sensor is reconfigured.
    /// </summary>
    public async Task<DomainEvent> ComandoVeiculoRealinharAlterado(IdentidadeDispositivoControlando identidadeDispositivoControlando, DirecaoDeRealinhamentoModelo direcaoDeRealinhamentoModelo, GeoPolyLine2D linhaReferencia, CancellationToken cancellationToken)
    {
        var (controlador, resposta) = await ControladorAcompanhado(cancellationToken).NoSync();
        if (controlador == null)
            return resposta!;

        // The Centro case needs a reference line of at least two points. A null or one-point line
        // falls to default and answers SemMudancas without touching the corrections.
        switch (direcaoDeRealinhamentoModelo)
        {
            case DirecaoDeRealinhamentoModelo.Esquerda:
                // For example, X 0.25 becomes 0.24 after one Esquerda; Direita would give 0.26.
                correcaoDeRealinhamentoXConta -= PassoRealinhamento;
                break;
            case DirecaoDeRealinhamentoModelo.Direita:
                correcaoDeRealinhamentoXConta += PassoRealinhamento;
                break;
            case DirecaoDeRealinhamentoModelo.Frente:
                correcaoDeRealinhamentoYConta += PassoRealinhamento;
                break;
            case DirecaoDeRealinhamentoModelo.Traz:
                correcaoDeRealinhamentoYConta -= PassoRealinhamento;
                break;
            case DirecaoDeRealinhamentoModelo.Centro when linhaReferencia?.Length >= 2:
                correcaoDeRealinhamentoXConta += DistanciaLateral(linhaReferencia, controlador.StatusPosicao);
                break;
            default:
                return AlteracaoRealizada.SemMudancas;
        }

        // Only reached after one of the counts has changed.
        await MudarCorrecaoDeRealinhamento(cancellationToken).NoSync();
        return AlteracaoRealizada.Corretamente;
    }

    /// <summary>
    /// Hands the command to the state machine at once; Recommencar and Stop are handled by the next
    /// timer tick.
    /// </summary>
    public async Task<DomainEvent> ComandoVeiculoComandoMaquinaDeEstadosAlterado(IdentidadeDispositivoControlando identidadeDispositivoControlando, ComandoMaquinaDeEstadosModelo comandoMaquinaDeEstadosModelo, CancellationToken cancellationToken)
    {
        var (controlador, resposta) = await ControladorAcompanhado(cancellationToken).NoSync();
        if (controlador == null)
            return resposta!;

        // Runs under the semaphore so it cannot interleave with a tick that reads the same command
        // and recording state.
        await ExecutarExclusivo(() => ProcessarComando(comandoMaquinaDeEstadosModelo, controlador, cancellationToken)).NoSync();
        return AlteracaoRealizada.Corretamente;
    }

    public Task<DomainEvent> ComandoVeiculoTrocarBufferAlterado(IdentidadeDispositivoControlando identidadeDispositivoControlando, bool direitaBuffer, CancellationToken cancellationToken)
    {
        return MudouContorno(identidadeDispositivoControlando, direitaBuffer, cancellationToken);
    }

    /// <summary>
    /// Starts recording a boundary as IniciarBordadura does; the offset is the distance the vehicle
    /// must leave the start point by before the boundary can close on its own.
    /// </summary>
    public async Task<DomainEvent> ComandoVeiculoIniciarBordaduraAlterado(IdentidadeDispositivoControlando identidadeDispositivoControlando, Metre deslocamentoBordadura, CancellationToken cancellationToken)
    {
        var (controlador, resposta) = await ControladorAcompanhado(cancellationToken).NoSync();
        if (controlador == null)
            return resposta!;

        // OffsetBordadura takes the plain metre value. Each call replaces the earlier
        // configuration.
        renderConfig = new ConfiguracaoRenderizacao { OffsetBordadura = deslocamentoBordadura.Value };
        await ExecutarExclusivo(() => IniciarBordaduraPeloMenu(controlador, cancellationToken)).NoSync();
        return AlteracaoRealizada.Corretamente;
    }

    private async Task IniciarBordaduraPeloMenu(Controlador<MetasSensorVeiculo, MetasAlarmeVeiculo, MetasIndicadorVeiculo, ParametroTipoAplicacaoVeiculo, IndicadoresVeiculo, SensoresVeiculo, ComandoVeiculo> controlador, CancellationToken cancellationToken)
    {
        // From the idle state the boundary menu is entered first, as the operator would.
        if (maquinaDeEstados!.InState(ControladorEstado.AguardarComando))
            await ProcessarComando(ComandoMaquinaDeEstadosModelo.IniciarMenuBordadura, controlador, cancellationToken).NoSync();
        // From any state other than AguardarComando, only IniciarBordadura is sent. This method is
        // called from inside ExecutarExclusivo and does not take the semaphore itself.
        await ProcessarComando(ComandoMaquinaDeEstadosModelo.IniciarBordadura, controlador, cancellationToken).NoSync();
    }

    /// <summary>
    /// The tracked controller, restored to read; without it, the answer the commands give:
    /// SemMudancas before the service starts, ControladorDesligado when nothing is stored.
    /// </summary>
    private async Task<(Controlador<MetasSensorVeiculo, MetasAlarmeVeiculo, MetasIndicadorVeiculo, ParametroTipoAplicacaoVeiculo, IndicadoresVeiculo, SensoresVeiculo, ComandoVeiculo>? Controlador, DomainEvent? Resposta)> ControladorAcompanhado(CancellationToken cancellationToken)
    {
        // Copied so a concurrent Dispose cannot null it between the check and the lookup.
        var identidadeAtual = identidade;
        if (identidadeAtual == null)
            return (null, AlteracaoRealizada.SemMudancas);

        // Restaurar gives a read-only copy; callers use it for identity and position only.
        var controlador = await servicoControlador.Repositorio.Restaurar(identidadeAtual, cancellationToken).NoSync();
        return controlador == null ? (null, new ControladorDesligado(identidadeAtual)) : (controlador, null);
    }

    /// <summary>
    /// A and B are where the vehicle is when they are marked. The command stays set until the next
    /// tick's CheckAlarmes consumes it.
    /// </summary>
    private async Task ProcessarComando(ComandoMaquinaDeEstadosModelo novoComando, Controlador<MetasSensorVeiculo, MetasAlarmeVeiculo, MetasIndicadorVeiculo, ParametroTipoAplicacaoVeiculo, IndicadoresVeiculo, SensoresVeiculo, ComandoVeiculo> controlador, CancellationToken cancellationToken)
    {
        // The positions are captured before Update, so the state reached sees the new A or B.
        if (novoComando is ComandoMaquinaDeEstadosModelo.MarcarA or ComandoMaquinaDeEstadosModelo.GravarCurvaLivre)
            pontoA = controlador.StatusPosicao.Posicao;
        else if (novoComando is ComandoMaquinaDeEstadosModelo.MarcarB or ComandoMaquinaDeEstadosModelo.StopGravarCurvaLivre)
            pontoB = controlador.StatusPosicao.Posicao;

        // The command is stored before Update and the line operations run after it, so both see
        // the new state.
        comando = novoComando;
        maquinaDeEstados!.Update();
        await DoLinesOperations(cancellationToken).NoSync();
    }

    /// <summary>
    /// One command or tick at a time: both change the state machine, the recording and the passes.
    /// </summary>
    private async Task ExecutarExclusivo(Func<Task> acao)
    {
        // Waits with no cancellation token, so a waiting action is never cancelled.
        await exclusivo.WaitAsync().NoSync();
        try
        {
            await acao().NoSync();
        }
        finally
        {
            // Released in finally, so a failing action does not block every later tick and
            // command.
            exclusivo.Release();
        }
    }

    private async Task AdotarTrabalho(Controlador<MetasSensorVeiculo, MetasAlarmeVeiculo, MetasIndicadorVeiculo, ParametroTipoAplicacaoVeiculo, IndicadoresVeiculo, SensoresVeiculo, ComandoVeiculo> ctrl)
    {
        // Only the tracked controller's job replaces trabalhoAtual.
        if (identidade == null || identidade != ctrl.DispositivoControlando.Identidade)
            return;

        trabalhoAtual = ctrl.Trabalho;
        await ResultadoPlanejamentoRetornado(ctrl).NoSync();
    }

    private async Task<DomainEvent> MostrarBandeira(IdentidadeDispositivoControlando identidadeDispositivoControlando, Position2D posicaoBandeira, CancellationToken cancellationToken)
    {
        // Checked before the started test: while identidade is null, any device answers
        // ControladorNaoEncontrado.
        if (identidadeDispositivoControlando != identidade)
            return new ControladorNaoEncontrado(identidadeDispositivoControlando);

        var (controlador, resposta) = await ControladorAcompanhado(cancellationToken).NoSync();
        if (controlador == null)
            return resposta!;

        await eventoDominioControladorVeiculo.BandeiraCriada(identidadeDispositivoControlando, posicaoBandeira, cancellationToken).NoSync();
        return AlteracaoRealizada.Corretamente;
    }

    /// <summary>
    /// Builds the passes from linhaCriacaoLinhasAb: the line itself is the zero pass and a batch of
    /// passes is added on each side, the zero pass selected.
    /// </summary>
    private async Task CriarLinhasParalelas()
    {
        var (controlador, _) = await ControladorAcompanhado(CancellationToken.None).NoSync();
        if (controlador == null)
            return;

        // The old passes are dropped and the flags switched to A-B passes before any new pass is
        // added.
        linhasParalelas.Clear();
        zeroLineIndex = 0;
        linhasGuiaCriadas = true;
        linhasPatternImportadas = false;
        // The first batch is built from index 0 with true, and the second from the index it
        // returns with false; the index returned last is selected.
        currentSelectedLineIndex = await AddLinhasParalelas(controlador, 0, true).NoSync();
        currentSelectedLineIndex = await AddLinhasParalelas(controlador, currentSelectedLineIndex, false).NoSync();
        // The flag is false here and true on import, matching linhasPatternImportadas.
        await eventoDominioControladorVeiculo.LinhasGuiaCriadas(controlador.DispositivoControlando.Identidade, linhasParalelas, currentSelectedLineIndex, zeroLineIndex, false, CancellationToken.None).NoSync();
    }

    /// <summary>
    /// Selects the pass nearest the vehicle and stores its signed distance. Passes made from an A-B
    /// line grow by another batch once the vehicle is on the outermost one; an imported pattern does
    /// not, since it was not made from linhaCriacaoLinhasAb.
    /// </summary>
    private async Task SeguirLinhasParalelas(Controlador<MetasSensorVeiculo, MetasAlarmeVeiculo, MetasIndicadorVeiculo, ParametroTipoAplicacaoVeiculo, IndicadoresVeiculo, SensoresVeiculo, ComandoVeiculo> controlador, CancellationToken cancellationToken)
    {
        // With no passes, DistanciaLinha keeps its last value.
        if (identidade == null || linhasParalelas.Count == 0)
            return;

        // Item1 is the nearest pass's index and Item3 its signed distance, which is stored on
        // every update.
        var selecao = SelecaoLinhaParalelaAtual(controlador);
        controlador.Sensores.DistanciaLinha = selecao.Item3;

        // Clients are told only when the selected pass changes.
        if (selecao.Item1 != currentSelectedLineIndex)
        {
            currentSelectedLineIndex = selecao.Item1;
            await eventoDominioControladorVeiculo.LinhaSelecionadaMudada(identidade, currentSelectedLineIndex, zeroLineIndex, linhasParalelas.Count, linhasPatternImportadas, cancellationToken).NoSync();
        }

        // For example, with 9 passes, reaching index 8 adds a batch with true and reaching index 0
        // adds one with false. With a single pass, index 0 matches both tests and false is used.
        if (!linhasPatternImportadas && (currentSelectedLineIndex == 0 || currentSelectedLineIndex == linhasParalelas.Count - 1))
        {
            currentSelectedLineIndex = await AddLinhasParalelas(controlador, currentSelectedLineIndex, currentSelectedLineIndex != 0).NoSync();
            await eventoDominioControladorVeiculo.LinhasGuiaCriadas(identidade, linhasParalelas, currentSelectedLineIndex, zeroLineIndex, false, cancellationToken).NoSync();
        }
    }

    /// <summary>
    /// Looks again for the pass nearest the vehicle, as a position update does.
    /// </summary>
    private async Task SearchForwardLines()
    {
        if (identidade == null)
            return;

        // An editable copy, so the new DistanciaLinha is saved.
        var controlador = await servicoControlador.Repositorio.ObterParaSalvar(identidade, CancellationToken.None).NoSync();
        if (controlador == null)
            return;

        await SeguirLinhasParalelas(controlador, CancellationToken.None).NoSync();
        await servicoControlador.Repositorio.Salvar(controlador, CancellationToken.None).NoSync();
    }

    /// <summary>
    /// Copies the indicators into the controller so the host reads them with it.
    /// </summary>
    private void GuardarIndicadores(Controlador<MetasSensorVeiculo, MetasAlarmeVeiculo, MetasIndicadorVeiculo, ParametroTipoAplicacaoVeiculo, IndicadoresVeiculo, SensoresVeiculo, ComandoVeiculo> controlador)
    {
        controlador.Indicador.TempoParado = indicadorTempoParado;
        controlador.Indicador.TempoTrabalhando = indicadorTempoTrabalhando;
        controlador.Indicador.TempoTranslado = indicadorTempoTranslado;
        controlador.Indicador.DistanciaPercorrida = indicadorDistanciaPercorrida;
        controlador.Indicador.DistanciaAplicada = indicadorDistanciaTrabalhada;
        controlador.Indicador.AreaTrabalhada = indicadorAreaTrabalhada;
        controlador.Indicador.VelocidadeMaxima = indicadorVelocidadeMaxima;
        controlador.Indicador.VelocidadeMedia = indicadorVelocidadeMedia;
        controlador.Indicador.AreaContorno = indicadorAreaContorno;
    }

    /// <summary>
    /// Saves the new parameters, realignment corrections included, in the device record.
    /// </summary>
    private Task ComandoAlterarParametroVeiculo(ParametroTipoAplicacaoVeiculo novoParametros, CancellationToken cancellationToken)
    {
        return EnviarParametrosAplicacaoAsync(novoParametros, cancellationToken);
    }

    /// <summary>
    /// Asks the client to show a macro message; true when it was shown.
    /// </summary>
    private Task<bool> EnviarMensagemMacro(MensagemCodigoMacroAplicacaoRecurso codigo)
    {
        // identidade is dereferenced with !, so this may only run while the service is started;
        // the same holds for EnviarMensagemVoz.
        return bus.Send(new EnviarMensagemMacroAplicacao(identidade!.IdentidadeDispositivo, codigo), CancellationToken.None);
    }

    private Task<bool> EnviarMensagemVoz(ControladorMensagemTextoFalaModelo mensagem)
    {
        return bus.Send(new EnviarMensagemTextoFala(identidade!.IdentidadeDispositivo, mensagem), CancellationToken.None);
    }

    /// <summary>
    /// Signed distance in metres from the vehicle to the nearest point of the line, along the
    /// vehicle's own lateral axis: positive when the line lies to the right of its heading.
    /// </summary>
    private static double DistanciaLateral(GeoPolyLine2D linha, StatusPosicao status)
    {
        // The line and the vehicle are projected into one UTM zone based on the line's first
        // point, giving planar metres.
        var zona = new UtmZoneRelative(linha[0]);
        var p = zona.ConvertGeoToUtm(status.Posicao);
        double menorDistancia = double.MaxValue;
        double qx = 0, qy = 0;
        // With fewer than two points no segment is checked, q stays zero and the result is 0.
        for (var i = 0; i < linha.Length - 1; i++)
        {
            var a = zona.ConvertGeoToUtm(linha[i]);
            var b = zona.ConvertGeoToUtm(linha[i + 1]);
            double dx = b.X.Value - a.X.Value, dy = b.Y.Value - a.Y.Value;
            double px = p.X.Value - a.X.Value, py = p.Y.Value - a.Y.Value;
            // t is where the vehicle projects onto the segment, clamped to its ends; a zero-length
            // segment uses its start. For a=(0,0), b=(10,0) and vehicle (3,-2): t=0.3 and the
            // distance is 2.
            double comprimento2 = dx * dx + dy * dy;
            // Distance to the segment itself picks the nearest point.
            double t = comprimento2 == 0 ? 0 : Math.Clamp((px * dx + py * dy) / comprimento2, 0, 1);
            double distancia = Math.Sqrt(Math.Pow(px - t * dx, 2) + Math.Pow(py - t * dy, 2));
            if (distancia < menorDistancia)
            {
                // q is the vector from the vehicle to the nearest point, (0,2) in the example
                // above.
                menorDistancia = distancia;
                (qx, qy) = (t * dx - px, t * dy - py);
            }
        }
        // The vehicle's right is east turned by its heading (clockwise from north).
        var rumo = Conversion.ToRadian(status.Heading).Value;
        // The dot product with the right unit vector (cos θ, -sin θ). In the example, heading 0
        // gives 0, since the line lies straight ahead, and heading 90 gives -2, since the line is
        // on the left.
        return qx * Math.Cos(rumo) - qy * Math.Sin(rumo);
    }

    /// <summary>
    /// The offset the vehicle must leave the boundary's start point by before it can close on its
    /// own.
    /// </summary>
    private sealed class ConfiguracaoRenderizacao
    {
        public double OffsetBordadura { get; init; }
    }

    /// <summary>
    /// The vehicle controller this service is: guidance, the only one that records without the run
    /// flag.
    /// </summary>
    private static class ServicoControladorVeiculo
    {
        public static int Id => (int)IdentidadeTipoControladorVeiculo.VEICULO_GUIA;
    }
}
