namespace Solribex.Maquina.Controladores.Modelo.Veiculo.Enum;

/// <summary>
/// The line each timer tick appends the vehicle's position to while recording is enabled.
/// </summary>
public enum TipoGravacao
{
    Nenhum,
    Bordadura,
    LinhaAb,
    Curva,
}
