/*
 * Covers the guidance device's realignment of the position sensor, flags, application parameters,
 * filtering of sensor status by component, and the running indicators. Realignment and parameter
 * tests read the device record back over the bus from RepositorioDispositivoControlandoVeiculo and
 * compare it with the controller's copy. Sensor reconfigurations are read from
 * h.Sensores.UltimaConfiguracao. The indicator test seeds work sessions before the device starts,
 * then drives and stops the vehicle to watch the times grow or hold.
 */
using Exemplo;
using Solribex.Framework.Modelo;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.DispositivosControlando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.DispositivosControlando.Dados;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.TiposAplicacao;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores.Avisos;
using Solribex.Maquina.Controladores.Modelo.Veiculo;
using Solribex.Maquina.Controladores.Modelo.Veiculo.Enum;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicao.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicao.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicaoPreciso.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicaoPreciso.Eventos;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDeTrabalho.Dados;
using Solribex.Mathematics.Model.Dimensions.Speed;
using Solribex.Mathematics.Model.Geographic;

namespace Veiculo.Tests;

public class GuiaRealinhamentoTests
{
    private static readonly CancellationToken Nenhum = CancellationToken.None;

    private static async Task<ParametroTipoAplicacaoVeiculo> ParametrosDoDispositivo(Hospedeiro h)
    {
        // Fetches this device's record. The error output is discarded and the record is
        // dereferenced directly.
        var resultado = await RepositorioDispositivoControlandoVeiculo.Obter(h.Bus, h.Identidade!.IdentidadeDispositivo, h.Identidade, Nenhum);
        resultado.TryGetValue(out var dispositivo, out _);
        return dispositivo!.Parametros;
    }

    /// <summary>
    /// Expected sensor offsets after one realignment from a base of 0.4 and 1.2. Side and fore-aft
    /// directions each move by 0.01. Centro moves by the distance to the reference line: 0.4 + 10 =
    /// 10.4 heading north, and 0.4 − 10 = −9.6 heading south.
    /// </summary>
    [Theory]
    [InlineData(DirecaoDeRealinhamentoModelo.Esquerda, 0.39, 1.2)]
    [InlineData(DirecaoDeRealinhamentoModelo.Direita, 0.41, 1.2)]
    [InlineData(DirecaoDeRealinhamentoModelo.Frente, 0.4, 1.21)]
    [InlineData(DirecaoDeRealinhamentoModelo.Traz, 0.4, 1.19)]
    [InlineData(DirecaoDeRealinhamentoModelo.Centro, 10.4, 1.2)]
    [InlineData(DirecaoDeRealinhamentoModelo.Centro, -9.6, 1.2, 180)]
    public async Task Realinhar_MoveACorrecao_ReconfiguraOSensor_EGuardaNosParametros(DirecaoDeRealinhamentoModelo direcao, double x, double y, double rumo = 0)
    {
        using var h = await Trajeto.Guia();
        // The vehicle stands at the origin at speed 8, and the heading decides on which side of
        // the vehicle the line lies.
        await h.Mover(Trajeto.Origem, rumo, 8);
        // The reference line runs north 10 m east of the vehicle: on its right heading north, on its left heading south.
        var resultado = await h.Fabrica.ComandoRealinharAlterado(h.Identidade!, direcao, Trajeto.Linha((10, -50), (10, 50)), Nenhum);

        Assert.Same(AlteracaoRealizada.Corretamente, resultado);
        var deslocamento = h.Sensores.UltimaConfiguracao!.Deslocamento;
        Assert.Equal((x, y), (Math.Round(deslocamento.X.Value, 2), Math.Round(deslocamento.Y.Value, 2)));
        var parametros = await ParametrosDoDispositivo(h);
        // The stored corrections are the new offset minus the base 0.4 and 1.2. For example,
        // Centro heading north stores 10.0 and 0.
        Assert.Equal((Math.Round(x - 0.4, 2), Math.Round(y - 1.2, 2)), (Math.Round(parametros.CorrecaoDeRealinhamentoX!.Value, 2), Math.Round(parametros.CorrecaoDeRealinhamentoY!.Value, 2)));
        // The device-change event brings the corrections back into the controller.
        Assert.Equal(parametros.CorrecaoDeRealinhamentoX, (await h.Controlador()).DispositivoControlando.Parametros.CorrecaoDeRealinhamentoX);
    }

    [Fact]
    public async Task Realinhar_SensorSimples_ReconfiguradoComoPreciso_NenhumECentroSemLinhaNaoMudam_SemControladorDesligado()
    {
        using var h = await Trajeto.Guia(sensorPreciso: false);
        // A simple sensor is realigned too: Direita stores a 0.01 correction, and the sensor is
        // reconfigured with height 0.
        await h.Fabrica.ComandoRealinharAlterado(h.Identidade!, DirecaoDeRealinhamentoModelo.Direita, GeoPolyLine2D.Zero, Nenhum);
        Assert.Equal(0.01, (await ParametrosDoDispositivo(h)).CorrecaoDeRealinhamentoX!.Value, 3);
        Assert.Equal(0, h.Sensores.UltimaConfiguracao!.Altura.Value);

        // Nenhum, and Centro with the empty line GeoPolyLine2D.Zero, both return SemMudancas.
        Assert.Same(AlteracaoRealizada.SemMudancas, await h.Fabrica.ComandoRealinharAlterado(h.Identidade!, DirecaoDeRealinhamentoModelo.Nenhum, GeoPolyLine2D.Zero, Nenhum));
        Assert.Same(AlteracaoRealizada.SemMudancas, await h.Fabrica.ComandoRealinharAlterado(h.Identidade!, DirecaoDeRealinhamentoModelo.Centro, GeoPolyLine2D.Zero, Nenhum));
        h.ServicoControlador.Repositorio.Remover(h.Identidade!);
        Assert.IsType<ControladorDesligado>(await h.Fabrica.ComandoRealinharAlterado(h.Identidade!, DirecaoDeRealinhamentoModelo.Direita, GeoPolyLine2D.Zero, Nenhum));
    }

    [Fact]
    public async Task Bandeiras_DoDispositivoAcompanhado_EUltimaBandeira()
    {
        using var h = await Trajeto.Guia();
        var bandeira = Trajeto.Ponto(5, 5);
        // The flag event carries the given point.
        Assert.Same(AlteracaoRealizada.Corretamente, await h.Fabrica.ComandoCriarBandeiraAlterado(h.Identidade!, bandeira, Nenhum));
        Assert.Equal(bandeira, h.Ultimo("BandeiraCriada")[0]);

        // An identity that differs only in its device does not match the controller: the call
        // returns ControladorNaoEncontrado and publishes no event.
        var outro = h.Identidade! with { IdentidadeDispositivo = new("outro") };
        Assert.IsType<ControladorNaoEncontrado>(await h.Fabrica.ComandoCriarBandeiraAlterado(outro, bandeira, Nenhum));
        Assert.Single(h.Eventos.Todos("BandeiraCriada"));

        // Showing the last flag publishes BandeiraCriada again.
        await h.Fabrica.ComandoMotrarUltimaBandeiraAlterado(h.Identidade!, bandeira, Nenhum);
        Assert.Equal(2, h.Eventos.Todos("BandeiraCriada").Count());
    }

    [Fact]
    public async Task ParametrosDaAplicacao_GuardadosNoDispositivo_ChegamAoControladorSoDoProprioDispositivo()
    {
        using var h = await Trajeto.Guia();
        var guia = (ServicoControladorVeiculoGuia)h.Servico!;
        // Parameters sent by the service are written to the device record and reach the
        // controller.
        await guia.EnviarParametrosAplicacaoAsync(new ParametroTipoAplicacaoVeiculo { LarguraImplemento = 9, DeslocamentoAntenaX = 0.7 });

        Assert.Equal(9, (await ParametrosDoDispositivo(h)).LarguraImplemento);
        Assert.Equal(0.7, (await h.Controlador()).DispositivoControlando.Parametros.DeslocamentoAntenaX);

        // Another device's record changing does not touch this controller.
        var outro = h.Identidade! with { IdentidadeDispositivo = new("outro") };
        // A record change for another device leaves this controller's width at 9.
        await RepositorioDispositivoControlandoVeiculo.Alterar(h.Bus, outro.IdentidadeDispositivo, new DispositivoControlandoVeiculo(outro, new() { LarguraImplemento = 3 }), Nenhum);
        Assert.Equal(9, (await h.Controlador()).DispositivoControlando.Parametros.LarguraImplemento);

        // Nor does a change once the service has finished.
        await h.Finalizar();
        await guia.EnviarParametrosAplicacaoAsync(new ParametroTipoAplicacaoVeiculo { LarguraImplemento = 5 });
        Assert.Equal(9, (await h.Controlador()).DispositivoControlando.Parametros.LarguraImplemento);
    }

    [Fact]
    public async Task SinalDoSensorDePosicao_SoDoComponenteConfigurado_SimplesOuPreciso()
    {
        using var h = await Trajeto.Guia();
        // Speeds 7 and 6 from the configured GPS component, one simple status and one precise,
        // each publish VelocidadeMudada. The 3 km/h status from "radar" is dropped.
        await h.Bus.Publish(new StatusSensorPosicaoAlterado(Hospedeiro.ComponenteGps, new StatusSensorPosicao(new KilometrePerHour(7))), Nenhum);
        await h.Bus.Publish(new StatusSensorPosicaoPrecisoAlterado(Hospedeiro.ComponenteGps, new StatusSensorPosicaoPreciso(new KilometrePerHour(6))), Nenhum);
        await h.Bus.Publish(new StatusSensorPosicaoAlterado(new IdentidadeComponente("radar"), new StatusSensorPosicao(new KilometrePerHour(3))), Nenhum);

        Assert.Equal(new[] { 7.0, 6.0 }, h.Eventos.Todos("VelocidadeMudada").Select(e => ((KilometrePerHour)e[0]!).Value));
    }

    [Fact]
    public async Task Indicadores_BaseDasSessoes_ETemposQueCrescem_TrabalhoSoLigado()
    {
        using var h = new Hospedeiro(_ => { });
        // Builds a session's indicator collection from name/value pairs.
        ColecaoValorIndicador Sessao(params (string, float)[] valores) => new([.. valores.Select(v => new ValorIndicador(v.Item1, v.Item2))]);
        // Sessions are added before IniciarDispositivo so the controller starts from them.
        h.Trabalhos.AdicionarSessao(Hospedeiro.TrabalhoPorAplicacao, new(Sessao(("TempoParado", 100), ("TempoTrabalhando", 600), ("VelocidadeMedia", 10), ("VelocidadeMaxima", 14), ("AreaContorno", 2))));
        h.Trabalhos.AdicionarSessao(Hospedeiro.TrabalhoPorAplicacao, new(Sessao(("TempoParado", 20), ("TempoTrabalhando", 300), ("VelocidadeMaxima", 12), ("AreaContorno", 3))));
        h.Trabalhos.AdicionarSessao(Hospedeiro.TrabalhoPorAplicacao, new(Sessao(("VelocidadeMedia", 20))));
        await h.IniciarDispositivo(1, 12);

        var inicio = (await h.Controlador()).Indicador;
        // The base combines the three sessions: TempoParado 100 + 20 = 120 and TempoTrabalhando
        // 600 + 300 = 900. VelocidadeMedia is (10 + 20) / 2 = 15, averaged over only the sessions
        // that carry it. VelocidadeMaxima is the larger of 14 and 12, and AreaContorno is 3, not
        // the sum of 5.
        Assert.Equal((120f, 900f, 15f, 14f, 3f), (inicio.TempoParado, inicio.TempoTrabalhando, inicio.VelocidadeMedia, inicio.VelocidadeMaxima, inicio.AreaContorno));

        // Two moves at speed 8 add working and transit time, while stopped time stays at 120.
        await h.Mover(Trajeto.Ponto(0, 10), 0, 8);
        await h.Mover(Trajeto.Ponto(0, 20), 0, 8);
        var andando = (await h.Controlador()).Indicador;
        Assert.True(andando.TempoTrabalhando > 900 && andando.TempoTranslado > 0);
        Assert.Equal(120f, andando.TempoParado);

        // Two moves at speed 0 add stopped time and leave working time where it was.
        await h.Mover(Trajeto.Ponto(0, 20), 0, 0);
        await h.Mover(Trajeto.Ponto(0, 20), 0, 0);
        var parado = (await h.Controlador()).Indicador;
        Assert.True(parado.TempoParado > 120);
        Assert.Equal(andando.TempoTrabalhando, parado.TempoTrabalhando);

        // Switched off, working time stops while moving; back on, it goes on.
        await h.TrocarStatus(false);
        await h.Mover(Trajeto.Ponto(0, 30), 0, 8);
        await h.Mover(Trajeto.Ponto(0, 40), 0, 8);
        var desligado = (await h.Controlador()).Indicador;
        Assert.Equal(parado.TempoTrabalhando, desligado.TempoTrabalhando);
        await h.TrocarStatus(true);
        await h.Mover(Trajeto.Ponto(0, 50), 0, 8);
        Assert.True((await h.Controlador()).Indicador.TempoTrabalhando > desligado.TempoTrabalhando);
    }
}
