// Stand-in for the specific-controller aggregate of the controller model: the vehicle command type with its
// line kinds, the vehicle identity that carries the host's point algorithm (the recorded trail the boundary
// preview is drawn from), the calculation parameters that filter that trail, the client message codes and their
// requests, and the two errors a boundary close can report.
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.DispositivosEmbarcados.Dados;
using Solribex.Mathematics.Model.Geographic;

namespace Solribex.Maquina.Controladores.Modelo.AgregadoControladoresEspecificos;

public class ComandoVeiculo
{
    /// <summary>Nenhum is the default: no line kind chosen yet.</summary>
    public enum TipoDeLinhaModelo
    {
        Nenhum,
        Reta,
        Curva,
        CurvaLivre,
    }
}

/// <summary>
/// The identity of a vehicle's controlling device together with the host's point algorithm.
/// </summary>
public record IdentidadeDispositivoControlandoVeiculo(
    IdentidadeDispositivo IdentidadeDispositivo,
    IdentidadeTipoControlador IdentidadeTipoControlador,
    int ID,
    string Descricao,
    AlgoritmoPontos? AlgPontos)
    : IdentidadeDispositivoControlando(IdentidadeDispositivo, IdentidadeTipoControlador, ID, Descricao)
{
    /// <summary>
    /// The last point of the trail, its index and the trail's first point; Zero when the trail is
    /// empty.
    /// </summary>
    public Task<(Position2D Ponto, int Indice, Position2D Referencia)> IndexPointCreation()
    {
        var rastro = AlgPontos?.Rastro() ?? [];
        return Task.FromResult(rastro.Length == 0
            ? (Position2D.Zero, -1, Position2D.Zero)
            : (rastro[^1], rastro.Length - 1, rastro[0]));
    }
}

/// <summary>
/// The trail of positions the host records for a device as it moves.
/// </summary>
public class AlgoritmoPontos
{
    private readonly List<Position2D> rastro = [];

    public void Registrar(Position2D posicao)
    {
        lock (rastro) rastro.Add(posicao);
    }

    public Position2D[] Rastro()
    {
        lock (rastro) return [.. rastro];
    }

    /// <summary>True on every intervalo-th recorded point (10, 20, ...), never on the first.</summary>
    public bool ShouldSimplificarIndex(int contPontos, int intervalo) => contPontos > 0 && contPontos % intervalo == 0;
}

public static class Configurations
{
    public static ParametrosCalculoAplicacao GetParametrosCalculoAplicacao(AlgoritmoPontos? algPontos) => new(algPontos);
}

public class ParametrosCalculoAplicacao(AlgoritmoPontos? algPontos)
{
    /// <summary>
    /// The trail without repeated consecutive positions, with its length in metres and its size.
    /// </summary>
    public RastroFiltrado FilterRastroModefied()
    {
        var pontos = new List<Position2D>();
        foreach (var ponto in algPontos?.Rastro() ?? [])
            if (pontos.Count == 0 || pontos[^1] != ponto) pontos.Add(ponto);
        return new RastroFiltrado([.. pontos], new GeoPolyLine2D([.. pontos]).TotalLength, pontos.Count);
    }
}

public record RastroFiltrado(Position2D[] Pontos, double Comprimento, int Quantidade)
{
    public Position2D[] Convert() => Pontos;
}

/// <summary>Macro messages shown by the client.</summary>
public enum MensagemCodigoMacroAplicacaoRecurso
{
    FINALIZADA_BORDADURA_CRIADA,
}

/// <summary>Messages the client speaks.</summary>
public enum ControladorMensagemTextoFalaModelo
{
    BORDADURA_CRIADA,
}

/// <summary>Asks the client to show a macro message; answers whether it was shown.</summary>
public record EnviarMensagemMacroAplicacao(IdentidadeDispositivo Solicitante, MensagemCodigoMacroAplicacaoRecurso Codigo) : Requisicao<bool>;

/// <summary>Asks the client to speak a message; answers whether it was spoken.</summary>
public record EnviarMensagemTextoFala(IdentidadeDispositivo Solicitante, ControladorMensagemTextoFalaModelo Mensagem) : Requisicao<bool>;

public class ComandoConfiguracaoTipoAplicacaoSemModelo(string mensagem) : Exception(mensagem);

public class BordaduraNaoCriadaErro(string mensagem) : Exception(mensagem);
