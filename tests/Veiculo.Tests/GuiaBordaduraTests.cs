/*
 * Drives a guidance device started by Trajeto.Guia through recording, closing, cancelling and
 * buffering a field boundary, and checks what it publishes. Each test sends state-machine commands
 * or factory calls to the Hospedeiro, moves the vehicle with Percorrer, then reads the recorded
 * events. BordaduraCriadaNaoCriada carries whether a boundary was closed, and BordaduraCriada
 * carries the line at index 0 and the polygon at index 1. The closed area is checked in three
 * places that must agree: the last published polygon, the job's Contorno and the controller
 * indicator. The indicator shows the area in units of 10000 m², so 4800 m² reads 0.48.
 */
using Exemplo;
using Solribex.Framework.Modelo;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores.Avisos;
using Solribex.Maquina.Controladores.Modelo.Veiculo;
using Solribex.Maquina.Mensagens.ModuloCapacidade.Trabalhos.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.DispositivosEmbarcados.Dados;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Mathematics.Model.Geographic;
using static Solribex.Maquina.Controladores.Modelo.Veiculo.Enum.ComandoMaquinaDeEstadosModelo;

namespace Veiculo.Tests;

public class GuiaBordaduraTests
{
    private static readonly CancellationToken Nenhum = CancellationToken.None;

    /// <summary>A 100 m square driven clockwise from the origin in 25 m steps, back to the start.</summary>
    private static readonly (double, double)[] Quadrado =
        [(0, 25), (0, 50), (0, 75), (0, 100), (25, 100), (50, 100), (75, 100), (100, 100), (100, 75), (100, 50), (100, 25), (100, 0), (75, 0), (50, 0), (25, 0), (0, 0)];

    /// <summary>
    /// Takes the polygon argument of the last BordaduraCriada event. Last throws if no such event
    /// was published.
    /// </summary>
    private static GeoPolygon2D UltimoContorno(Hospedeiro h) => (GeoPolygon2D)h.Ultimo("BordaduraCriada")[1]!;

    /// <summary>
    /// Looks up the job stored for device "trator" and "plantio". The null-forgiving operator means
    /// a missing job surfaces as a null reference in the assert.
    /// </summary>
    private static Trabalho Trabalho(Hospedeiro h) => h.Trabalhos.ObterTrabalho(new IdentidadeTrabalho(new IdentidadeDispositivo("trator"), "plantio"))!;

    [Fact]
    public async Task BordaduraGravada_FecharBordadura_PublicaGuardaAreaEParaDeGravar()
    {
        // Both steps are needed: IniciarBordadura alone from the idle state records nothing, as
        // the cancel test shows.
        using var h = await Trajeto.Guia();
        await h.Comando(IniciarMenuBordadura);
        await h.Comando(IniciarBordadura);
        await Hospedeiro.AguardarTimer();

        // A line without length does not close, and recording goes on.
        await h.Comando(FecharBordadura);
        Assert.Equal(false, h.Ultimo("BordaduraCriadaNaoCriada")[0]);

        // The recorded corners are (0,0) and (0,80). The first PausarGravacao stops recording, so
        // (30,100) is skipped, and the second resumes at (60,80). Closing gives the 60 m × 80 m
        // rectangle, 4800 m²; keeping (30,100) would have added a 600 m² triangle.
        await h.Percorrer((0, 40), (0, 80));
        await h.Comando(PausarGravacao);
        await h.Percorrer((30, 100));
        await h.Comando(PausarGravacao);
        await h.Percorrer((60, 80), (60, 40), (60, 0));
        await h.Comando(FecharBordadura);

        Assert.Equal(true, h.Ultimo("BordaduraCriadaNaoCriada")[0]);
        Assert.Equal(4800, UltimoContorno(h).TotalAreaMeterSq, 0);
        Assert.Equal(0.48f, (await h.Controlador()).Indicador.AreaContorno!.Value, 2);
        Assert.Equal(4800, Trabalho(h).Contorno.TotalAreaMeterSq, 0);
        // Once closed, recording has stopped, so a further move publishes no event of any kind.
        var eventos = h.Eventos.Recebidos.Count;
        await h.Percorrer((0, 0));
        Assert.Equal(eventos, h.Eventos.Recebidos.Count);
    }

    [Fact]
    public async Task BordaduraGravada_FechaSozinhaUmaVezAoVoltarAoInicio()
    {
        var mensagens = new List<string>();
        using var h = await Trajeto.Guia(relatar: m => { lock (mensagens) mensagens.Add(m); });
        await h.Comando(IniciarMenuBordadura);
        await h.Comando(IniciarBordadura);
        await Hospedeiro.AguardarTimer();
        // Quadrado ends at (0,0), the starting point, which closes the boundary without a command.
        // The extra move to (0,25) checks that it closes only once.
        await h.Percorrer(Quadrado);
        await h.Percorrer((0, 25));

        // There is exactly one created-or-not event, carrying true. The area is 100 m × 100 m =
        // 10000 m², which the indicator shows as 1.
        Assert.Equal(new object?[] { true }, Assert.Single(h.Eventos.Todos("BordaduraCriadaNaoCriada")));
        Assert.Equal(10000, UltimoContorno(h).TotalAreaMeterSq, 0);
        Assert.Equal(1f, (await h.Controlador()).Indicador.AreaContorno!.Value, 2);
        Assert.Contains("MensagemVoz BORDADURA_CRIADA", mensagens);
    }

    [Fact]
    public async Task IniciarBordaduraComDeslocamento_GravaDoEstadoDeEspera_ENaoFechaAntesDeSeAfastarTanto()
    {
        using var h = await Trajeto.Guia();
        // Starting with an offset goes straight from the idle state to recording, without
        // IniciarMenuBordadura.
        Assert.Same(AlteracaoRealizada.Corretamente, await h.Fabrica.ComandoVeiculoIniciarBordaduraAlterado(h.Identidade!, new Metre(500), Nenhum));
        await Hospedeiro.AguardarTimer();
        await h.Percorrer(Quadrado);

        // No point of the square is farther than about 141 m from the start, the diagonal of 100 m
        // × 100 m, which is well under 500 m. So the return to the origin does not close the
        // boundary, even though the line keeps being published.
        Assert.NotEmpty(h.Eventos.Todos("BordaduraCriada"));
        Assert.Empty(h.Eventos.Todos("BordaduraCriadaNaoCriada"));
    }

    [Fact]
    public async Task CancelarBordadura_VoltaAoMenu_ECancelar_VoltaAEspera()
    {
        using var h = await Trajeto.Guia();
        await h.Comando(IniciarMenuBordadura);
        await h.Comando(IniciarBordadura);
        await h.Percorrer((0, 20), (0, 40));
        // Cancelling publishes an empty line of length 0.
        await h.Comando(CancelarBordadura);
        Assert.Equal(0, ((GeoPolyLine2D)h.Ultimo("BordaduraCriada")[0]!).Length);

        // Still in the boundary menu: IniciarBordadura alone starts again.
        var antes = h.Eventos.Todos("BordaduraCriada").Count();
        await h.Comando(IniciarBordadura);
        Assert.True(h.Eventos.Todos("BordaduraCriada").Count() > antes);

        // Cancelar leaves the menu for the idle state. There, IniciarBordadura publishes nothing
        // and moves are not recorded.
        await h.Comando(Cancelar);
        antes = h.Eventos.Todos("BordaduraCriada").Count();
        await h.Comando(IniciarBordadura);
        await h.Percorrer((0, 60));
        Assert.Equal(antes, h.Eventos.Todos("BordaduraCriada").Count());
    }

    [Fact]
    public async Task BordaduraDadaComoPoligono_EBufferParaDentroEParaFora()
    {
        using var h = await Trajeto.Guia(largura: 10);
        // Without a boundary there is nothing to shift: not created.
        Assert.Same(AlteracaoRealizada.SemMudancas, await h.Fabrica.ComandoVeiculoTrocarBufferAlterado(h.Identidade!, true, Nenhum));
        Assert.Equal(false, h.Ultimo("BordaduraCriadaNaoCriada")[0]);

        // The corners are given clockwise in east/north metres, and the polygon is accepted
        // directly, without any recording.
        var quadrado = new GeoPolygon2D(Trajeto.Linha((0, 0), (0, 100), (100, 100), (100, 0)));
        Assert.Same(AlteracaoRealizada.Corretamente, await h.Fabrica.ComandoCriarBordaduraAlterado(h.Identidade!, false, false, quadrado, Nenhum));
        Assert.Equal(10000, UltimoContorno(h).TotalAreaMeterSq, 0);
        Assert.Equal(10000, Trabalho(h).Contorno.TotalAreaMeterSq, 0);
        Assert.Equal(1f, (await h.Controlador()).Indicador.AreaContorno!.Value, 2);

        // Clockwise outline: right is inward, half the implement width on each side.
        await h.Fabrica.ComandoVeiculoTrocarBufferAlterado(h.Identidade!, true, Nenhum);
        // With width 10, the square shrinks to (100 − 10) × (100 − 10) = 8100 m², shown as 0.81.
        Assert.Equal(90 * 90, UltimoContorno(h).TotalAreaMeterSq, 0);
        Assert.Equal(0.81f, (await h.Controlador()).Indicador.AreaContorno!.Value, 2);
        // Passing false brings the outline back to the full 10000 m².
        await h.Fabrica.ComandoVeiculoTrocarBufferAlterado(h.Identidade!, false, Nenhum);
        Assert.Equal(10000, UltimoContorno(h).TotalAreaMeterSq, 0);

        // Once the controller is removed from the repository, the same command returns
        // ControladorDesligado instead of a change result.
        h.ServicoControlador.Repositorio.Remover(h.Identidade!);
        Assert.IsType<ControladorDesligado>(await h.Fabrica.ComandoVeiculoTrocarBufferAlterado(h.Identidade!, true, Nenhum));
    }

    [Fact]
    public async Task BordaduraSemPoligono_FlagsIniciamDaEspera_FechamPelaLinhaGravada_EIniciamOutra()
    {
        using var h = await Trajeto.Guia();
        // From the idle state the flags start enters the boundary menu first.
        await h.Fabrica.ComandoCriarBordaduraAlterado(h.Identidade!, true, false, null, Nenhum);
        await Hospedeiro.AguardarTimer();
        // The boundary is recorded from the origin round three corners to (10,0). Closing with
        // (false, false) joins it back to the start, giving the 90 m × 90 m square of 8100 m².
        await h.Percorrer((0, 90), (90, 90), (90, 0), (10, 0));
        Assert.Same(AlteracaoRealizada.Corretamente, await h.Fabrica.ComandoCriarBordaduraAlterado(h.Identidade!, false, false, null, Nenhum));
        Assert.Equal(8100, Trabalho(h).Contorno.TotalAreaMeterSq, 0);

        // Closed, the service is back in the boundary menu: the next start clears and records anew.
        await h.Fabrica.ComandoCriarBordaduraAlterado(h.Identidade!, true, false, null, Nenhum);
        // Starting again clears the published outline to zero area, while the job keeps its 8100
        // m².
        Assert.Equal(0, UltimoContorno(h).TotalAreaMeterSq);
        await Hospedeiro.AguardarTimer();
        await h.Percorrer((10, 40));
        // (true, true) toggles the pause: it is paused at (10,40) and resumed at (50,40). The
        // recorded outline is therefore the triangle (10,0), (10,40), (50,0), which is 800 m².
        await h.Fabrica.ComandoCriarBordaduraAlterado(h.Identidade!, true, true, null, Nenhum);
        await h.Percorrer((50, 40));
        await h.Fabrica.ComandoCriarBordaduraAlterado(h.Identidade!, true, true, null, Nenhum);
        await h.Percorrer((50, 0));

        // 40 m x 40 m traced without the paused corner: below 5000 m², refused.
        Assert.Same(AlteracaoRealizada.SemMudancas, await h.Fabrica.ComandoCriarBordaduraAlterado(h.Identidade!, false, false, null, Nenhum));
        // The refusal publishes no created-or-not event, and the job keeps its 8100 m² outline.
        Assert.Equal(new object?[] { true }, Assert.Single(h.Eventos.Todos("BordaduraCriadaNaoCriada")));
        Assert.Equal(8100, Trabalho(h).Contorno.TotalAreaMeterSq, 0);
    }

    [Fact]
    public async Task ConcluirCriacaoBordadura_AceitaAcimaDe5000m2_RecusaAbaixo()
    {
        using var h = await Trajeto.Guia();
        // Calls the service method directly, bypassing the state machine.
        var guia = (ServicoControladorVeiculoGuia)h.Servico!;

        // 60 m × 100 m = 6000 m² is accepted and stored both in the published polygon and in the
        // job.
        Assert.True(await guia.ConcluirCriacaoBordaduraAsync(new GeoPolygon2D(Trajeto.Linha((0, 0), (0, 100), (60, 100), (60, 0)))));
        Assert.Equal(6000, UltimoContorno(h).TotalAreaMeterSq, 0);
        Assert.Equal(6000, Trabalho(h).Contorno.TotalAreaMeterSq, 0);

        var eventos = h.Eventos.Recebidos.Count;
        // 40 m × 100 m = 4000 m² returns false, publishes nothing and leaves the stored 6000 m² in
        // place.
        Assert.False(await guia.ConcluirCriacaoBordaduraAsync(new GeoPolygon2D(Trajeto.Linha((0, 0), (0, 100), (40, 100), (40, 0)))));
        Assert.Equal(eventos, h.Eventos.Recebidos.Count);
        Assert.Equal(6000, Trabalho(h).Contorno.TotalAreaMeterSq, 0);
    }
}
