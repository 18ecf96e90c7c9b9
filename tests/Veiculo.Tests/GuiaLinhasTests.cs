/*
 * Checks the guidance lines of the guidance device: A-B straight lines and curves, freely recorded
 * curves, and the parallel passes built from them. It also covers imported and planned lines,
 * hiding saved lines, and what the service accepts after shutdown or once its controller is gone.
 * Tests steer the Hospedeiro with state-machine commands through Trajeto.Comando or with factory
 * calls, move it in metres with Percorrer, and read the published events. LinhasGuiaCriadas
 * carries three arguments: the array of passes at index 0, the selected pass at index 1, and the
 * index of the pass lying on the A-B line at index 2. Passes are spaced by the implement width
 * given to Trajeto.Guia. Work and planning data are read back from the controller.
 */
using System.Collections.ObjectModel;
using Exemplo;
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos.Dados;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores.Avisos;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladoresEspecificos;
using Solribex.Maquina.Controladores.Modelo.Veiculo.Enum;
using Solribex.Maquina.Mensagens.ModuloCapacidade.Trabalhos.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.DispositivosEmbarcados.Dados;
using Solribex.Mathematics.Model.Geographic;
using Solribex.Framework.Modelo;
using static Solribex.Maquina.Controladores.Modelo.Veiculo.Enum.ComandoMaquinaDeEstadosModelo;

namespace Veiculo.Tests;

public class GuiaLinhasTests
{
    private static readonly CancellationToken Nenhum = CancellationToken.None;

    [Fact]
    public async Task Inicializado_GuardaPosicaoESensores_EFinalizadoParaTimerEHandlers()
    {
        using var h = await Trajeto.Guia();
        // Heading 12.5 and speed 7 passed to Mover reach the controller's sensors unchanged.
        await h.Mover(Trajeto.Ponto(0, 10), 12.5, 7);
        var sensores = (await h.Controlador()).Sensores;
        Assert.Equal((12.5f, 7.0), (sensores.Heading, sensores.Velocidade));

        // The timer records the curve while the service runs.
        await h.Comando(IniciarCurvaLivre);
        await h.Comando(GravarCurvaLivre);
        await h.Percorrer((0, 20));
        Assert.NotEmpty(h.Eventos.Todos("LinhaAbCriada"));

        // After Finalizar, neither a position move nor a GPS status from the configured component
        // publishes anything, and state commands return SemMudancas.
        await h.Finalizar();
        var recebidos = h.Eventos.Recebidos.Count;
        await h.Percorrer((0, 30));
        await h.Bus.Publish(new Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicao.Eventos.StatusSensorPosicaoAlterado(Hospedeiro.ComponenteGps, new(new(5))));
        Assert.Equal(recebidos, h.Eventos.Recebidos.Count);
        Assert.Same(AlteracaoRealizada.SemMudancas, await h.Comando(IniciarReta));
    }

    [Fact]
    public async Task RetaAB_CriaLinhaEPassadasDeLarguraInteira_EBPertoDeAEspera()
    {
        using var h = await Trajeto.Guia(largura: 12);
        await h.Comando(IniciarReta);
        await h.Comando(MarcarA);
        await h.Percorrer((0, 5));
        // A B only 5 m from A is ignored: no MarcarB event is published and the device keeps
        // waiting. The same command at 30 m is accepted.
        await h.Comando(MarcarB);
        Assert.Empty(h.Eventos.Todos("MarcarB"));

        await h.Percorrer((0, 30));
        await h.Comando(MarcarB);
        // A is the origin where Guia left the vehicle, tagged with the straight line type.
        Assert.Equal((Trajeto.Origem, ComandoVeiculo.TipoDeLinhaModelo.Reta), ((Position2D)h.Ultimo("MarcarA")[0]!, h.Ultimo("MarcarA")[1]));
        Assert.Equal((0, 30), Trajeto.Metros((Position2D)h.Ultimo("MarcarB")[0]!));
        var linha = (GeoPolyLine2D)h.Ultimo("LinhaAbCriada")[0]!;
        Assert.Equal(new[] { (0.0, 0.0), (0.0, 30.0) }, linha.Select(Trajeto.Metros));

        // The pass at index zero starts at A, with the next index 12 m east and the previous one
        // 12 m west. Because zero is neither the first nor the last index, passes exist on both
        // sides.
        var passadas = (GeoPolyLine2D[])h.Ultimo("LinhasGuiaCriadas")[0]!;
        var zero = (int)h.Ultimo("LinhasGuiaCriadas")[2]!;
        // One CriarLinhaParalela event is published per pass.
        Assert.Equal(passadas.Length, h.Eventos.Todos("CriarLinhaParalela").Count());
        Assert.Equal((0, 0), Trajeto.Metros(passadas[zero][0]));
        Assert.Equal((12, 0), Trajeto.Metros(passadas[zero + 1][0]));
        Assert.Equal((-12, 0), Trajeto.Metros(passadas[zero - 1][0]));
        Assert.True(zero > 0 && zero < passadas.Length - 1);
    }

    [Fact]
    public async Task RetaAB_CancelarDepoisDeA_LimpaEVoltaAEsperar()
    {
        using var h = await Trajeto.Guia();
        await h.Comando(IniciarReta);
        await h.Comando(MarcarA);
        await h.Comando(Cancelar);
        // Cancelling after A publishes an empty line.
        Assert.Equal(0, ((GeoPolyLine2D)h.Ultimo("LinhaAbCriada")[0]!).Length);

        // Back in the idle state a new mode starts again.
        await h.Comando(IniciarCurva);
        await h.Comando(MarcarA);
        Assert.Equal(ComandoVeiculo.TipoDeLinhaModelo.Curva, h.Ultimo("MarcarA")[1]);
    }

    [Fact]
    public async Task CurvaAB_GravaOTrajetoDeAAteAUltimaPosicao()
    {
        using var h = await Trajeto.Guia();
        await h.Comando(IniciarCurva);
        await h.Comando(MarcarA);
        // Six moves along two straight legs leave only the end and corner points, (0,0), (0,30)
        // and (30,30), in the curve.
        await h.Percorrer((0, 10), (0, 20), (0, 30), (10, 30), (20, 30), (30, 30));
        await h.Comando(MarcarB);

        var curva = ((GeoPolyLine2D)h.Ultimo("LinhaAbCriada")[0]!).Select(Trajeto.Metros);
        Assert.Equal(new[] { (0.0, 0.0), (0.0, 30.0), (30.0, 30.0) }, curva);
        Assert.NotEmpty(h.Eventos.Todos("LinhasGuiaCriadas"));
    }

    [Fact]
    public async Task CurvaLivre_NaoGravaPausada_ECancelarParaELimpa()
    {
        using var h = await Trajeto.Guia();
        await h.Comando(IniciarCurvaLivre);
        await h.Comando(GravarCurvaLivre);
        await h.Percorrer((0, 20));
        // The second PausarGravacao resumes recording. So (20,20) and (20,40), driven while
        // paused, are absent, and MarcarB ends the curve at (20,60).
        await h.Comando(PausarGravacao);
        await h.Percorrer((20, 20), (20, 40));
        await h.Comando(PausarGravacao);
        await h.Percorrer((20, 60));
        await h.Comando(MarcarB);
        var curva = ((GeoPolyLine2D)h.Ultimo("LinhaAbCriada")[0]!).Select(Trajeto.Metros).ToList();
        Assert.Equal((0, 0), curva[0]);
        Assert.Equal((20, 60), curva[^1]);
        Assert.DoesNotContain((20.0, 20.0), curva);

        // A new recording starts from its own A, not from the previous curve.
        await h.Comando(GravarCurvaLivre);
        await h.Percorrer((20, 80));
        Assert.Equal((20, 60), Trajeto.Metros(((GeoPolyLine2D)h.Ultimo("LinhaAbCriada")[0]!)[0]));
        // Cancelling publishes an empty line and stops recording, so the following move adds no
        // LinhaAbCriada.
        await h.Comando(Cancelar);
        var depoisDeCancelar = h.Eventos.Todos("LinhaAbCriada").Count();
        await h.Percorrer((20, 100));
        Assert.Equal(0, ((GeoPolyLine2D)h.Ultimo("LinhaAbCriada")[0]!).Length);
        Assert.Equal(depoisDeCancelar, h.Eventos.Todos("LinhaAbCriada").Count());
    }

    [Fact]
    public async Task Passadas_SeleciondaAMaisProxima_GuardaADistancia_ECrescemNaUltimaDaLinhaAB()
    {
        using var h = await Trajeto.Guia(largura: 10);
        // A 100 m line due north at east 0 with width 10, so passes lie at multiples of 10 m east
        // and west.
        await h.Fabrica.ComandoCriarLinhaAbAlterado(h.Identidade!, Trajeto.Linha((0, 0), (0, 100)), Nenhum);
        var total = ((GeoPolyLine2D[])h.Ultimo("LinhasGuiaCriadas")[0]!).Length;
        var zero = (int)h.Ultimo("LinhasGuiaCriadas")[2]!;

        // At 7 m east the nearest pass is the one at 10 m (index zero + 1), 3 m away. Only the
        // magnitude of the distance is checked, not its sign.
        await h.Percorrer((7, 50));
        Assert.Equal(zero + 1, h.Ultimo("LinhaSelecionadaMudada")[0]);
        Assert.Equal(3, Math.Abs((await h.Controlador()).Sensores.DistanciaLinha!.Value), 1);

        // Driving across the passes to the outermost one on the right adds a batch there, parallel
        // to the A-B line even while a new curve is being recorded.
        await h.Comando(IniciarCurva);
        await h.Comando(MarcarA);
        // Steps east in 10 m moves up to 10·(total − zero) + 20, which is 30 m past the outermost
        // pass at 10·(total − 1 − zero). For example, with total 5 and zero 2 the outermost pass
        // is at 20 m and the moves run 10 to 50 m. Every stop lies on a multiple of 10, which is
        // why the final distance is 0.
        for (var leste = 10; leste <= 10 * (total - zero) + 20; leste += 10)
            await h.Percorrer((leste, 50));
        Assert.True(((GeoPolyLine2D[])h.Ultimo("LinhasGuiaCriadas")[0]!).Length > total);
        Assert.Equal(0, (await h.Controlador()).Sensores.DistanciaLinha!.Value, 1);
    }

    [Fact]
    public async Task ComandosDasLinhas_SearchForwardLines_Recommencar_Stop()
    {
        using var h = await Trajeto.Guia();
        await h.Fabrica.ComandoCriarLinhaAbAlterado(h.Identidade!, Trajeto.Linha((0, 0), (0, 100)), Nenhum);
        // SearchForwardLines publishes its event exactly once.
        await h.Comando(SearchForwardLines);
        Assert.Single(h.Eventos.Todos("SearchForwardLines"));

        // Recommencar publishes a single PararSensores once the timer has run. After that, moving
        // near the passes selects none.
        await h.Comando(Recommencar);
        await Hospedeiro.AguardarTimer();
        Assert.Single(h.Eventos.Todos("PararSensores"));
        await h.Percorrer((24, 50));
        Assert.Empty(h.Eventos.Todos("LinhaSelecionadaMudada"));

        // After Stop and a timer run, IniciarReta returns SemMudancas.
        await h.Comando(Stop);
        await Hospedeiro.AguardarTimer();
        Assert.Same(AlteracaoRealizada.SemMudancas, await h.Comando(IniciarReta));
    }

    [Fact]
    public async Task LinhaABDoOperador_CriaPassadasEVaiParaOTrabalho()
    {
        using var h = await Trajeto.Guia();
        // An operator-supplied three-point line is taken whole as the A-B line. B becomes its last
        // point, passes are built, and the job stores all three points.
        var resultado = await h.Fabrica.ComandoCriarLinhaAbAlterado(h.Identidade!, Trajeto.Linha((0, 0), (0, 50), (10, 100)), Nenhum);

        Assert.Same(AlteracaoRealizada.Corretamente, resultado);
        Assert.Equal((10, 100), Trajeto.Metros((Position2D)h.Ultimo("MarcarB")[0]!));
        Assert.NotEmpty(h.Eventos.Todos("LinhasGuiaCriadas"));
        var trabalho = h.Trabalhos.ObterTrabalho(new IdentidadeTrabalho(new IdentidadeDispositivo("trator"), "plantio"))!;
        Assert.Equal(3, trabalho.LinhaAB.Length);
    }

    [Fact]
    public async Task Planejamento_PrimeiraCurvaViraLinhaAB_SoPerto()
    {
        // A planned curve 200 km north of the vehicle does not become the A-B line.
        using var longe = await Trajeto.Guia();
        await longe.AlterarPlanejamento(Trajeto.Linha((0, 200_000), (0, 200_100)));
        Assert.Empty(longe.Eventos.Todos("LinhaAbCriada"));

        using var h = await Trajeto.Guia();
        // With two nearby planned curves, the first one is published as the A-B line, not the one
        // 50 m east.
        await h.AlterarPlanejamento(Trajeto.Linha((0, 0), (0, 100)), Trajeto.Linha((50, 0), (50, 100)));
        Assert.Equal(new[] { (0.0, 0.0), (0.0, 100.0) }, ((GeoPolyLine2D)h.Ultimo("LinhaAbCriada")[0]!).Select(Trajeto.Metros));
        Assert.NotEmpty(h.Eventos.Todos("LinhasGuiaCriadas"));
    }

    [Fact]
    public async Task ImportarLinhas_SelecionaAMaisProxima_ComESemSalvar_EVazia()
    {
        using var h = await Trajeto.Guia();
        var linhas = new Collection<GeoPolyLine2D> { Trajeto.Linha((-20, 0), (-20, 100)), Trajeto.Linha((-10, 0), (-10, 100)), Trajeto.Linha((3, 0), (3, 100)) };
        // The vehicle is at (0,50), so the lines are 20, 10 and 3 m away.
        await h.Percorrer((0, 50));

        // Index 2 is selected at 3 m. Passing true saves the lines into the planning, giving three
        // saved curves.
        Assert.Same(AlteracaoRealizada.Corretamente, await h.Fabrica.ComandoVeiculoImportarLinhasAlterado(h.Identidade!, linhas, true, Nenhum));
        Assert.Equal(2, h.Ultimo("LinhasGuiaCriadas")[1]);
        Assert.Equal(3, Math.Abs((await h.Controlador()).Sensores.DistanciaLinha!.Value), 1);
        Assert.Equal(3, await CurvasSalvas(h));

        // Importing only the first two lines without saving selects index 1, since 10 m beats 20
        // m. The saved curves stay at three.
        await h.Fabrica.ComandoVeiculoImportarLinhasAlterado(h.Identidade!, new Collection<GeoPolyLine2D>(linhas.Take(2).ToList()), false, Nenhum);
        Assert.Equal(1, h.Ultimo("LinhasGuiaCriadas")[1]);
        Assert.Equal(3, await CurvasSalvas(h));

        // An empty collection changes nothing.
        Assert.Same(AlteracaoRealizada.SemMudancas, await h.Fabrica.ComandoVeiculoImportarLinhasAlterado(h.Identidade!, [], false, Nenhum));
    }

    [Fact]
    public async Task ApagarLinhaSalva_EscondeAPeloNome_NomeDesconhecidoSemMudancas()
    {
        using var h = await Trajeto.Guia();
        await h.AlterarPlanejamento(Trajeto.Linha((0, 0), (0, 100)), Trajeto.Linha((50, 0), (50, 100)));

        // Deleting by name hides the curve rather than removing it: both the LinhasAbSalvas event
        // and the planning still list two curves, with the second invisible. Here the second
        // planned curve answers to "Curva 2".
        Assert.Same(AlteracaoRealizada.Corretamente, await h.Fabrica.ComandoVeiculoApagarLinhaGuardadaAlterado(h.Identidade!, "Curva 2", Nenhum));
        var salvas = (InformacaoCurvaAB)h.Ultimo("LinhasAbSalvas")[0]!;
        Assert.Equal(new[] { true, false }, salvas.Curvas.Select(c => c.IsVisible));
        Assert.Equal(new[] { true, false }, (await Planejamento(h)).Curvas.Select(c => c.IsVisible));

        // An unknown name returns SemMudancas.
        Assert.Same(AlteracaoRealizada.SemMudancas, await h.Fabrica.ComandoVeiculoApagarLinhaGuardadaAlterado(h.Identidade!, "Curva 9", Nenhum));
    }

    [Fact]
    public async Task SemIdentidade_SemMudancas_ControladorDesligado_EManobraCorretamente()
    {
        // The device is started as type 0. A guidance service created separately with type value 1
        // answers SemMudancas to a command for that identity.
        using var h = new Hospedeiro(_ => { });
        await h.IniciarDispositivo(0);
        var guia = h.Fabrica.Criar(h.Identidade!.IdentidadeTipoControlador with { Valor = 1 });
        Assert.Same(AlteracaoRealizada.SemMudancas, await ((Solribex.Maquina.Controladores.Modelo.Veiculo.ServicoControladorVeiculoGuia)guia!).ComandoVeiculoComandoMaquinaDeEstadosAlterado(h.Identidade, IniciarReta, Nenhum));

        using var ligado = await Trajeto.Guia();
        // ComandoManobraAlterado succeeds while the controller exists. Once the controller is
        // removed from the repository, both state commands and new A-B lines return
        // ControladorDesligado.
        Assert.Same(AlteracaoRealizada.Corretamente, await ligado.Fabrica.ComandoManobraAlterado(ligado.Identidade!, true, Nenhum));
        ligado.ServicoControlador.Repositorio.Remover(ligado.Identidade!);
        Assert.IsType<ControladorDesligado>(await ligado.Comando(IniciarReta));
        Assert.IsType<ControladorDesligado>(await ligado.Fabrica.ComandoCriarLinhaAbAlterado(ligado.Identidade!, Trajeto.Linha((0, 0), (0, 10)), Nenhum));
    }

    private static async Task<InformacaoCurvaAB> Planejamento(Hospedeiro h)
    {
        // Reads the planning data kept on the controller's work entry. The error output of
        // TryGetValue is discarded and the value is returned unchecked.
        Solribex.Maquina.Modulos.ModuloPlanejamento.Ler((await h.Controlador()).TrabalhoPorAplicacao.InformacaoPlanejamento).TryGetValue(out var informacao, out _);
        return informacao!;
    }

    /// <summary>
    /// Counts the curves saved in the planning, which shows whether an import saved its lines.
    /// </summary>
    private static async Task<int> CurvasSalvas(Hospedeiro h) => (await Planejamento(h)).Curvas.Count;
}
