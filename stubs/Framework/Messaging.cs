// Stand-in for the Solribex framework's message bus: routes each request to the one handler registered for its
// runtime type and each published event to every subscriber whose type matches, in memory.
namespace Solribex.Framework.Aplicacao.Messaging;

/// <summary>Marks a query or command answered with <typeparamref name="TResposta"/>.</summary>
public interface Requisicao<TResposta> { }

public class TransientEventMessageHandler<TEvento>(Func<TEvento, CancellationToken, Task> handler)
{
    public Task Handle(TEvento evento, CancellationToken cancellationToken) => handler(evento, cancellationToken);
}

public class Bus
{
    private readonly object trava = new();
    private readonly Dictionary<(Type Requisicao, Type Resposta), Delegate> tratadores = [];
    private readonly List<Assinatura> assinaturas = [];

    private sealed record Assinatura(Type Tipo, Func<object, CancellationToken, Task> Tratador);

    private sealed class Registro(Action remover) : IDisposable
    {
        private Action? remover = remover;
        public void Dispose() => Interlocked.Exchange(ref remover, null)?.Invoke();
    }

    public Task<TResposta> Send<TResposta>(Requisicao<TResposta> requisicao, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(requisicao);
        Delegate? tratador;
        lock (trava) tratadores.TryGetValue((requisicao.GetType(), typeof(TResposta)), out tratador);
        if (tratador is not Func<Requisicao<TResposta>, CancellationToken, Task<TResposta>> tratar)
            throw new InvalidOperationException($"Nenhum tratador registrado para {requisicao.GetType().Name}.");
        return tratar(requisicao, cancellationToken);
    }

    public IDisposable RegisterRequestHandler<TRequisicao, TResposta>(Func<TRequisicao, CancellationToken, Task<TResposta>> handler)
        where TRequisicao : Requisicao<TResposta>
    {
        var chave = (typeof(TRequisicao), typeof(TResposta));
        Func<Requisicao<TResposta>, CancellationToken, Task<TResposta>> tratar = (r, ct) => handler((TRequisicao)r, ct);
        lock (trava)
        {
            if (!tratadores.TryAdd(chave, tratar))
                throw new InvalidOperationException($"Já existe um tratador para {typeof(TRequisicao).Name}.");
        }
        return new Registro(() =>
        {
            lock (trava)
            {
                if (tratadores.TryGetValue(chave, out var atual) && ReferenceEquals(atual, tratar))
                    tratadores.Remove(chave);
            }
        });
    }

    public IDisposable RegisterEventHandler<TEvento>(Func<TEvento, CancellationToken, Task> handler)
    {
        var assinatura = new Assinatura(typeof(TEvento), (e, ct) => handler((TEvento)e, ct));
        lock (trava) assinaturas.Add(assinatura);
        return new Registro(() => { lock (trava) assinaturas.Remove(assinatura); });
    }

    public IDisposable RegisterEventHandler<TEvento>(TransientEventMessageHandler<TEvento> handler) =>
        RegisterEventHandler<TEvento>(handler.Handle);

    /// <summary>Awaits every subscriber, one after the other, in registration order.</summary>
    public async Task Publish<TEvento>(TEvento evento, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(evento);
        Assinatura[] alvos;
        lock (trava) alvos = [.. assinaturas.Where(a => a.Tipo.IsInstanceOfType(evento))];
        foreach (var alvo in alvos)
            await alvo.Tratador(evento, cancellationToken).ConfigureAwait(false);
    }
}
