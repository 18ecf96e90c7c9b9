/*
 * Enumerates commands for a state machine, covering A/B marking, borders, line and free-curve
 * recording, cancel, stop, agree or disagree, and line search.
 */
namespace Solribex.Maquina.Controladores.Modelo.Veiculo.Enum;

public enum ComandoMaquinaDeEstadosModelo
{
    /// <summary>
    /// Underlying values start at zero in declaration order, so reordering members changes their
    /// numbers.
    /// </summary>
    MarcarA,
    MarcarB,
    IniciarBordadura,
    FecharBordadura,
    GravarCurvaLivre,
    StopGravarCurvaLivre,
    IniciarMenuBordadura,
    CancelarBordadura,
    PausarGravacao,
    IniciarReta,
    IniciarCurva,
    IniciarCurvaLivre,
    Cancelar,
    Recommencar,
    Stop,
    Acordo,
    Desacordo,
    SearchForwardLines,
    SelectNextLine,
    CancelarDistanciamento,
}
