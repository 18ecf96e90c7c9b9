// Stand-in for the embedded position-sensor module: keeps plain and precise position sensors by component in
// memory, answers their queries on the bus and applies ConfigurarSensorPosicaoPreciso to either kind.
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Framework.Modelo;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicao;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicao.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicaoPreciso;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicaoPreciso.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;

namespace Solribex.Maquina.Modulos;

public sealed class ModuloSensoresPosicao : IDisposable
{
    private readonly Dictionary<IdentidadeComponente, ConfiguracaoSensorPosicao> simples = [];
    private readonly Dictionary<IdentidadeComponente, ConfiguracaoSensorPosicaoPreciso> precisos = [];
    private readonly DisposableContainer registros = new();

    public ModuloSensoresPosicao(Bus bus)
    {
        registros.Add(bus.RegisterRequestHandler<ObterSensorPosicao, Result<SensorPosicao, AvisosSensorPosicao>>(
            (consulta, _) => Task.FromResult(ObterSimples(consulta.IdentidadeComponente))));
        registros.Add(bus.RegisterRequestHandler<ObterSensorPosicaoPreciso, Result<SensorPosicaoPreciso, AvisosSensorPosicaoPreciso>>(
            (consulta, _) => Task.FromResult(ObterPreciso(consulta.IdentidadeComponente))));
        registros.Add(bus.RegisterRequestHandler<ConfigurarSensorPosicaoPreciso, AvisosSensorPosicaoPreciso>(
            (comando, _) => Task.FromResult(Configurar(comando.IdentidadeComponente, comando.Configuracao))));
    }

    /// <summary>The last configuration a ConfigurarSensorPosicaoPreciso applied, whichever kind of sensor took it.</summary>
    public ConfiguracaoSensorPosicaoPreciso? UltimaConfiguracao { get; private set; }

    /// <summary>Installs (or replaces) a plain position sensor.</summary>
    public void Adicionar(IdentidadeComponente componente, ConfiguracaoSensorPosicao configuracao)
    {
        lock (simples) { precisos.Remove(componente); simples[componente] = configuracao; }
    }

    /// <summary>Installs (or replaces) a precise position sensor.</summary>
    public void Adicionar(IdentidadeComponente componente, ConfiguracaoSensorPosicaoPreciso configuracao)
    {
        lock (simples) { simples.Remove(componente); precisos[componente] = configuracao; }
    }

    private Result<SensorPosicao, AvisosSensorPosicao> ObterSimples(IdentidadeComponente componente)
    {
        lock (simples)
        {
            if (simples.TryGetValue(componente, out var configuracao))
                return Result<SensorPosicao, AvisosSensorPosicao>.Sucesso(new(componente, configuracao), AvisosSensorPosicao.Sucesso);
            return Result<SensorPosicao, AvisosSensorPosicao>.Falha(precisos.ContainsKey(componente)
                ? AvisosSensorPosicao.ComponenteDeOutroTipo : AvisosSensorPosicao.ComponenteNaoEncontrado);
        }
    }

    private Result<SensorPosicaoPreciso, AvisosSensorPosicaoPreciso> ObterPreciso(IdentidadeComponente componente)
    {
        lock (simples)
        {
            if (precisos.TryGetValue(componente, out var configuracao))
                return Result<SensorPosicaoPreciso, AvisosSensorPosicaoPreciso>.Sucesso(new(componente, configuracao), AvisosSensorPosicaoPreciso.Sucesso);
            return Result<SensorPosicaoPreciso, AvisosSensorPosicaoPreciso>.Falha(simples.ContainsKey(componente)
                ? AvisosSensorPosicaoPreciso.ComponenteDeOutroTipo : AvisosSensorPosicaoPreciso.ComponenteNaoEncontrado);
        }
    }

    /// <summary>A precise sensor takes the whole configuration; a plain one takes what it has (no offset, no height).</summary>
    private AvisosSensorPosicaoPreciso Configurar(IdentidadeComponente componente, ConfiguracaoSensorPosicaoPreciso configuracao)
    {
        lock (simples)
        {
            if (precisos.ContainsKey(componente))
                precisos[componente] = configuracao;
            else if (simples.ContainsKey(componente))
                simples[componente] = new(configuracao.Tipo, configuracao.Frequencia, configuracao.FilterF, configuracao.FilterK, configuracao.VelocidadeMinima);
            else
                return AvisosSensorPosicaoPreciso.ComponenteNaoEncontrado;
            UltimaConfiguracao = configuracao;
            return AvisosSensorPosicaoPreciso.Sucesso;
        }
    }

    public void Dispose() => registros.Dispose();
}
