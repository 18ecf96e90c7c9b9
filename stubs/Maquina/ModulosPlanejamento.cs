// Stand-in for the job module's planning-data serialiser: turns A-B curves (name, visibility, points) into UTF-8
// JSON bytes and reads them back, answering ObterInformacaoSerializada / ObterInformacaoTrabalho of InformacaoCurvaAB.
using System.Text.Json;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Framework.Modelo;
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos;
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos.Dados;
using Solribex.Mathematics.Model.Geographic;

namespace Solribex.Maquina.Modulos;

public sealed class ModuloPlanejamento : IDisposable
{
    /// <summary>Stored form: {"Nome":…,"Curvas":[{"Nome":…,"Visivel":…,"Pontos":[[lat,lon],…]}]}.</summary>
    public sealed record CurvaGravada(string Nome, bool Visivel, double[][] Pontos);
    public sealed record CurvasGravadas(string Nome, CurvaGravada[] Curvas);

    private readonly DisposableContainer registros = new();

    public ModuloPlanejamento(Bus bus)
    {
        registros.Add(bus.RegisterRequestHandler<ObterInformacaoSerializada<InformacaoCurvaAB>, Result<InformacaoSerializada, AvisosTrabalho>>(
            (consulta, _) => Task.FromResult(Serializar(consulta.Informacao))));
        registros.Add(bus.RegisterRequestHandler<ObterInformacaoTrabalho<InformacaoCurvaAB>, Result<InformacaoCurvaAB, AvisosTrabalho>>(
            (consulta, _) => Task.FromResult(Ler(consulta.Informacao))));
    }

    public static Result<InformacaoSerializada, AvisosTrabalho> Serializar(InformacaoCurvaAB? informacao)
    {
        if (informacao == null)
            return Result<InformacaoSerializada, AvisosTrabalho>.Falha(AvisosTrabalho.InformacaoInvalida);
        var gravadas = new CurvasGravadas(informacao.Nome, [.. informacao.Curvas.Select(c =>
            new CurvaGravada(c.Nome, c.IsVisible, [.. c.Curva.Select(p => new[] { p.Latitude, p.Longitude })]))]);
        return Result<InformacaoSerializada, AvisosTrabalho>.Sucesso(new(JsonSerializer.SerializeToUtf8Bytes(gravadas)), AvisosTrabalho.Sucesso);
    }

    public static Result<InformacaoCurvaAB, AvisosTrabalho> Ler(InformacaoSerializada? informacao)
    {
        CurvasGravadas? gravadas;
        try { gravadas = informacao == null ? null : JsonSerializer.Deserialize<CurvasGravadas>(informacao.Data); }
        catch (JsonException) { gravadas = null; }
        if (gravadas?.Curvas == null || gravadas.Curvas.Any(c => c?.Pontos == null || c.Pontos.Any(p => p?.Length != 2)))
            return Result<InformacaoCurvaAB, AvisosTrabalho>.Falha(AvisosTrabalho.InformacaoInvalida);
        var curvas = gravadas.Curvas.Select(c =>
        {
            var linha = GeoPolyLine2D.Zero;
            foreach (var p in c.Pontos) linha.AddPoint(new Position2D(p[0], p[1]));
            return new ShapeCurva(linha) { Nome = c.Nome ?? "", IsVisible = c.Visivel };
        });
        return Result<InformacaoCurvaAB, AvisosTrabalho>.Sucesso(new([.. curvas], gravadas.Nome ?? ""), AvisosTrabalho.Sucesso);
    }

    public void Dispose() => registros.Dispose();
}
