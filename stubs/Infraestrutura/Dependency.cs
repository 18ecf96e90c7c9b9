// Stand-in for the Solribex dependency infrastructure: a builder that turns a module's registrations into a
// Microsoft.Extensions.DependencyInjection container, every service a singleton, after the host's own services.
using Microsoft.Extensions.DependencyInjection;

namespace Solribex.Infraestrutura.Dependency;

/// <summary>One service of a module: its concrete type and the abstractions it is also reachable by.</summary>
public sealed class ContainerRegistration
{
    internal ContainerRegistration(Type servico, IReadOnlyList<Type> abstracoes)
    {
        Servico = servico;
        Abstracoes = abstracoes;
    }

    public Type Servico { get; }
    public IReadOnlyList<Type> Abstracoes { get; }

    internal void Registrar(IServiceCollection servicos)
    {
        servicos.AddSingleton(Servico);
        foreach (var abstracao in Abstracoes)
            servicos.AddSingleton(abstracao, sp => sp.GetRequiredService(Servico));
    }
}

public static class ExtensoesContainerRegistration
{
    /// <summary>
    /// Each service is also registered as every interface and base class it has, all resolving to its one instance
    /// (IDisposable aside: disposing is the container's business, not something to resolve a service by).
    /// </summary>
    public static IEnumerable<ContainerRegistration> WithAbstractions(this IEnumerable<ContainerRegistration> registros) =>
        registros.Select(r => new ContainerRegistration(r.Servico, [.. r.Abstracoes.Union(Abstracoes(r.Servico))]));

    private static IEnumerable<Type> Abstracoes(Type tipo)
    {
        for (var b = tipo.BaseType; b != null && b != typeof(object); b = b.BaseType)
            yield return b;
        foreach (var i in tipo.GetInterfaces())
            if (i != typeof(IDisposable) && i != typeof(IAsyncDisposable))
                yield return i;
    }
}

public abstract class ImmutableContainerBuilder
{
    private readonly ContainerRegistration[] registros;

    protected ImmutableContainerBuilder(IEnumerable<ContainerRegistration> registros) => this.registros = [.. registros];

    protected static ContainerRegistration CreateSingleton<TService>() where TService : class => new(typeof(TService), []);

    /// <summary>Builds a new container: the host's services first, then the module's, validated on build.</summary>
    public ServiceProvider Construir(Action<IServiceCollection> registrosDoHospedeiro)
    {
        var servicos = new ServiceCollection();
        registrosDoHospedeiro(servicos);
        foreach (var registro in registros)
            registro.Registrar(servicos);
        return servicos.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true });
    }
}
