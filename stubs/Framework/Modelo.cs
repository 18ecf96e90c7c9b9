// Stand-in for the Solribex framework's domain model basics: domain events (printable with their data), the
// "change done / no change" answers, a value-or-warning result, the await helpers and a bag of disposables.
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Solribex.Framework.Modelo;

/// <summary>Outcome of a command or something that happened; ToString shows the type and its public data.</summary>
public abstract class DomainEvent
{
    public override string ToString()
    {
        var dados = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.GetIndexParameters().Length == 0)
            .Select(p => $"{p.Name} = {p.GetValue(this)}");
        return $"{GetType().Name} {{ {string.Join(", ", dados)} }}";
    }
}

public sealed class AlteracaoRealizada : DomainEvent
{
    public static readonly AlteracaoRealizada SemMudancas = new(false);
    public static readonly AlteracaoRealizada Corretamente = new(true);

    private AlteracaoRealizada(bool houveMudancas) => HouveMudancas = houveMudancas;

    public bool HouveMudancas { get; }

    public override string ToString() => HouveMudancas ? "AlteracaoRealizada.Corretamente" : "AlteracaoRealizada.SemMudancas";
}

public static class ExtensoesModelo
{
    public static Task<DomainEvent> ToTask(this DomainEvent evento) => Task.FromResult(evento);

    /// <summary>Await without returning to the caller's context (ConfigureAwait(false)).</summary>
    public static ConfiguredTaskAwaitable NoSync(this Task tarefa) => tarefa.ConfigureAwait(false);
    public static ConfiguredTaskAwaitable<T> NoSync<T>(this Task<T> tarefa) => tarefa.ConfigureAwait(false);

    /// <summary>Await and come back on the caller's context (ConfigureAwait(true)).</summary>
    public static ConfiguredTaskAwaitable WithSync(this Task tarefa) => tarefa.ConfigureAwait(true);
    public static ConfiguredTaskAwaitable<T> WithSync<T>(this Task<T> tarefa) => tarefa.ConfigureAwait(true);
}

/// <summary>A value with its warning, or only a warning when there is no value.</summary>
public sealed class Result<TValue, TAviso>
{
    private readonly TValue? valor;
    private readonly bool temValor;

    private Result(TValue? valor, bool temValor, TAviso aviso)
    {
        this.valor = valor;
        this.temValor = temValor;
        Aviso = aviso;
    }

    public TAviso Aviso { get; }

    public static Result<TValue, TAviso> Sucesso(TValue valor, TAviso aviso) => new(valor, true, aviso);
    public static Result<TValue, TAviso> Falha(TAviso aviso) => new(default, false, aviso);

    /// <summary>True when there is a value; the warning is set in both cases (the value is default on failure).</summary>
    public bool TryGetValue(out TValue valor, out TAviso aviso)
    {
        valor = this.valor!;
        aviso = Aviso;
        return temValor;
    }
}

/// <summary>Disposes everything added to it, once.</summary>
public sealed class DisposableContainer : IDisposable
{
    private readonly List<IDisposable> itens = [];

    public void Add(IDisposable item)
    {
        lock (itens) itens.Add(item);
    }

    public void Dispose()
    {
        IDisposable[] copia;
        lock (itens)
        {
            copia = [.. itens];
            itens.Clear();
        }
        foreach (var item in copia) item.Dispose();
    }
}
