/*
 * Tests the factory that turns an application identity and a numeric controller type into a
 * vehicle controller service (0, 1 and 2 map to the Nenhum, Guia and Piloto services) and routes
 * each command to the service of the identity's type. Each test builds a Hospedeiro, starts a
 * device of one type, then drives positions, parameter changes and commands through it. It reads
 * the controller back from the repository to check what the service copied. The command helpers
 * split the handlers by whether they consult the repository, so removing a controller can be told
 * apart from not tracking one.
 */
using Exemplo;
using Solribex.Framework.Modelo;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.DispositivosControlando;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores.Avisos;
using Solribex.Maquina.Controladores.Modelo.Veiculo;
using Solribex.Maquina.Controladores.Modelo.Veiculo.Enum;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Mathematics.Model.Dimensions.PlaneAngle;
using Solribex.Mathematics.Model.Dimensions.Speed;
using Solribex.Mathematics.Model.Geographic;

namespace Veiculo.Tests;

public class FabricaNenhumPilotoTests
{
    /// <summary>
    /// Passed to every asynchronous call, so no test ever cancels.
    /// </summary>
    private static readonly CancellationToken N = CancellationToken.None;
    /// <summary>
    /// One fixed position reused as flag point, line start and vehicle location.
    /// </summary>
    private static readonly Position2D Ponto = new(-23.5, -47.5);

    // The commands whose handlers consult the repository, then the two that never do.
    private static async Task<DomainEvent[]> ComandosComRepositorio(Hospedeiro h, IdentidadeDispositivoControlando id) =>
    [
        await h.Fabrica.ComandoCriarBandeiraAlterado(id, Ponto, N),
        await h.Fabrica.ComandoCriarLinhaAbAlterado(id, new([Ponto, new(-23.499, -47.5)]), N),
        await h.Fabrica.ComandoCriarBordaduraAlterado(id, true, false, null, N),
        await h.Fabrica.ComandoRealinharAlterado(id, DirecaoDeRealinhamentoModelo.Direita, GeoPolyLine2D.Zero, N),
        await h.Fabrica.ComandoVeiculoImportarLinhasAlterado(id, [], false, N),
        await h.Fabrica.ComandoManobraAlterado(id, true, N),
        await h.Fabrica.ComandoVeiculoApagarLinhaGuardadaAlterado(id, "Curva 1", N),
        await h.Fabrica.ComandoVeiculoTrocarBufferAlterado(id, true, N),
        await h.Fabrica.ComandoVeiculoIniciarBordaduraAlterado(id, new Metre(2), N),
    ];

    /// <summary>
    /// After the controller is removed, these two still answer SemMudancas while the others answer
    /// ControladorDesligado.
    /// </summary>
    private static async Task<DomainEvent[]> ComandosSemRepositorio(Hospedeiro h, IdentidadeDispositivoControlando id) =>
    [
        await h.Fabrica.ComandoMotrarUltimaBandeiraAlterado(id, Ponto, N),
        await h.Fabrica.ComandoVeiculoComandoMaquinaDeEstadosAlterado(id, ComandoMaquinaDeEstadosModelo.IniciarReta, N),
    ];

    /// <summary>
    /// The flag command comes first, so index 0 is always CriarBandeira; the Finalizado test relies
    /// on that when it splits off the rest with 1...
    /// </summary>
    private static async Task<DomainEvent[]> TodosComandos(Hospedeiro h, IdentidadeDispositivoControlando id) =>
        [.. await ComandosComRepositorio(h, id), .. await ComandosSemRepositorio(h, id)];

    private static async Task AlterarParametro(Hospedeiro h, IdentidadeDispositivoControlando id, string nome, double valor)
    {
        // Always reads the host's own device record, whatever id is passed, so the new values
        // start from the host's parameters.
        var registro = await RepositorioDispositivoControlandoVeiculo.Obter(h.Bus, h.Identidade!.IdentidadeDispositivo, h.Identidade, N);
        // The found flag is ignored; the next line assumes the record exists.
        registro.TryGetValue(out var dispositivo, out _);
        dispositivo!.Parametros.SubstituirValores([new ValorParametro(nome, valor)], false);
        // Pairs the target identity with the host's edited parameters, so a change aimed at
        // another device carries otherwise identical values.
        var alvo = new Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.DispositivosControlando.Dados
            .DispositivoControlandoVeiculo(id, dispositivo.Parametros);
        // Stored under the target device, so only a service tracking that device should pick the
        // change up.
        await RepositorioDispositivoControlandoVeiculo.Alterar(h.Bus, id.IdentidadeDispositivo, alvo, N);
    }

    // --- Fábrica ---

    [Theory]
    [InlineData(0, typeof(ServicoControladorVeiculoNenhum))]
    [InlineData(1, typeof(ServicoControladorVeiculoGuia))]
    [InlineData(2, typeof(ServicoControladorVeiculoPiloto))]
    public void Criar_EscolheOServicoDoTipo(int tipo, Type esperado)
    {
        // The setup callback is empty, and the using statement disposes the host when the test
        // ends.
        using var h = new Hospedeiro(_ => { });
        // IsType checks the exact class, so a subclass of the expected service would fail.
        Assert.IsType(esperado, h.Fabrica.Criar(new(FabricaIdentidadeTipoAplicacao.Veiculo, tipo)));
    }

    [Fact]
    public async Task OutraAplicacaoOuTipoDesconhecido_CriarNulo_ComandosControladorNaoEncontrado()
    {
        using var h = new Hospedeiro(_ => { });
        // A type 1 controller really exists here, so the failures below show that routing follows
        // the identity's type, not the stored controller.
        await h.IniciarDispositivo(1);
        IdentidadeTipoControlador[] tipos = [new(new IdentidadeTipoAplicacao("Plantadeira"), 1), new(FabricaIdentidadeTipoAplicacao.Veiculo, 7)];
        foreach (var tipo in tipos)
        {
            Assert.Null(h.Fabrica.Criar(tipo));
            // The with expression copies the identity and changes only its type, keeping the same
            // device.
            var id = h.Identidade! with { IdentidadeTipoControlador = tipo };
            Assert.All(await TodosComandos(h, id), r => Assert.Equal(id, Assert.IsType<ControladorNaoEncontrado>(r).Identidade));
        }
    }

    [Fact]
    public async Task Comando_EncaminhadoAoServicoDoTipo_GuiaCriaBandeira()
    {
        using var h = new Hospedeiro(_ => { });
        await h.IniciarDispositivo(1);
        // Assert.Same expects the shared Corretamente instance, not an equal copy.
        Assert.Same(AlteracaoRealizada.Corretamente, await h.Fabrica.ComandoCriarBandeiraAlterado(h.Identidade!, Ponto, N));
        // Exactly one BandeiraCriada event is recorded, and its first argument is the flag point.
        Assert.Equal(Ponto, Assert.Single(h.Eventos.Todos("BandeiraCriada"))[0]);
    }

    // --- Nenhum (0) e Piloto (2) ---

    [Theory]
    [InlineData(0)]
    [InlineData(2)]
    public async Task Posicao_CopiaRumoComoFloatEVelocidadeParaOsSensores(int tipo)
    {
        using var h = new Hospedeiro(_ => { });
        await h.IniciarDispositivo(tipo);
        await h.Mover(Ponto, 123.456789012, 8.5);
        var sensores = (await h.Controlador()).Sensores;
        // The heading is kept as a float, so the expected value is cast the same way, dropping the
        // digits a float cannot hold.
        Assert.Equal((float)123.456789012, sensores.Heading);
        // Speed is compared as the double it was sent as.
        Assert.Equal(8.5, sensores.Velocidade);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(2)]
    public async Task Inicializado_IgnoraControladorDeOutroTipo_EFinalizadoDeOutroDispositivo(int tipo)
    {
        using var h = new Hospedeiro(_ => { });
        await h.IniciarDispositivo(tipo);
        // 2 - tipo picks the other service: 0 gives 2 and 2 gives 0.
        var outro = h.Fabrica.Criar(new(FabricaIdentidadeTipoAplicacao.Veiculo, 2 - tipo))!;
        var ctrl = await h.Controlador();
        // Offering this controller to the service of the other type must not make that service
        // track it.
        await outro.Inicializado(ctrl, N);

        ctrl.StatusPosicao = new() { Posicao = Ponto, Heading = new ArcDegree(45), Velocidade = new KilometrePerHour(5) };
        await h.ServicoControlador.Repositorio.Salvar(ctrl, N);
        // The other service sees a position change with heading 45, but Heading stays null, so it
        // copied nothing.
        await outro.TrocouPosicao(ctrl, N);
        Assert.Null((await h.Controlador()).Sensores.Heading);

        // Another device's controller ending leaves this one tracked.
        var doOutroDispositivo = await h.Controlador();
        // Only the device identity changes, so Finalizado sees a controller of the same type but
        // for device "outro".
        doOutroDispositivo.DispositivoControlando = new(h.Identidade! with { IdentidadeDispositivo = new("outro") },
            doOutroDispositivo.DispositivoControlando.Parametros, doOutroDispositivo.DispositivoControlando.ComponenteTeoricoSensorPosicao);
        await h.Servico!.Finalizado(doOutroDispositivo, N);
        await h.Mover(Ponto, 45, 5);
        // The new heading still arrives, so this service kept tracking its own device.
        Assert.Equal(45f, (await h.Controlador()).Sensores.Heading);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(2)]
    public async Task AlteracaoDoDispositivo_SubstituiParametros_SoDoProprioDispositivo(int tipo)
    {
        using var h = new Hospedeiro(_ => { });
        await h.IniciarDispositivo(tipo);

        await AlterarParametro(h, h.Identidade! with { IdentidadeDispositivo = new("outro") }, "LarguraImplemento", 99);
        // A change for device "outro" leaves the width at its initial 0.0.
        Assert.Equal(0.0, (await h.Controlador()).DispositivoControlando.Parametros.LarguraImplemento);

        await AlterarParametro(h, h.Identidade!, "LarguraImplemento", 12);
        var parametros = (await h.Controlador()).DispositivoControlando.Parametros;
        // Only the named parameter changes to 12.0, while DeslocamentoAntenaX keeps its 0.4.
        Assert.Equal((12.0, 0.4), (parametros.LarguraImplemento, parametros.DeslocamentoAntenaX));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(2)]
    public async Task Comandos_IniciadoSemMudancas_OutroDispositivoNaoEncontrado_RemovidoDesligado(int tipo)
    {
        using var h = new Hospedeiro(_ => { });
        await h.IniciarDispositivo(tipo);
        var id = h.Identidade!;
        // Once started, every command answers with the shared SemMudancas instance.
        Assert.All(await TodosComandos(h, id), r => Assert.Same(AlteracaoRealizada.SemMudancas, r));

        var outro = id with { IdentidadeDispositivo = new("outro") };
        // A command for an untracked device answers ControladorNaoEncontrado carrying that
        // device's identity.
        Assert.Equal(outro, Assert.IsType<ControladorNaoEncontrado>(await h.Fabrica.ComandoCriarBandeiraAlterado(outro, Ponto, N)).Identidade);

        // With the controller gone, the result depends on whether a handler reads the repository.
        h.ServicoControlador.Repositorio.Remover(id);
        Assert.All(await ComandosComRepositorio(h, id), r => Assert.Equal(id, Assert.IsType<ControladorDesligado>(r).Identidade));
        Assert.All(await ComandosSemRepositorio(h, id), r => Assert.Same(AlteracaoRealizada.SemMudancas, r));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(2)]
    public async Task Finalizado_ParaPosicaoEParametros_EComandosVoltamAoEstadoNaoIniciado(int tipo)
    {
        using var h = new Hospedeiro(_ => { });
        await h.IniciarDispositivo(tipo);
        await h.Finalizar();

        // After Finalizar, neither this move nor the parameter change below should reach the
        // stored controller.
        await h.Mover(Ponto, 90, 8);
        await AlterarParametro(h, h.Identidade!, "LarguraImplemento", 12);
        var ctrl = await h.Controlador();
        // Heading and speed are still unset, so neither was copied.
        Assert.Equal((null, null), (ctrl.Sensores.Heading, ctrl.Sensores.Velocidade));
        Assert.Equal(0.0, ctrl.DispositivoControlando.Parametros.LarguraImplemento);

        // Not started: SemMudancas even with the controller gone; the flag asks for the tracked device.
        h.ServicoControlador.Repositorio.Remover(h.Identidade!);
        var resultados = await TodosComandos(h, h.Identidade!);
        // The flag command reports the controller as not found, while the others stay SemMudancas.
        Assert.IsType<ControladorNaoEncontrado>(resultados[0]);
        Assert.All(resultados[1..], r => Assert.Same(AlteracaoRealizada.SemMudancas, r));
    }
}
