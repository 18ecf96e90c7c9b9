// Stand-in for the machine's controller registry messages (Cadastro.DominioControlador): the vehicle application's
// type identities, sensor/indicator/parameter bags, and the repositories that ask the bus for device records and
// push a job-by-application change.
using System.Reflection;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos.Dados;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.DispositivosControlando.Dados;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.TiposControlador;
using Solribex.Maquina.Mensagens.ModuloCapacidade.TrabalhosPorAplicacao;
using Solribex.Maquina.Mensagens.ModuloCapacidade.TrabalhosPorAplicacao.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.DispositivosEmbarcados.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDeTrabalho.Dados;

namespace Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.TiposAplicacao
{
    public static class FabricaIdentidadeTipoAplicacao
    {
        public static IdentidadeTipoAplicacao Veiculo { get; } = new("Veiculo");
    }
}

namespace Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.ComponentesTeorico
{
    /// <summary>The section of the controller whose status changed.</summary>
    public sealed record LocalControlador(string Nome);

    /// <summary>A controller's slot for a physical component, e.g. its position sensor.</summary>
    public sealed record ComponenteTeorico(IdentidadeComponente IdentidadeComponente);
}

namespace Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.Sensores
{
    public sealed class MetasSensorVeiculo;

    public sealed class SensoresVeiculo : ICloneable
    {
        public float? Heading { get; set; }
        public double? Velocidade { get; set; }
        public float? DistanciaLinha { get; set; }

        public object Clone() => MemberwiseClone();
        public override string ToString() => $"Heading={Heading}, Velocidade={Velocidade}, DistanciaLinha={DistanciaLinha}";
    }
}

namespace Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.Alarmes
{
    public sealed class MetasAlarmeVeiculo;
}

namespace Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.Indicadores
{
    public sealed class MetasIndicadorVeiculo;

    /// <summary>The vehicle's work indicators (areas in ha, distances in m, times in s, speeds in km/h).</summary>
    public sealed class IndicadoresVeiculo : ICloneable
    {
        public float? AreaContorno { get; set; }
        public float? AreaSemAplicar { get; set; }
        public float? AreaSobreaplicada { get; set; }
        public float? AreaTrabalhada { get; set; }
        public float? AreaTrabalhadaNoContorno { get; set; }
        public float? DistanciaAplicada { get; set; }
        public float? DistanciaPercorrida { get; set; }
        public float? PerimetroContorno { get; set; }
        public float? TempoParado { get; set; }
        public float? TempoTrabalhando { get; set; }
        public float? TempoTranslado { get; set; }
        public float? VelocidadeMaxima { get; set; }
        public float? VelocidadeMedia { get; set; }

        /// <summary>Takes each listed indicator by name; the unlisted ones are cleared only if <paramref name="limparAusentes"/>.</summary>
        public void SubstituirValores(IEnumerable<ValorIndicador> indicadores, bool limparAusentes) =>
            ValoresNomeados.Substituir(this, indicadores.Select(i => (i.Nome, i.Valor)), limparAusentes);

        public object Clone() => MemberwiseClone();
    }
}

namespace Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.TiposAplicacao
{
    /// <summary>The vehicle application's parameters of a controlling device (metres).</summary>
    public sealed class ParametroTipoAplicacaoVeiculo : ICloneable
    {
        public double? DeslocamentoAntenaX { get; set; }
        public double? DeslocamentoAntenaY { get; set; }
        public double? CorrecaoDeRealinhamentoX { get; set; }
        public double? CorrecaoDeRealinhamentoY { get; set; }
        public double? LarguraImplemento { get; set; }

        /// <summary>Every parameter by name, unset ones with a null value.</summary>
        public IReadOnlyList<ValorParametro> ListarParametros() =>
            [.. ValoresNomeados.Listar<double>(this).Select(v => new ValorParametro(v.Nome, v.Valor))];

        /// <summary>Takes each listed parameter by name; the unlisted ones are cleared only if <paramref name="limparAusentes"/>.</summary>
        public void SubstituirValores(IEnumerable<ValorParametro> parametros, bool limparAusentes) =>
            ValoresNomeados.Substituir(this, parametros.Select(p => (p.Nome, p.Valor)), limparAusentes);

        public ParametroTipoAplicacaoVeiculo Clone() => (ParametroTipoAplicacaoVeiculo)MemberwiseClone();
        object ICloneable.Clone() => Clone();
        public override string ToString() => string.Join(", ", ListarParametros().Select(p => $"{p.Nome}={p.Valor}"));
    }

    /// <summary>Reads and writes an object's nullable properties of one value type by property name.</summary>
    internal static class ValoresNomeados
    {
        public static IEnumerable<(string Nome, T? Valor)> Listar<T>(object alvo) where T : struct =>
            Propriedades<T>(alvo).Select(p => (p.Name, (T?)p.GetValue(alvo)));

        public static void Substituir<T>(object alvo, IEnumerable<(string Nome, T? Valor)> valores, bool limparAusentes) where T : struct
        {
            var recebidos = new Dictionary<string, T?>();
            foreach (var (nome, valor) in valores) recebidos[nome] = valor;
            foreach (var propriedade in Propriedades<T>(alvo))
            {
                if (recebidos.TryGetValue(propriedade.Name, out var valor)) propriedade.SetValue(alvo, valor);
                else if (limparAusentes) propriedade.SetValue(alvo, null);
            }
        }

        private static IEnumerable<PropertyInfo> Propriedades<T>(object alvo) where T : struct =>
            alvo.GetType().GetProperties().Where(p => p.PropertyType == typeof(T?) && p.CanWrite);
    }
}

namespace Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.TiposControlador
{
    /// <summary>The numbers of the vehicle application's controller types (IdentidadeTipoControlador.Valor).</summary>
    public enum IdentidadeTipoControladorVeiculo
    {
        VEICULO_NENHUM = 0,
        VEICULO_GUIA = 1,
        VEICULO_PILOTO = 2,
    }
}

namespace Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.DispositivosControlando.Dados
{
    public enum AvisosDispositivoControlandoVeiculo { Sucesso, NaoEncontrado }

    /// <summary>A vehicle controlling device's stored record.</summary>
    public sealed class DispositivoControlandoVeiculo(IdentidadeDispositivoControlando identidade, ParametroTipoAplicacaoVeiculo parametros)
    {
        public IdentidadeDispositivoControlando Identidade { get; } = identidade;
        public ParametroTipoAplicacaoVeiculo Parametros { get; set; } = parametros;

        public DispositivoControlandoVeiculo Copiar() => new(Identidade, Parametros.Clone());
    }
}

namespace Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.DispositivosControlando
{
    using Resultado = Solribex.Framework.Modelo.Result<DispositivoControlandoVeiculo, AvisosDispositivoControlandoVeiculo>;

    public sealed record ObterDispositivoControlandoVeiculo(IdentidadeDispositivo Solicitante, IdentidadeDispositivoControlando Identidade)
        : Requisicao<Resultado>;

    public sealed record ObterDispositivoControlandoVeiculoPorTipo(
        IdentidadeDispositivo Solicitante, IdentidadeDispositivo Dispositivo, IdentidadeTipoControladorVeiculo Tipo) : Requisicao<Resultado>;

    /// <summary>Stores the record, which is then announced with DispositivoControlandoAlterado.</summary>
    public sealed record AlterarDispositivoControlandoVeiculo(IdentidadeDispositivo Solicitante, DispositivoControlandoVeiculo Dispositivo)
        : Requisicao<AvisosDispositivoControlandoVeiculo>;

    public static class RepositorioDispositivoControlandoVeiculo
    {
        public static Task<Resultado> Obter(Bus bus, IdentidadeDispositivo solicitante,
            IdentidadeDispositivoControlando identidade, CancellationToken cancellationToken) =>
            bus.Send(new ObterDispositivoControlandoVeiculo(solicitante, identidade), cancellationToken);

        public static Task<Resultado> Obter(Bus bus, IdentidadeDispositivo solicitante, IdentidadeDispositivo dispositivo,
            IdentidadeTipoControladorVeiculo tipo, CancellationToken cancellationToken) =>
            bus.Send(new ObterDispositivoControlandoVeiculoPorTipo(solicitante, dispositivo, tipo), cancellationToken);

        public static Task<AvisosDispositivoControlandoVeiculo> Alterar(Bus bus, IdentidadeDispositivo solicitante,
            DispositivoControlandoVeiculo dispositivo, CancellationToken cancellationToken) =>
            bus.Send(new AlterarDispositivoControlandoVeiculo(solicitante, dispositivo), cancellationToken);
    }
}

namespace Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.TrabalhosPorAplicacao
{
    public static class RepositorioTrabalhoPorAplicacaoVeiculo
    {
        public static Task<AvisosTrabalho> Alterar(Bus bus, IdentidadeDispositivo solicitante,
            TrabalhoPorAplicacao trabalhoPorAplicacao, CancellationToken cancellationToken) =>
            bus.Send(new AlterarTrabalhoPorAplicacao(solicitante, trabalhoPorAplicacao), cancellationToken);
    }
}
