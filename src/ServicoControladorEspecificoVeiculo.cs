namespace Solribex.Maquina.Controladores.Modelo.Veiculo;

/// <summary>
/// Marks the vehicle controller services (none, guidance, autopilot) that the vehicle factory
/// hands out; the factory calls their commands on the concrete types.
/// </summary>
public interface ServicoControladorEspecificoVeiculo
{
}
