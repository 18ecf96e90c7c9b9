/*
 * Handles realignment corrections and job edits for the guided-vehicle controller service by
 * sending them over the message bus, and keeps its cached vehicle parameters in step with stored
 * ones. MudarCorrecaoDeRealinhamento adds the pending realignment correction to the stored antenna
 * offset and writes that offset into the position sensor's configuration. Only after that does it
 * record the correction in the vehicle parameters. AlterarDadosDoTrabalho sends an edited copy of
 * the current job and adopts it locally on success. EventoDispositivoControlandoAlterado reloads
 * this controller's device parameters and refreshes parametrosAtuaisVeiculoGuia, the cached copy
 * that the realignment step clones.
 */
using System.Threading;
using System.Threading.Tasks;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.DispositivosControlando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.Sensores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.Alarmes;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.Indicadores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladoresEspecificos;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Eventos;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando;
using Solribex.Maquina.Mensagens.ModuloCapacidade.Trabalhos.Dados;
using Solribex.Maquina.Mensagens.ModuloCapacidade.Trabalhos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicao;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicao.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicaoPreciso;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicaoPreciso.Dados;
using Solribex.Mathematics.Model.Geographic;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos.Dados;

namespace Solribex.Maquina.Controladores.Modelo.Veiculo
{
    public partial class ServicoControladorVeiculoGuia : 
        ServicoControladorEspecificoVeiculo
    {
        /// <summary>
        /// Applies correcaoDeRealinhamentoXConta and correcaoDeRealinhamentoYConta. It returns
        /// without changes when the identity, controller or sensor component is missing, when
        /// neither sensor lookup succeeds, or when the sensor rejects the new configuration.
        /// </summary>
        private async Task MudarCorrecaoDeRealinhamento(CancellationToken cancellationToken)
        {
            // Without an identity the controller cannot be restored, so there is nothing to
            // update.
            if (identidade == null) return;
            
            //Atualizar o component sensor de posição precisa
            var ctrl = await servicoControlador.Repositorio.Restaurar(identidade!, cancellationToken);
            
            if (ctrl == null)
            {
                return;
            }

            // The correction is added to the stored antenna offset rather than replacing it, and a
            // missing stored offset counts as zero. For example, a stored X of 1.2 m with a
            // correction of -0.1 gives 1.1 m, while no stored X with a correction of 0.3 gives 0.3
            // m.
            var deslocamento = new PositionUtm2D(
                new Metre(ctrl.DispositivoControlando.Parametros.DeslocamentoAntenaX.GetValueOrDefault() + correcaoDeRealinhamentoXConta), 
                new Metre(ctrl.DispositivoControlando.Parametros.DeslocamentoAntenaY.GetValueOrDefault() + correcaoDeRealinhamentoYConta));
            
            // With no position sensor component configured, no sensor is touched and the
            // parameters stay as they are.
            if (ctrl.Configuracao.DispositivoControlando.ComponenteTeoricoSensorPosicao.IdentidadeComponente != null)
            {
                var consulta = await bus.Send(new ObterSensorPosicaoPreciso(ctrl.DispositivoControlando.Identidade.IdentidadeDispositivo, ctrl.Configuracao.DispositivoControlando.ComponenteTeoricoSensorPosicao.IdentidadeComponente, true, true), cancellationToken);

                // Only a successful precise-sensor lookup takes this branch; any other outcome
                // falls back to querying the same component as a plain position sensor.
                if (consulta.TryGetValue(out var sensorPosicaoPreciso, out var aviso) && aviso == AvisosSensorPosicaoPreciso.Sucesso)
                {

                    // Every field of the existing precise configuration is sent back unchanged
                    // except the antenna offset.
                    var aviso2 = await bus.Send(new ConfigurarSensorPosicaoPreciso(ctrl.DispositivoControlando.Identidade.IdentidadeDispositivo, ctrl.DispositivoControlando.ComponenteTeoricoSensorPosicao.IdentidadeComponente, new ConfiguracaoSensorPosicaoPreciso(
                        sensorPosicaoPreciso.Configuracao.Tipo,
                        sensorPosicaoPreciso.Configuracao.Frequencia,
                        deslocamento,
                        sensorPosicaoPreciso.Configuracao.Altura,
                        sensorPosicaoPreciso.Configuracao.FilterF,
                        sensorPosicaoPreciso.Configuracao.FilterK,
                        sensorPosicaoPreciso.Configuracao.VelocidadeMinima)), cancellationToken);

                    // The correction is stored in the vehicle parameters only after the sensor
                    // accepts the new offset, so the stored correction and the sensor offset move
                    // together.
                    if (aviso2 == AvisosSensorPosicaoPreciso.Sucesso)
                    {
                        // The cached parameters are cloned so the command receives a separate
                        // object and the cache itself is not edited here.
                        var novoParametros = parametrosAtuaisVeiculoGuia.Clone();
                        novoParametros.CorrecaoDeRealinhamentoX = correcaoDeRealinhamentoXConta;
                        novoParametros.CorrecaoDeRealinhamentoY = correcaoDeRealinhamentoYConta;
                        await ComandoAlterarParametroVeiculo(novoParametros, cancellationToken);
                    }
                }
                else
                {
                    // Fallback lookup of the same component as a plain position sensor.
                    var consulta2 = await bus.Send(new ObterSensorPosicao(ctrl.DispositivoControlando.Identidade.IdentidadeDispositivo, ctrl.Configuracao.DispositivoControlando.ComponenteTeoricoSensorPosicao.IdentidadeComponente, true, true), cancellationToken);

                    if (consulta2.TryGetValue(out var sensorPosicao, out var avisoSensorPosicao) && avisoSensorPosicao == AvisosSensorPosicao.Sucesso)
                    {

                        // The plain sensor's settings are carried into a precise configuration,
                        // but the height is set to zero here rather than copied.
                        var aviso2 = await bus.Send(new ConfigurarSensorPosicaoPreciso(ctrl.DispositivoControlando.Identidade.IdentidadeDispositivo, ctrl.DispositivoControlando.ComponenteTeoricoSensorPosicao.IdentidadeComponente, new ConfiguracaoSensorPosicaoPreciso(
                            sensorPosicao.Configuracao.Tipo,
                            sensorPosicao.Configuracao.Frequencia,
                            deslocamento,
                            Metre.Zero,
                            sensorPosicao.Configuracao.FilterF,
                            sensorPosicao.Configuracao.FilterK,
                            sensorPosicao.Configuracao.VelocidadeMinima)), cancellationToken);

                        // Same rule as the precise branch: the parameters change only once the
                        // configuration is accepted.
                        if (aviso2 == AvisosSensorPosicaoPreciso.Sucesso)
                        {
                            var novoParametros = parametrosAtuaisVeiculoGuia.Clone();
                            novoParametros.CorrecaoDeRealinhamentoX = correcaoDeRealinhamentoXConta;
                            novoParametros.CorrecaoDeRealinhamentoY = correcaoDeRealinhamentoYConta;
                            await ComandoAlterarParametroVeiculo(novoParametros, cancellationToken);
                        }

                    }
                }
            }
            
        }

        /// <summary>
        /// Either argument may be null to keep the job's current value. If both are null, or no job
        /// or identity is loaded, nothing is sent.
        /// </summary>
        private async Task AlterarDadosDoTrabalho(GeoPolyLine2D? line, GeoPolygon2D? newContorno, CancellationToken cancellationToken)
        {
            if (trabalhoAtual != null && identidade != null && (line != null || newContorno != null))
            {
                // All other job fields are copied as they are, so this call can change only the
                // boundary and the AB line.
                var newTrabalho = new Trabalho(trabalhoAtual!.Identidade, trabalhoAtual!.Nome, trabalhoAtual!.IdentidadeTalhao, trabalhoAtual!.InformacaoPlanejamento, trabalhoAtual!.DataCriacao,trabalhoAtual!.DataUltimoAcesso, trabalhoAtual!.Ativo, newContorno ?? trabalhoAtual.Contorno, line ?? trabalhoAtual.LinhaAB);
                // The request is addressed to the device that owns the current job.
                var result = await bus.Send(new AlterarTrabalho(trabalhoAtual.Identidade.IdentidadeDispositivo, newTrabalho), cancellationToken);
                // The local job is replaced only once the change is stored, so later edits start
                // from the stored line and boundary.
                if (result == AvisosTrabalho.Sucesso)
                    trabalhoAtual = newTrabalho;
            }
        }

        /// <summary>
        /// Reacts to change notifications, ignoring those for other controllers and those that
        /// arrive before initialisation.
        /// </summary>
        private async Task EventoDispositivoControlandoAlterado(DispositivoControlandoAlterado notification, CancellationToken cancellationToken)
        {
            //Alterar a configuração do controlador caso as configurações peristidas sejam diferentes
            if (identidade != null && identidade == notification.DispositivoControlando.Identidade && controladorInicializado) { 
                // Loads the controller in the form meant for saving, since it is written back at
                // the end.
                var controlador = await servicoControlador.Repositorio.ObterParaSalvar(identidade, cancellationToken);

                // A missing controller means no parameter copy, no cache refresh and no save.
                if (controlador == null) return;
                //Obter novos parametros
                var consultaDispositivoControlando = await RepositorioDispositivoControlandoVeiculo.Obter(bus, identidade.IdentidadeDispositivo, identidade, cancellationToken);

                // If the device lookup fails, the controller is still saved below with its
                // parameters unchanged.
                if (consultaDispositivoControlando.TryGetValue(out var newDispositivoControlando, out var aviso))
                {
                    // Copies the newly fetched parameter values onto the controller's own
                    // parameter set.
                    controlador.DispositivoControlando.Parametros.SubstituirValores(newDispositivoControlando.Parametros.ListarParametros(), false);
                    // Refreshes the cached copy that MudarCorrecaoDeRealinhamento clones, so a
                    // later realignment starts from the newly loaded values.
                    parametrosAtuaisVeiculoGuia = controlador.DispositivoControlando.Parametros.Clone();
                }

                // Saving happens whether or not new parameters were obtained.
                await servicoControlador.Repositorio.Salvar(controlador, cancellationToken);
            }
        }
    }
}
