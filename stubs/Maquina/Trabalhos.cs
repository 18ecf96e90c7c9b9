// Stand-in for the machine's job messages: planning data (the A-B curves and their serialised form) and its two
// queries, the job and job-by-application records with their change commands, and the paged work-session query.
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Framework.Modelo;
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos.Dados;
using Solribex.Maquina.Mensagens.ModuloCapacidade.Trabalhos.Dados;
using Solribex.Maquina.Mensagens.ModuloCapacidade.TrabalhosPorAplicacao.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.DispositivosEmbarcados.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDeTrabalho.Dados;
using Solribex.Mathematics.Model.Geographic;

namespace Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos.Dados
{
    public enum AvisosTrabalho { Sucesso, InformacaoInvalida }

    /// <summary>Planning data in stored form.</summary>
    public sealed class InformacaoSerializada(byte[] data)
    {
        public byte[] Data { get; } = data;
    }

    /// <summary>One guidance curve of the plan; hidden curves stay in the saved data.</summary>
    public sealed class ShapeCurva(GeoPolyLine2D curva)
    {
        public string Nome { get; set; } = "";
        public bool IsVisible { get; set; } = true;
        public GeoPolyLine2D Curva { get; } = curva;
    }

    /// <summary>A named set of A-B curves.</summary>
    public sealed class InformacaoCurvaAB
    {
        public InformacaoCurvaAB() { }
        public InformacaoCurvaAB(ShapeCurva[] curvas, string nome) => (Curvas, Nome) = ([.. curvas], nome);

        public string Nome { get; set; } = "";
        public List<ShapeCurva> Curvas { get; } = [];
        public override string ToString() => $"{Nome} [{string.Join(", ", Curvas.Select(c => c.IsVisible ? c.Nome : $"({c.Nome})"))}]";
    }
}

namespace Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos
{
    /// <summary>Reads stored planning data back as a <typeparamref name="T"/>.</summary>
    public sealed record ObterInformacaoTrabalho<T>(IdentidadeDispositivo Solicitante, InformacaoSerializada Informacao)
        : Requisicao<Result<T, AvisosTrabalho>>;

    /// <summary>Turns a <typeparamref name="T"/> into storable planning data.</summary>
    public sealed record ObterInformacaoSerializada<T>(IdentidadeDispositivo Solicitante, T Informacao)
        : Requisicao<Result<InformacaoSerializada, AvisosTrabalho>>;
}

namespace Solribex.Maquina.Mensagens.ModuloCapacidade.Trabalhos.Dados
{
    public sealed record IdentidadeTrabalho(IdentidadeDispositivo IdentidadeDispositivo, string Nome);

    public sealed record IdentidadeTalhao(string Nome);

    /// <summary>A job on a field plot, with its planning data, boundary and A-B line.</summary>
    public sealed record Trabalho(IdentidadeTrabalho Identidade, string Nome, IdentidadeTalhao IdentidadeTalhao,
        InformacaoSerializada InformacaoPlanejamento, DateTime DataCriacao, DateTime DataUltimoAcesso, bool Ativo,
        GeoPolygon2D Contorno, GeoPolyLine2D LinhaAB);
}

namespace Solribex.Maquina.Mensagens.ModuloCapacidade.Trabalhos
{
    public sealed record AlterarTrabalho(IdentidadeDispositivo Solicitante, Trabalho Trabalho) : Requisicao<AvisosTrabalho>;
}

namespace Solribex.Maquina.Mensagens.ModuloCapacidade.TrabalhosPorAplicacao.Dados
{
    public sealed record IdentidadeTrabalhoPorAplicacao(string Nome);

    /// <summary>A job's part for one application, with that application's planning data.</summary>
    public sealed record TrabalhoPorAplicacao(IdentidadeTrabalhoPorAplicacao Identidade, InformacaoSerializada InformacaoPlanejamento);
}

namespace Solribex.Maquina.Mensagens.ModuloCapacidade.TrabalhosPorAplicacao
{
    public sealed record AlterarTrabalhoPorAplicacao(IdentidadeDispositivo Solicitante, TrabalhoPorAplicacao TrabalhoPorAplicacao)
        : Requisicao<AvisosTrabalho>;
}

namespace Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDeTrabalho.Dados
{
    public enum AvisosSessaoDeTrabalho { Sucesso, PaginaInvalida }

    public sealed record ValorIndicador(string Nome, float? Valor);

    public sealed record ColecaoValorIndicador(IReadOnlyList<ValorIndicador> ListaIndicadores);

    /// <summary>One period of work recorded for a job-by-application, with the indicators it reached.</summary>
    public sealed record SessaoDeTrabalho(ColecaoValorIndicador ColecaoValorIndicador);

    public sealed record PaginaSessoesDeTrabalho(IReadOnlyList<SessaoDeTrabalho> Itens);
}

namespace Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDeTrabalho
{
    /// <summary>Page <paramref name="Pagina"/> (from 0) of <paramref name="TamanhoPagina"/> sessions, oldest first unless <paramref name="MaisRecentesPrimeiro"/>.</summary>
    public sealed record ObterTodasSessoesDeTrabalhoPorTrabalhoPorAplicacao(IdentidadeDispositivo Solicitante,
        IdentidadeTrabalhoPorAplicacao IdentidadeTrabalhoPorAplicacao, int Pagina, int TamanhoPagina, bool MaisRecentesPrimeiro)
        : Requisicao<Result<PaginaSessoesDeTrabalho, AvisosSessaoDeTrabalho>>;
}
