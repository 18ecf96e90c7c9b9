namespace Solribex.Maquina.Controladores.Modelo.Veiculo.Enum;

/// <summary>
/// States of the guidance service's state machine; AguardarComando is the start state.
/// </summary>
public enum ControladorEstado
{
    AguardarComando,
    AguardarComandoLinha,
    MarcarLinhaA,
    MarcarLinhaB,
    AguardarComandoCurva,
    MarcarCurvaA,
    MarcarCurvaB,
    AguardarComandoCurvaLivre,
    RecordCurvaLivre,
    StopRecordCurvaLivre,
    AguardarComandoBordadura,
    IniciarBordadura,
}
