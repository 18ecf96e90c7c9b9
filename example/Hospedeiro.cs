/*
 * Assembles what the vehicle module needs to run outside its real runtime, and drives it through
 * one controlling device. The constructor builds the in-memory modules and the event sink on a
 * single Bus, and answers the module's message requests by reporting them. It then builds the
 * container with that same Bus, controller service and sink, and resolves the factory from it.
 * IniciarDispositivo must come first: it sets Identidade and Servico, which Mover, TrocarStatus,
 * AlterarPlanejamento, Finalizar and Controlador dereference. Most steps restore the controller
 * from the repository, change and save it, and only then tell the service.
 */
using Microsoft.Extensions.DependencyInjection;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos.Dados;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.ComponentesTeorico;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.Alarmes;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.DispositivosControlando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.DispositivosControlando.Dados;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.Indicadores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.Sensores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.TiposAplicacao;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladoresEspecificos;
using Solribex.Maquina.Controladores.Modelo.Veiculo;
using Solribex.Maquina.Controladores.Modelo.Veiculo.AgregadoVeiculo;
using Solribex.Maquina.Controladores.Modelo.Veiculo.DependencyInversion;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicao.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicaoPreciso.Dados;
using Solribex.Maquina.Mensagens.ModuloCapacidade.Trabalhos.Dados;
using Solribex.Maquina.Mensagens.ModuloCapacidade.TrabalhosPorAplicacao.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.DispositivosEmbarcados.Dados;
using Solribex.Maquina.Modulos;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Mathematics.Model.Dimensions.PlaneAngle;
using Solribex.Mathematics.Model.Dimensions.Speed;
using Solribex.Mathematics.Model.Geographic;

namespace Exemplo;

/// <summary>
/// The host's part, shared by the example and the tests: the container built from the module's
/// registrations plus the host's own (bus, controller service, the in-memory modules that answer the
/// module's requests, the event sink), one controlling device with its controller saved, the service
/// the factory picks for its type, started.
/// </summary>
public sealed class Hospedeiro : IDisposable
{
    /// <summary>
    /// Fixed identities shared with Program. The GPS component is the one both the sensor
    /// configuration and the controller's ComponenteTeorico name. The job by application is where
    /// the sessao step adds past sessions.
    /// </summary>
    public static readonly IdentidadeComponente ComponenteGps = new("gps");
    public static readonly IdentidadeTrabalhoPorAplicacao TrabalhoPorAplicacao = new("plantio-talhao-1");

    /// <summary>
    /// Created by the initializers, before the constructor body runs, so the modules and the
    /// container can all be built on this one instance.
    /// </summary>
    public Bus Bus { get; } = new();
    public ServicoControlador<MetasSensorVeiculo, MetasAlarmeVeiculo, MetasIndicadorVeiculo, ParametroTipoAplicacaoVeiculo, IndicadoresVeiculo, SensoresVeiculo, ComandoVeiculo> ServicoControlador { get; } = new();
    public ModuloSensoresPosicao Sensores { get; }
    public ModuloTrabalhos Trabalhos { get; }
    public ModuloDispositivosControlando Dispositivos { get; }
    public EventosRelatados Eventos { get; }
    public ServicoControladorEspecificoVeiculoFabrica Fabrica { get; }
    public IdentidadeDispositivoControlandoVeiculo? Identidade { get; private set; }
    public ServicoControladorEspecifico<MetasSensorVeiculo, MetasAlarmeVeiculo, MetasIndicadorVeiculo, ParametroTipoAplicacaoVeiculo, IndicadoresVeiculo, SensoresVeiculo, ComandoVeiculo>? Servico { get; private set; }

    private readonly ServiceProvider container;
    private readonly ModuloPlanejamento planejamento;

    public Hospedeiro(Action<string> relatar)
    {
        Sensores = new(Bus);
        Trabalhos = new(Bus);
        Dispositivos = new(Bus);
        // Kept only so Dispose can release it; AlterarPlanejamento uses the type's static
        // Serializar.
        planejamento = new(Bus);
        Eventos = new(relatar);
        // The client's screen and voice: every message is shown and spoken.
        Bus.RegisterRequestHandler<EnviarMensagemMacroAplicacao, bool>((m, _) => Relatar(relatar, $"MensagemMacro {m.Codigo}"));
        // Both handlers report the message and answer true. The registrations they return are not
        // kept, so they last as long as the Bus.
        Bus.RegisterRequestHandler<EnviarMensagemTextoFala, bool>((m, _) => Relatar(relatar, $"MensagemVoz {m.Mensagem}"));
        // Construir receives the host's own registrations as a callback. Bus and
        // ServicoControlador are added as the very instances this class exposes, so what the
        // module sends or saves is what the host sees. Eventos is registered under the module's
        // event interface, so module events land in it. Instances added this way are not disposed
        // by the container.
        container = new ControladorModeloVeiculo().Construir(servicos => servicos
            .AddSingleton(Bus)
            .AddSingleton(ServicoControlador)
            .AddSingleton<EventoDominioControladorVeiculo>(Eventos));
        // Resolved once here; IniciarDispositivo and Program's command steps both use it.
        Fabrica = container.GetRequiredService<ServicoControladorEspecificoVeiculoFabrica>();
    }

    /// <summary>
    /// Creates the controlling device of the given controller type (0 none, 1 guidance, 2 autopilot)
    /// with its position sensor, device record, job and controller, and starts the service the
    /// factory picks for it.
    /// </summary>
    public async Task IniciarDispositivo(int tipoControlador, double larguraImplemento = 0, bool sensorPreciso = true)
    {
        // The factory picks the service from this type, built from the vehicle application and the
        // given number.
        var tipo = new IdentidadeTipoControlador(FabricaIdentidadeTipoAplicacao.Veiculo, tipoControlador);
        var dispositivo = new IdentidadeDispositivo("trator");
        // Identidade is replaced on every call, and carries the AlgoritmoPontos trail that Mover
        // feeds.
        Identidade = new IdentidadeDispositivoControlandoVeiculo(dispositivo, tipo, 1, "Trator", new AlgoritmoPontos());
        // The precise configuration's antenna offset, 0.4 and 1.2 m, equals the
        // DeslocamentoAntenaX and DeslocamentoAntenaY set below.
        if (sensorPreciso)
            Sensores.Adicionar(ComponenteGps, new ConfiguracaoSensorPosicaoPreciso("RTK", 10, new PositionUtm2D(new Metre(0.4), new Metre(1.2)), new Metre(2.5), 0.5, 0.5, new KilometrePerHour(1)));
        else
            Sensores.Adicionar(ComponenteGps, new ConfiguracaoSensorPosicao("GNSS", 5, 0.5, 0.5, new KilometrePerHour(1)));

        var parametros = new ParametroTipoAplicacaoVeiculo { LarguraImplemento = larguraImplemento, DeslocamentoAntenaX = 0.4, DeslocamentoAntenaY = 1.2 };
        // The device record gets a clone while the controller below gets the original object. From
        // here on the two parameter sets are separate instances.
        await RepositorioDispositivoControlandoVeiculo.Alterar(Bus, dispositivo, new DispositivoControlandoVeiculo(Identidade, parametros.Clone()), CancellationToken.None);

        // A job with empty serialized data, today as both dates, and zero boundary and line.
        var trabalho = new Trabalho(new IdentidadeTrabalho(dispositivo, "plantio"), "Plantio", new IdentidadeTalhao("talhao-1"),
            new InformacaoSerializada([]), DateTime.Today, DateTime.Today, true, GeoPolygon2D.Zero, GeoPolyLine2D.Zero);
        // Saved with Status true, so the controller starts switched on. The job by application
        // holds empty planning data until AlterarPlanejamento.
        await ServicoControlador.Repositorio.Salvar(new Controlador<MetasSensorVeiculo, MetasAlarmeVeiculo, MetasIndicadorVeiculo, ParametroTipoAplicacaoVeiculo, IndicadoresVeiculo, SensoresVeiculo, ComandoVeiculo>
        {
            DispositivoControlando = new(Identidade, parametros, new ComponenteTeorico(ComponenteGps)),
            Sensores = new(),
            Indicador = new(),
            TrabalhoPorAplicacao = new(TrabalhoPorAplicacao, new InformacaoSerializada([])),
            Trabalho = trabalho,
            Status = true,
        }, CancellationToken.None);

        // Criar may give null. Then no service is started, and the methods that use Servico! must
        // not be called.
        Servico = Fabrica.Criar(tipo);
        if (Servico != null)
            await Servico.Inicializado(await Controlador(), CancellationToken.None);
    }

    /// <summary>
    /// The device moved: its position goes into the controller and the device's trail, the service
    /// is told, and the guidance service's timer is let tick.
    /// </summary>
    public async Task Mover(Position2D posicao, double heading, double velocidade)
    {
        // Example: Mover(p, 90, 8) stores position p with heading 90° and 8 km/h.
        var controlador = await Controlador();
        controlador.StatusPosicao = new() { Posicao = posicao, Heading = new ArcDegree(heading), Velocidade = new KilometrePerHour(velocidade) };
        // Saved first, so the repository already holds the new position when the service is
        // called.
        await ServicoControlador.Repositorio.Salvar(controlador, CancellationToken.None);
        // When AlgPontos is null, no trail point is kept.
        Identidade!.AlgPontos?.Registrar(posicao);
        await Servico!.TrocouPosicao(controlador, CancellationToken.None);
        // Only the guidance service is waited on for its timer; other services return right after
        // TrocouPosicao.
        if (Servico is ServicoControladorVeiculoGuia)
            await AguardarTimer();
    }

    /// <summary>
    /// The controller is switched on or off, and the service is told.
    /// </summary>
    public async Task TrocarStatus(bool ligado)
    {
        var controlador = await Controlador();
        controlador.Status = ligado;
        await ServicoControlador.Repositorio.Salvar(controlador, CancellationToken.None);
        // The service gets the saved controller together with a fixed controller location.
        await Servico!.TrocouStatus(controlador, new LocalControlador("veiculo"), CancellationToken.None);
    }

    /// <summary>
    /// The job's planning data, kept in the job by application, now holds these curves; the
    /// service is told that job changed.
    /// </summary>
    public async Task AlterarPlanejamento(params GeoPolyLine2D[] curvas)
    {
        var controlador = await Controlador();
        // Curves are named by position under the information name "Planejamento": two curves
        // become "Curva 1" and "Curva 2".
        var informacao = new InformacaoCurvaAB([.. curvas.Select((c, i) => new ShapeCurva(c) { Nome = $"Curva {i + 1}" })], "Planejamento");
        // Only the serialized value is taken from the result; its second output is discarded.
        ModuloPlanejamento.Serializar(informacao).TryGetValue(out var serializada, out _);
        // The serialized text replaces the planning data held in the job by application, before
        // saving.
        controlador.AlterarInformacaoPlanejamento(serializada!);
        await ServicoControlador.Repositorio.Salvar(controlador, CancellationToken.None);
        await Servico!.TrocouTrabalhoPorAplicacao(controlador, CancellationToken.None);
    }

    public async Task Finalizar()
    {
        await Servico!.Finalizado(await Controlador(), CancellationToken.None);
    }

    public async Task<Controlador<MetasSensorVeiculo, MetasAlarmeVeiculo, MetasIndicadorVeiculo, ParametroTipoAplicacaoVeiculo, IndicadoresVeiculo, SensoresVeiculo, ComandoVeiculo>> Controlador()
    {
        // Reads by Identidade, so IniciarDispositivo must have run first.
        return (await ServicoControlador.Repositorio.Restaurar(Identidade!, CancellationToken.None))!;
    }

    /// <summary>
    /// Two periods of the guidance timer, so at least one tick runs.
    /// </summary>
    public static Task AguardarTimer() => Task.Delay(2 * ServicoControladorVeiculoGuia.PeriodoTimer);

    /// <summary>
    /// Adapts a report to a request handler: the message is reported and the answer is true.
    /// </summary>
    private static Task<bool> Relatar(Action<string> relatar, string mensagem)
    {
        relatar(mensagem);
        return Task.FromResult(true);
    }

    public void Dispose()
    {
        // The container goes first. The host's modules were not created by it, so they are
        // disposed here one by one.
        container.Dispose();
        Sensores.Dispose();
        Trabalhos.Dispose();
        Dispositivos.Dispose();
        planejamento.Dispose();
    }
}
