/*
 * Builds an immutable container from four singleton service registrations, which pass through
 * WithAbstractions before reaching the base builder.
 */
using System.Collections.Generic;
using Solribex.Infraestrutura.Dependency;

namespace Solribex.Maquina.Controladores.Modelo.Veiculo.DependencyInversion;

public sealed class ControladorModeloVeiculo : ImmutableContainerBuilder
{
    public ControladorModeloVeiculo() : base(ObterRegistros().WithAbstractions())
    {
    }

    /// <summary>
    /// Yields the registrations lazily in a fixed order, so each new service needs its own yield
    /// line here.
    /// </summary>
    static IEnumerable<ContainerRegistration> ObterRegistros()
    {
        yield return CreateSingleton<ServicoControladorEspecificoVeiculoFabrica>();
        yield return CreateSingleton<ServicoControladorVeiculoNenhum>();
        yield return CreateSingleton<ServicoControladorVeiculoGuia>();
        yield return CreateSingleton<ServicoControladorVeiculoPiloto>();
    }
}
