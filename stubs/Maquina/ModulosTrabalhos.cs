// Stand-in for the machine's job and operation modules: stores jobs and jobs-by-application sent on the bus,
// keeps the work sessions the host records per job-by-application, and answers the paged session query.
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Framework.Modelo;
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos.Dados;
using Solribex.Maquina.Mensagens.ModuloCapacidade.Trabalhos;
using Solribex.Maquina.Mensagens.ModuloCapacidade.Trabalhos.Dados;
using Solribex.Maquina.Mensagens.ModuloCapacidade.TrabalhosPorAplicacao;
using Solribex.Maquina.Mensagens.ModuloCapacidade.TrabalhosPorAplicacao.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDeTrabalho;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDeTrabalho.Dados;

namespace Solribex.Maquina.Modulos;

public sealed class ModuloTrabalhos : IDisposable
{
    private readonly Dictionary<IdentidadeTrabalho, Trabalho> trabalhos = [];
    private readonly Dictionary<IdentidadeTrabalhoPorAplicacao, TrabalhoPorAplicacao> trabalhosPorAplicacao = [];
    private readonly Dictionary<IdentidadeTrabalhoPorAplicacao, List<SessaoDeTrabalho>> sessoes = [];
    private readonly DisposableContainer registros = new();

    public ModuloTrabalhos(Bus bus)
    {
        registros.Add(bus.RegisterRequestHandler<AlterarTrabalho, AvisosTrabalho>((comando, _) =>
        {
            lock (trabalhos) trabalhos[comando.Trabalho.Identidade] = comando.Trabalho;
            return Task.FromResult(AvisosTrabalho.Sucesso);
        }));
        registros.Add(bus.RegisterRequestHandler<AlterarTrabalhoPorAplicacao, AvisosTrabalho>((comando, _) =>
        {
            lock (trabalhos) trabalhosPorAplicacao[comando.TrabalhoPorAplicacao.Identidade] = comando.TrabalhoPorAplicacao;
            return Task.FromResult(AvisosTrabalho.Sucesso);
        }));
        registros.Add(bus.RegisterRequestHandler<ObterTodasSessoesDeTrabalhoPorTrabalhoPorAplicacao,
            Result<PaginaSessoesDeTrabalho, AvisosSessaoDeTrabalho>>((consulta, _) => Task.FromResult(ObterSessoes(consulta))));
    }

    public Trabalho? ObterTrabalho(IdentidadeTrabalho identidade)
    {
        lock (trabalhos) return trabalhos.GetValueOrDefault(identidade);
    }

    /// <summary>Records a finished work session of a job-by-application (kept in the order added).</summary>
    public void AdicionarSessao(IdentidadeTrabalhoPorAplicacao identidade, SessaoDeTrabalho sessao)
    {
        lock (trabalhos)
        {
            if (!sessoes.TryGetValue(identidade, out var lista)) sessoes[identidade] = lista = [];
            lista.Add(sessao);
        }
    }

    private Result<PaginaSessoesDeTrabalho, AvisosSessaoDeTrabalho> ObterSessoes(ObterTodasSessoesDeTrabalhoPorTrabalhoPorAplicacao consulta)
    {
        if (consulta.Pagina < 0 || consulta.TamanhoPagina <= 0)
            return Result<PaginaSessoesDeTrabalho, AvisosSessaoDeTrabalho>.Falha(AvisosSessaoDeTrabalho.PaginaInvalida);
        SessaoDeTrabalho[] todas;
        lock (trabalhos) todas = [.. sessoes.GetValueOrDefault(consulta.IdentidadeTrabalhoPorAplicacao) ?? []];
        if (consulta.MaisRecentesPrimeiro) Array.Reverse(todas);
        var pagina = todas.Skip(consulta.Pagina * consulta.TamanhoPagina).Take(consulta.TamanhoPagina).ToArray();
        return Result<PaginaSessoesDeTrabalho, AvisosSessaoDeTrabalho>.Sucesso(new(pagina), AvisosSessaoDeTrabalho.Sucesso);
    }

    public void Dispose() => registros.Dispose();
}
