/*
 * Realignment directions; Nenhum is first, so it is the default zero.
 */
namespace Solribex.Maquina.Controladores.Modelo.Veiculo.Enum;

public enum DirecaoDeRealinhamentoModelo
{
    Nenhum,
    Esquerda,
    Direita,
    Frente,
    Traz,
    Centro
}
