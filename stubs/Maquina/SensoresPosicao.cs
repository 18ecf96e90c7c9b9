// Stand-in for the embedded components' position-sensor messages (plain and precise GNSS receivers): their
// queries, the precise sensor's configuration command, their configurations and their status-changed events.
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Framework.Modelo;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicao.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicaoPreciso.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.DispositivosEmbarcados.Dados;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Mathematics.Model.Dimensions.Speed;
using Solribex.Mathematics.Model.Geographic;

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicao.Dados
{
    public enum AvisosSensorPosicao { Sucesso, ComponenteNaoEncontrado, ComponenteDeOutroTipo }

    /// <summary>Receiver model, output rate (Hz), filter gains and the speed below which the vehicle counts as stopped.</summary>
    public sealed record ConfiguracaoSensorPosicao(string Tipo, int Frequencia, double FilterF, double FilterK, KilometrePerHour VelocidadeMinima);

    public sealed record SensorPosicao(IdentidadeComponente IdentidadeComponente, ConfiguracaoSensorPosicao Configuracao);

    public sealed record StatusSensorPosicao(KilometrePerHour Velocidade);
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicao
{
    /// <summary>The flags ask the component itself rather than the last known state and to wait for it; in memory both are the same.</summary>
    public sealed record ObterSensorPosicao(IdentidadeDispositivo Solicitante, IdentidadeComponente IdentidadeComponente,
        bool LerDoComponente, bool AguardarResposta) : Requisicao<Result<SensorPosicao, AvisosSensorPosicao>>;
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicao.Eventos
{
    public sealed class StatusSensorPosicaoAlterado(IdentidadeComponente identidadeComponente, StatusSensorPosicao statusSensorPosicao) : DomainEvent
    {
        public IdentidadeComponente IdentidadeComponente { get; } = identidadeComponente;
        public StatusSensorPosicao StatusSensorPosicao { get; } = statusSensorPosicao;
    }
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicaoPreciso.Dados
{
    public enum AvisosSensorPosicaoPreciso { Sucesso, ComponenteNaoEncontrado, ComponenteDeOutroTipo }

    /// <summary>As the plain configuration, plus the antenna's offset from the vehicle's reference point and its height.</summary>
    public sealed record ConfiguracaoSensorPosicaoPreciso(string Tipo, int Frequencia, PositionUtm2D Deslocamento, Metre Altura,
        double FilterF, double FilterK, KilometrePerHour VelocidadeMinima);

    public sealed record SensorPosicaoPreciso(IdentidadeComponente IdentidadeComponente, ConfiguracaoSensorPosicaoPreciso Configuracao);

    public sealed record StatusSensorPosicaoPreciso(KilometrePerHour Velocidade);
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicaoPreciso
{
    public sealed record ObterSensorPosicaoPreciso(IdentidadeDispositivo Solicitante, IdentidadeComponente IdentidadeComponente,
        bool LerDoComponente, bool AguardarResposta) : Requisicao<Result<SensorPosicaoPreciso, AvisosSensorPosicaoPreciso>>;

    public sealed record ConfigurarSensorPosicaoPreciso(IdentidadeDispositivo Solicitante, IdentidadeComponente IdentidadeComponente,
        ConfiguracaoSensorPosicaoPreciso Configuracao) : Requisicao<AvisosSensorPosicaoPreciso>;
}

namespace Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicaoPreciso.Eventos
{
    public sealed class StatusSensorPosicaoPrecisoAlterado(IdentidadeComponente identidadeComponente, StatusSensorPosicaoPreciso statusSensorPosicaoPreciso) : DomainEvent
    {
        public IdentidadeComponente IdentidadeComponente { get; } = identidadeComponente;
        public StatusSensorPosicaoPreciso StatusSensorPosicaoPreciso { get; } = statusSensorPosicaoPreciso;
    }
}
