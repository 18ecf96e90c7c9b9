/*
 * Updates the application parameters held on the controlled-device record for this controller's
 * current identity. It reads the record through the vehicle device repository, replaces its
 * parameters, then writes the same record back, using the shared bus and cancellation token for
 * both calls.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Solribex.Framework.Aplicacao;
using Solribex.Framework.Modelo;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.Alarmes;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.DispositivosControlando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.Indicadores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.Sensores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.TiposControlador;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladoresEspecificos;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;

namespace Solribex.Maquina.Controladores.Modelo.Veiculo
{
    public partial class ServicoControladorVeiculoGuia : ServicoControladorEspecificoVeiculo, ServicoControladorEspecifico<MetasSensorVeiculo, MetasAlarmeVeiculo, MetasIndicadorVeiculo, ParametroTipoAplicacaoVeiculo, IndicadoresVeiculo, SensoresVeiculo, ComandoVeiculo>, IDisposable
    {

        /// <summary>
        /// Completes without sending anything when there is no identity or no device record to
        /// read.
        /// </summary>
        public async Task EnviarParametrosAplicacaoAsync(ParametroTipoAplicacaoVeiculo param, CancellationToken cancellationToken = default)
        {
            // identidade supplies both the device id and the controller type, so nothing can be
            // looked up without it.
            if (identidade != null)
            {
                // The controller-type identity's value is cast to the vehicle-specific type that
                // the repository lookup expects.
                var avisoObterDispositivo = await RepositorioDispositivoControlandoVeiculo.Obter(this.bus, identidade.IdentidadeDispositivo, identidade.IdentidadeDispositivo, (IdentidadeTipoControladorVeiculo)identidade.IdentidadeTipoControlador.Valor, cancellationToken).WithSync();

                // When the read yields no device, the method returns without writing.
                if (avisoObterDispositivo.TryGetValue(out var dispositivoControlando, out var aviso))
                {
                    // The whole parameter object is replaced, not merged with the stored values.
                    dispositivoControlando.Parametros = param;
                    // The write targets the same device id used for the read.
                    await RepositorioDispositivoControlandoVeiculo.Alterar(this.bus, identidade.IdentidadeDispositivo, dispositivoControlando, cancellationToken).WithSync();
                }
            }
        }
    }
}
