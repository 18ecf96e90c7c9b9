/*
 * Totals from stored work sessions become running indicator values, which then grow with stopwatch
 * time while the controller runs. CalcularIndicadoresSessoesTrabalho combines the indicators of
 * the sessions returned for the controller's current application job. It uses them to seed the
 * initial* baselines and indicador* fields that CalculateIndicadoresTempos extends with elapsed
 * seconds. ObterVelocidadeMinima reads the speed threshold from the position sensor, or from the
 * precise variant if that fails, and CalculateIndicadoresTempos uses that threshold to tell moving
 * from stopped. Position status events restart the signal-loss stopwatch only for the controller's
 * configured sensor component.
 */
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.Alarmes;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.Indicadores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.Sensores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.TiposAplicacao;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladoresEspecificos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicao;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicao.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicaoPreciso;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicaoPreciso.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicaoPreciso.Eventos;
using Solribex.Maquina.Mensagens.ModuloCapacidade.TrabalhosPorAplicacao.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.DispositivosEmbarcados.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDeTrabalho;

using Solribex.Framework.Modelo;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Mathematics.Infraestrutura.KDTree.Typed;
using Solribex.Mathematics.Model.Dimensions.Speed;
using Solribex.Mathematics.Model.Geographic;

namespace Solribex.Maquina.Controladores.Modelo.Veiculo
{
    public partial class ServicoControladorVeiculoGuia
        : ServicoControladorEspecificoVeiculo,
            AgregadoControladores.ServicoControladorEspecifico<
                MetasSensorVeiculo,
                MetasAlarmeVeiculo,
                MetasIndicadorVeiculo,
                ParametroTipoAplicacaoVeiculo,
                IndicadoresVeiculo,
                SensoresVeiculo,
                ComandoVeiculo
            >,
            IDisposable
    {
        /// <summary>
        /// Rebuilds the indicator totals from stored sessions so that time counting resumes on top
        /// of earlier work instead of starting from zero.
        /// </summary>
        private async Task CalcularIndicadoresSessoesTrabalho(
            Controlador<
                MetasSensorVeiculo,
                MetasAlarmeVeiculo,
                MetasIndicadorVeiculo,
                ParametroTipoAplicacaoVeiculo,
                IndicadoresVeiculo,
                SensoresVeiculo,
                ComandoVeiculo
            > controlador
        )
        {
            // Only the items this single query returns are combined, so sessions it does not yield
            // never reach the totals.
            ObterTodasSessoesDeTrabalhoPorTrabalhoPorAplicacao queryConsulta = new(
                identidade.IdentidadeDispositivo,
                controlador.TrabalhoPorAplicacao.Identidade,
                0,
                100,
                false
            );
            var consulta = await bus.Send(queryConsulta).WithSync();
            // On a failed query the method returns before touching any field, so the baselines and
            // indicators keep whatever values they already had.
            if (!consulta.TryGetValue(out var sessaoTrabalho, out var aviso))
            {
                return;
            }
            // Every field starts at zero so that sums and Math.Max below always have a base, even
            // when no session reports a value.
            IndicadoresVeiculo indicadoresVeiculos = new()
            {
                AreaContorno = 0,
                AreaSemAplicar = 0,
                AreaSobreaplicada = 0,
                AreaTrabalhada = 0,
                AreaTrabalhadaNoContorno = 0,
                DistanciaAplicada = 0,
                DistanciaPercorrida = 0,
                PerimetroContorno = 0,
                TempoParado = 0,
                TempoTrabalhando = 0,
                TempoTranslado = 0,
                VelocidadeMaxima = 0,
                VelocidadeMedia = 0,
            };
            var sessaoesDeTrabalho = sessaoTrabalho.Itens.ToArray();
            float velocidadeMedia = 0;
            int countVelocidadeMedia = 0;
            foreach (var sessaoDeTrabalho in sessaoesDeTrabalho)
            {
                // A fresh object per session keeps values the session's list lacks as null, which
                // the steps below treat either as zero or as "keep previous".
                IndicadoresVeiculo indicadores = new();
                indicadores.SubstituirValores(
                    sessaoDeTrabalho.ColecaoValorIndicador.ListaIndicadores,
                    false
                );
                // Contour area, unworked area and contour perimeter are not summed: the last
                // session with a non-null value wins, so contour areas of 10 then 12 give 12.
                if (indicadores.AreaContorno != null)
                {
                    indicadoresVeiculos.AreaContorno = indicadores.AreaContorno.Value;
                }
                if (indicadores.AreaSemAplicar != null)
                {
                    indicadoresVeiculos.AreaSemAplicar = indicadores.AreaSemAplicar.Value;
                }
                // Additive indicators treat a missing value as zero, so sessions with 3, null and
                // 4 overaplied area give 7.
                indicadoresVeiculos.AreaSobreaplicada =
                    indicadoresVeiculos.AreaSobreaplicada + (indicadores.AreaSobreaplicada ?? 0);
                indicadoresVeiculos.AreaTrabalhada =
                    indicadoresVeiculos.AreaTrabalhada + (indicadores.AreaTrabalhada ?? 0);
                indicadoresVeiculos.AreaTrabalhadaNoContorno =
                    indicadoresVeiculos.AreaTrabalhadaNoContorno
                    + (indicadores.AreaTrabalhadaNoContorno ?? 0);
                indicadoresVeiculos.DistanciaAplicada =
                    indicadoresVeiculos.DistanciaAplicada + (indicadores.DistanciaAplicada ?? 0);
                indicadoresVeiculos.DistanciaPercorrida =
                    indicadoresVeiculos.DistanciaPercorrida + (indicadores.DistanciaPercorrida ?? 0);
                if (indicadores.PerimetroContorno != null)
                {
                    indicadoresVeiculos.PerimetroContorno = indicadores.PerimetroContorno.Value;
                }
                indicadoresVeiculos.TempoParado =
                    indicadoresVeiculos.TempoParado + (indicadores.TempoParado ?? 0);
                indicadoresVeiculos.TempoTrabalhando =
                    indicadoresVeiculos.TempoTrabalhando + (indicadores.TempoTrabalhando ?? 0);

                indicadoresVeiculos.TempoTranslado =
                    indicadoresVeiculos.TempoTranslado + (indicadores.TempoTranslado ?? 0);

                // A session without a maximum speed counts as 0, which cannot lower the running
                // maximum because speeds here are compared against a non-negative start.
                indicadoresVeiculos.VelocidadeMaxima = Math.Max(
                    indicadoresVeiculos.VelocidadeMaxima.GetValueOrDefault(),
                    indicadores.VelocidadeMaxima.GetValueOrDefault()
                );

                // The average is a plain mean of session averages, not weighted by time or
                // distance: sessions averaging 10 and 20 give 15 whatever their lengths.
                if (indicadores.VelocidadeMedia != null)
                {
                    velocidadeMedia = velocidadeMedia + indicadores.VelocidadeMedia.Value;
                    countVelocidadeMedia++;
                }
            }
            // When no session reported an average speed the result is 0, avoiding a division by
            // zero.
            indicadoresVeiculos.VelocidadeMedia = countVelocidadeMedia == 0 ? 0 : velocidadeMedia / countVelocidadeMedia;

            // The initial* fields are baselines that CalculateIndicadoresTempos adds stopwatch
            // seconds to; the indicador* fields start equal so the shown values match the stored
            // totals before any time passes.
            initialTempoTrabalhando = indicadoresVeiculos.TempoTrabalhando.GetValueOrDefault();
            indicadorTempoTrabalhando = indicadoresVeiculos.TempoTrabalhando.GetValueOrDefault();
            initialTempoParado = indicadoresVeiculos.TempoParado.GetValueOrDefault();
            indicadorTempoParado = indicadoresVeiculos.TempoParado.GetValueOrDefault();
            initialTempoTranslado = indicadoresVeiculos.TempoTranslado.GetValueOrDefault();
            indicadorTempoTranslado = indicadoresVeiculos.TempoTranslado.GetValueOrDefault();
            indicadorDistanciaPercorrida = indicadoresVeiculos.DistanciaPercorrida.GetValueOrDefault();
            indicadorDistanciaTrabalhada = indicadoresVeiculos.DistanciaAplicada.GetValueOrDefault();
            indicadorAreaTrabalhada = indicadoresVeiculos.AreaTrabalhada.GetValueOrDefault();
            indicadorVelocidadeMaxima = indicadoresVeiculos.VelocidadeMaxima.GetValueOrDefault();
            indicadorVelocidadeMedia = indicadoresVeiculos.VelocidadeMedia.GetValueOrDefault();
            indicadorAreaContorno = indicadoresVeiculos.AreaContorno.GetValueOrDefault();
        }

        /// <summary>
        /// Sets velocidadeMinima, the threshold used to decide whether the vehicle is moving; both
        /// queries use the same component identity from the controlled device.
        /// </summary>
        private async Task ObterVelocidadeMinima(
            Controlador<
                MetasSensorVeiculo,
                MetasAlarmeVeiculo,
                MetasIndicadorVeiculo,
                ParametroTipoAplicacaoVeiculo,
                IndicadoresVeiculo,
                SensoresVeiculo,
                ComandoVeiculo
            > ctrl,
            CancellationToken cancellationToken
        )
        {
            IdentidadeDispositivo solicitante =
                ctrl.DispositivoControlando.Identidade.IdentidadeDispositivo;
            var consulta1 = await bus.Send(
                new ObterSensorPosicao(
                    solicitante,
                    ctrl.DispositivoControlando.ComponenteTeoricoSensorPosicao.IdentidadeComponente,
                    false,
                    false
                ),
                cancellationToken
            ).NoSync();
            // The precise sensor is queried only when the regular position sensor query fails.
            if (consulta1.TryGetValue(out var sensorPosicao, out var aviso1))
            {
                velocidadeMinima = sensorPosicao.Configuracao.VelocidadeMinima;
            }
            else
            {
                var consulta2 = await bus.Send(
                    new ObterSensorPosicaoPreciso(
                        solicitante,
                        ctrl.DispositivoControlando.ComponenteTeoricoSensorPosicao.IdentidadeComponente,
                        false,
                        false
                    ),
                    cancellationToken
                ).NoSync();
                // If both queries fail, velocidadeMinima keeps its previous value.
                if (!consulta2.TryGetValue(out var sensorPosicaoPreciso, out var aviso2))
                    return;
                velocidadeMinima = sensorPosicaoPreciso.Configuracao.VelocidadeMinima;
            }
        }

        /// <summary>
        /// Regular and precise status events share one handler path, each passing its own speed
        /// reading.
        /// </summary>
        private async Task EventoStatusSensorPosicaoAlterado(
            StatusSensorPosicaoAlterado notification,
            CancellationToken cancellationtoken
        )
        {
            await RestartTempoSinhalPerdida(
                notification.IdentidadeComponente,
                notification.StatusSensorPosicao.Velocidade,
                cancellationtoken
            ).NoSync();
        }

        private async Task EventoStatusSensorPosicaoPrecisoAlterado(
            StatusSensorPosicaoPrecisoAlterado notification,
            CancellationToken cancellationtoken
        )
        {
            await RestartTempoSinhalPerdida(
                notification.IdentidadeComponente,
                notification.StatusSensorPosicaoPreciso.Velocidade,
                cancellationtoken
            ).NoSync();
        }

        /// <summary>
        /// Three early returns filter the event: no controller identity, no restored controller, or
        /// a component that is not the configured position sensor.
        /// </summary>
        private async Task RestartTempoSinhalPerdida(
            IdentidadeComponente identidadeComponente,
            KilometrePerHour velocidade,
            CancellationToken cancellationtoken
        )
        {
            if (identidade == null)
            {
                return;
            }
            var controlador = await servicoControlador.Repositorio.Restaurar(
                identidade,
                cancellationtoken
            ).NoSync();
            if (controlador == null)
            {
                return;
            }
            if (
                controlador.Configuracao.DispositivoControlando.ComponenteTeoricoSensorPosicao.IdentidadeComponente
                != identidadeComponente
            )
            {
                return;
            }
            // The restart comes only after the filters, so status from other sensors cannot keep
            // the signal-loss timer from growing.
            tempoPerdidaSinhal.Restart();
            // The speed is forwarded only for events that passed the same filters as the timer
            // restart.
            await eventoDominioControladorVeiculo.VelocidadeMudada(
                identidade,
                velocidade,
                cancellationtoken
            ).NoSync();
        }

        /// <summary>
        /// Updates the time indicators from the latest position speed; it relies on
        /// velocidadeMinima and the initial* baselines having been set beforehand.
        /// </summary>
        private void CalculateIndicadoresTempos(
            Controlador<
                MetasSensorVeiculo,
                MetasAlarmeVeiculo,
                MetasIndicadorVeiculo,
                ParametroTipoAplicacaoVeiculo,
                IndicadoresVeiculo,
                SensoresVeiculo,
                ComandoVeiculo
            > ctrl
        )
        {
            // The absolute value makes reverse speed count as movement, and the strict comparison
            // treats a speed equal to the threshold as stopped.
            if (Math.Abs(ctrl.StatusPosicao.Velocidade.Value) > velocidadeMinima.Value)
            {
                // Transit time is baseline plus the stopwatch's elapsed seconds; this method never
                // starts or stops that stopwatch, so its value depends on where it is run
                // elsewhere.
                indicadorTempoTranslado =
                    initialTempoTranslado + (float)tempoTransladoStopwatch.Elapsed.TotalSeconds;
                // Para de contar o tempo parado
                if (tempoParadoStopwatch.IsRunning)
                {
                    // The stopped total is captured before Stop so the last stopped interval is
                    // included in the indicator.
                    indicadorTempoParado =
                        initialTempoParado + (float)tempoParadoStopwatch.Elapsed.TotalSeconds;
                    tempoParadoStopwatch.Stop();
                }
            }
            else
            {
                // Inicia a contagem do tempo parado
                if (!tempoParadoStopwatch.IsRunning)
                {
                    // Start resumes without resetting, so stopped time accumulates across pauses:
                    // stopped 5 s, moving, then stopped 3 s gives baseline plus 8 s.
                    tempoParadoStopwatch.Start();
                }
                indicadorTempoParado =
                    initialTempoParado + (float)tempoParadoStopwatch.Elapsed.TotalSeconds;
            }
            // Working time is refreshed only while the status is on and the speed is above the
            // threshold; otherwise it keeps its last value.
            if (ctrl.Status)
            {
                if (Math.Abs(ctrl.StatusPosicao.Velocidade.Value) > velocidadeMinima.Value)
                {
                    indicadorTempoTrabalhando =
                        initialTempoTrabalhando
                        + (float)tempoTrabalhandoStopwatch.Elapsed.TotalSeconds;
                }
            }
            else
            {
                // With the status off, the previous on-position is reset to Position2D.Zero.
                posicaoAnteriorStatusOn = Position2D.Zero;
            }
        }

        /// <summary>
        /// Replaces the KD tree with a new one holding every point of every parallel line, each
        /// tagged with its line index and its point index within that line.
        /// </summary>
        private void CreateLinhasParalelasIndexKdTree()
        {
            linhasParalelasIndexesKdTree = new();
            var indexLinha = 0;
            foreach (var linha in linhasParalelas)
            {
                var indexPonto = 0;
                foreach (var posicao in linha)
                {
                    // A local copy is needed because AddPoint takes the point by ref and a foreach
                    // iteration variable cannot be passed by ref.
                    var ponto = posicao;
                    linhasParalelasIndexesKdTree.AddPoint(ref ponto, new(indexLinha, indexPonto));
                    indexPonto++;
                }
                // Line indexes count every line in order, including lines with no points, so tags
                // match positions in linhasParalelas.
                indexLinha++;
            }
        }
    }
}
