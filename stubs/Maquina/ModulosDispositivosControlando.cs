// Stand-in for the controller registry's device-record module: keeps each vehicle controlling device's record
// in memory, answers both lookups, and on Alterar stores the record and publishes DispositivoControlandoAlterado.
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Framework.Modelo;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.DispositivosControlando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.DispositivosControlando.Dados;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.TiposControlador;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Eventos;

namespace Solribex.Maquina.Modulos;

public sealed class ModuloDispositivosControlando : IDisposable
{
    private readonly Dictionary<IdentidadeDispositivoControlando, DispositivoControlandoVeiculo> dispositivos = [];
    private readonly DisposableContainer registros = new();

    public ModuloDispositivosControlando(Bus bus)
    {
        registros.Add(bus.RegisterRequestHandler<ObterDispositivoControlandoVeiculo, Result<DispositivoControlandoVeiculo, AvisosDispositivoControlandoVeiculo>>(
            (consulta, _) => Task.FromResult(Obter(d => d.Identidade == consulta.Identidade))));
        registros.Add(bus.RegisterRequestHandler<ObterDispositivoControlandoVeiculoPorTipo, Result<DispositivoControlandoVeiculo, AvisosDispositivoControlandoVeiculo>>(
            (consulta, _) => Task.FromResult(Obter(d => d.Identidade.IdentidadeDispositivo == consulta.Dispositivo
                && d.Identidade.IdentidadeTipoControlador.IdentidadeTipoAplicacao == FabricaIdentidadeTipoAplicacao.Veiculo
                && (IdentidadeTipoControladorVeiculo)d.Identidade.IdentidadeTipoControlador.Valor == consulta.Tipo))));
        registros.Add(bus.RegisterRequestHandler<AlterarDispositivoControlandoVeiculo, AvisosDispositivoControlandoVeiculo>(
            async (comando, ct) =>
            {
                var guardado = comando.Dispositivo.Copiar();
                lock (dispositivos) dispositivos[guardado.Identidade] = guardado;
                var anunciado = new DispositivoControlando(guardado.Identidade, new ColecaoParametros(guardado.Parametros.ListarParametros()));
                await bus.Publish(new DispositivoControlandoAlterado(anunciado), ct).ConfigureAwait(false);
                return AvisosDispositivoControlandoVeiculo.Sucesso;
            }));
    }

    private Result<DispositivoControlandoVeiculo, AvisosDispositivoControlandoVeiculo> Obter(Func<DispositivoControlandoVeiculo, bool> criterio)
    {
        lock (dispositivos)
        {
            var encontrado = dispositivos.Values.FirstOrDefault(criterio);
            return encontrado == null
                ? Result<DispositivoControlandoVeiculo, AvisosDispositivoControlandoVeiculo>.Falha(AvisosDispositivoControlandoVeiculo.NaoEncontrado)
                : Result<DispositivoControlandoVeiculo, AvisosDispositivoControlandoVeiculo>.Sucesso(encontrado.Copiar(), AvisosDispositivoControlandoVeiculo.Sucesso);
        }
    }

    public void Dispose() => registros.Dispose();
}
