// Stand-in for the machine's message contracts about devices, components and controlling devices: value-equal
// identities, the controlling-device record published on change, and its "DispositivoControlandoAlterado" event.
using Solribex.Framework.Modelo;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.DispositivosEmbarcados.Dados;

namespace Solribex.Maquina.Mensagens.ModuloEmbarcado.DispositivosEmbarcados.Dados
{
    /// <summary>An embedded device; also the requester ("solicitante") of every message.</summary>
    public record IdentidadeDispositivo(string Nome);
}

namespace Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados
{
    public record IdentidadeComponente(string Nome);
}

namespace Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados
{
    public record IdentidadeTipoAplicacao(string Nome);

    /// <summary>A controller type: the application it belongs to and its number within it.</summary>
    public record IdentidadeTipoControlador(IdentidadeTipoAplicacao IdentidadeTipoAplicacao, int Valor);
}

namespace Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados
{
    public record IdentidadeDispositivoControlando(
        IdentidadeDispositivo IdentidadeDispositivo, IdentidadeTipoControlador IdentidadeTipoControlador, int ID, string Descricao)
    {
        public sealed override string ToString() =>
            $"{Descricao} ({IdentidadeDispositivo.Nome}, {IdentidadeTipoControlador.IdentidadeTipoAplicacao.Nome} {IdentidadeTipoControlador.Valor})";
    }

    /// <summary>One named parameter value of a controlling device; null means "not set".</summary>
    public sealed record ValorParametro(string Nome, double? Valor);

    public sealed record ColecaoParametros(IReadOnlyList<ValorParametro> ListaParametros);

    /// <summary>A controlling device as announced to the rest of the machine.</summary>
    public sealed record DispositivoControlando(IdentidadeDispositivoControlando Identidade, ColecaoParametros ColecaoParametros);
}

namespace Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Eventos
{
    public sealed class DispositivoControlandoAlterado(DispositivoControlando dispositivoControlando) : DomainEvent
    {
        public DispositivoControlando DispositivoControlando { get; } = dispositivoControlando;
    }
}
