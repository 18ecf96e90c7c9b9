/*
 * Defines the nodes of the guidance controller's state machine and the per-tick recording work
 * that feeds them. A root waiting state passes the current command to a straight-line branch (A
 * then B), a curve branch (A, recorded track, B), a free-curve branch and a boundary branch. The
 * nodes share fields rather than passing data: entry actions set tipoGravacao and
 * habilitarGravacao, and CheckAlarmes then appends the last vehicle position to the boundary line
 * or the AB line while recording is on and not paused. Marking B publishes the AB line and the
 * parallel lines. A boundary closes either on the FecharBordadura command or when CheckAlarmes
 * finds the vehicle back near the start. CheckAlarmes clears comando in its finally block, so a
 * command still pending when it runs is discarded.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Solribex.Mathematics.Model.Geographic;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladoresEspecificos;
using Solribex.Maquina.Controladores.Modelo.Veiculo.Enum;
using Solribex.Maquina.Controladores.Modelo.Veiculo.Extensions;

namespace Solribex.Maquina.Controladores.Modelo.Veiculo
{
    public partial class ServicoControladorVeiculoGuia : ServicoControladorEspecificoVeiculo, IDisposable
    {
        /// <summary>
        /// Builds the boundary-recording node: entry clears any earlier boundary and turns on
        /// Bordadura recording, which CheckAlarmes then fills point by point; update reacts to
        /// FecharBordadura, PausarGravacao, CancelarBordadura and Cancelar.
        /// </summary>
        private StateNode<ControladorEstado> StateIniciarBordadura()
        {
            // Each node pairs an id with entry, update and exit actions, and an action moves the
            // machine by assigning state.CurrentState.
            return new StateNode<ControladorEstado>(
                id: ControladorEstado.IniciarBordadura,
                onEntry: state =>
                {
                    //Limpa contorno antigo se ele tiver
                    linhaCriacaoBordadura = GeoPolyLine2D.Zero;
                    contorno = GeoPolygon2D.Zero;
                    pausarGravacao = false;
                    // Publishes the zeroed line and polygon, so listeners receive an empty
                    // boundary before the first recorded point.
                    eventoDominioControladorVeiculo.BordaduraCriada(identidade, linhaCriacaoBordadura, contorno).NoSync();

                    //Inicia gravação
                    habilitarGravacao = true;
                    // The point counter restarts so the index test in CheckAlarmes counts from
                    // this boundary's first point.
                    contPontosGravacao = 0;
                    this.tipoGravacao = TipoGravacao.Bordadura;
                    // Auto-close stays disarmed until CheckAlarmes sees the vehicle move at least
                    // the boundary offset away from the start point.
                    checkAutoCloseBordadura = false;
                },
                onUpdate: async state =>
                {
                    // Each branch reads the command as it is on this update; a command none of
                    // them matches leaves the node and its flags unchanged.
                    if (this.comando == ComandoMaquinaDeEstadosModelo.FecharBordadura)
                    {
                        // On failure the state stays in IniciarBordadura with recording still
                        // enabled. The client is still told the result so it can stop its sensor.
                        // Recording already off means the flags command has closed the boundary.
                        var bordaduraCreated = !habilitarGravacao || await CriarBordadura().NoSync();
                        // The result event is awaited before any state change, so it goes out
                        // before the machine leaves this node.
                        await eventoDominioControladorVeiculo.BordaduraCriadaNaoCriada(identidade, bordaduraCreated).WithSync();//Sinaliza para parar o sensor do cliente
                        if (bordaduraCreated)
                        {
                            habilitarGravacao = false;
                            this.tipoGravacao = TipoGravacao.Nenhum;
                            // Only a successful close leaves the node; recording is switched off
                            // first so CheckAlarmes adds no more points to the finished boundary.
                            state.CurrentState = ControladorEstado.AguardarComandoBordadura;//Sucesso muda de estado
                        }
                        //Fracasso permanece em 'CriarBordadura' aguardando fechar bordadura corretamente, que atualmente não é implementado para chamar esse evento.
                        pausarGravacao = false;
                    }
                    else if (this.comando == ComandoMaquinaDeEstadosModelo.PausarGravacao)
                    {
                        // Each PausarGravacao command toggles the pause; CheckAlarmes adds no
                        // points while it is true, and closing or cancelling clears it.
                        pausarGravacao = !pausarGravacao;
                    }
                    else if (this.comando == ComandoMaquinaDeEstadosModelo.CancelarBordadura)
                    {
                        // Cancelling drops the recorded line and polygon, publishes the empty
                        // boundary and returns to the boundary menu rather than the root state.
                        habilitarGravacao = false;
                        pausarGravacao = false;
                        this.tipoGravacao = TipoGravacao.Nenhum;
                        linhaCriacaoBordadura = GeoPolyLine2D.Zero;
                        contorno = GeoPolygon2D.Zero;
                        await eventoDominioControladorVeiculo.BordaduraCriada(identidade, linhaCriacaoBordadura, contorno).NoSync();
                        state.CurrentState = ControladorEstado.AguardarComandoBordadura;
                    }
                    else if(this.comando == ComandoMaquinaDeEstadosModelo.Cancelar)
                    {
                        // Same clean-up as CancelarBordadura, but the machine goes back to the
                        // root AguardarComando state.
                        habilitarGravacao = false;
                        pausarGravacao = false;
                        this.tipoGravacao = TipoGravacao.Nenhum;
                        linhaCriacaoBordadura = GeoPolyLine2D.Zero;
                        contorno = GeoPolygon2D.Zero;
                        await eventoDominioControladorVeiculo.BordaduraCriada(identidade, linhaCriacaoBordadura, contorno).NoSync();
                        state.CurrentState = ControladorEstado.AguardarComando;
                    }
                },
                onExit: state =>
                {
                }
            );
        }

        /// <summary>
        /// Makes the boundary from the given polygon, or from the recorded line when none is given,
        /// and returns the result of the CriarBordadura overload that takes a token. Example: with
        /// no argument and a line whose TotalLength is 0, it returns false at once and leaves
        /// contorno and the line as they were.
        /// </summary>
        private async Task<bool> CriarBordadura(GeoPolygon2D? bordadura = null)
        {
            // A given polygon skips the line check, so a caller can close a boundary even when
            // nothing was recorded.
            if (bordadura == null && (linhaCriacaoBordadura == null || linhaCriacaoBordadura.TotalLength <= 0)) return false;

            if (bordadura == null)
            {
                // BlindToNetTopologySuite turns the recorded line into the candidate polygon.
                contorno = linhaCriacaoBordadura.BlindToNetTopologySuite();
            }
            else contorno = (GeoPolygon2D)bordadura;

            // The recorded line is reset whether or not the polygon is accepted, so a rejected
            // close cannot be retried with the same points.
            linhaCriacaoBordadura = GeoPolyLine2D.Zero;

            // Only a polygon with positive area counts as a boundary. On false, contorno keeps the
            // rejected polygon. On true it is saved to the job with its area and published.
            if (contorno != null && contorno.TotalAreaMeterSq > 0)
            {
                // CancellationToken.None means this save cannot be cancelled from here.
                return await CriarBordadura(contorno, CancellationToken.None).NoSync();
            }
            return false;
        }

        /// <summary>
        /// Boundary menu node: IniciarBordadura starts a new recording and Cancelar returns to the
        /// root; any other command is ignored.
        /// </summary>
        private StateNode<ControladorEstado> StateAguardarComandoBordadura()
        {
            return new StateNode<ControladorEstado>(
                id: ControladorEstado.AguardarComandoBordadura,
                onEntry: _ =>
                {
                },
                onUpdate: state =>
                {
                    if (comando != null)
                    {
                        if (comando == ComandoMaquinaDeEstadosModelo.IniciarBordadura)
                        {
                            state.CurrentState = ControladorEstado.IniciarBordadura;
                        }
                        else if (comando == ComandoMaquinaDeEstadosModelo.Cancelar)
                        {
                            state.CurrentState = ControladorEstado.AguardarComando;
                        }
                    }
                },
                onExit: state =>
                {
                }
            );
        }

        /// <summary>
        /// Entry-only node that finishes a curve: it stops recording, publishes B, completes and
        /// simplifies the recorded track, publishes it and its parallel lines, then moves to
        /// AguardarComandoCurva.
        /// </summary>
        private StateNode<ControladorEstado> StateMarcarCurvaB()
        {
            return new StateNode<ControladorEstado>(
                id: ControladorEstado.MarcarCurvaB,
                onEntry: state =>
                {
                    // Recording stops first so CheckAlarmes adds no points to the track while it
                    // is being finished.
                    habilitarGravacao = false;
                    Console.WriteLine($"Marcou B: {pontoB}");
                    // pontoB must already be set; Value on a null nullable throws
                    // InvalidOperationException.
                    eventoDominioControladorVeiculo.MarcarB(identidade, pontoB!.Value).NoSync();
                    if (lastVeiclePosition != null) linhaCriacaoLinhasAb.AddPoint((Position2D)lastVeiclePosition); // Garantir que a linha esteja sendo finalizada adicionando a última posição do veículo se ela existir
                    // Uses the same distanciaSimplifyMeter and deltaAngulo settings that
                    // CheckAlarmes applies to each recorded point.
                    linhaCriacaoLinhasAb = linhaCriacaoLinhasAb.SimplifySeba(distanciaSimplifyMeter, deltaAngulo);
                    eventoDominioControladorVeiculo.LinhaAbCriada(identidade, linhaCriacaoLinhasAb).NoSync();
                    CriarLinhasParalelas().NoSync();
                    // GuardarListaLinhas publishes whatever linhasParalelas holds, one event per
                    // line.
                    GuardarListaLinhas().NoSync();
                    // The state changes inside onEntry, so this node is left on the same update
                    // that entered it.
                    state.CurrentState = ControladorEstado.AguardarComandoCurva;
                },
                onUpdate: _ =>
                {

                },
                onExit: _ =>
                {
                }
            );
        }

        /// <summary>
        /// Finishes a free curve like MarcarCurvaB, but clears linhasParalelas first, adds no last
        /// vehicle position before simplifying, and then waits in AguardarComandoCurvaLivre.
        /// </summary>
        private StateNode<ControladorEstado> StateStopRecordCurvaLivre()
        {
            return new StateNode<ControladorEstado>(
                id: ControladorEstado.StopRecordCurvaLivre,
                onEntry: state =>
                {
                    habilitarGravacao = false;
                    Console.WriteLine($"Marcou B: {pontoB}");
                    // Lines left from an earlier line are dropped before the new ones are created.
                    linhasParalelas.Clear();

                    eventoDominioControladorVeiculo.MarcarB(identidade, pontoB!.Value).NoSync();
                    linhaCriacaoLinhasAb = linhaCriacaoLinhasAb.SimplifySeba(distanciaSimplifyMeter, deltaAngulo);
                    eventoDominioControladorVeiculo.LinhaAbCriada(identidade, linhaCriacaoLinhasAb).NoSync();
                    CriarLinhasParalelas().NoSync();
                    GuardarListaLinhas().NoSync();

                    state.CurrentState = ControladorEstado.AguardarComandoCurvaLivre;
                },
                onUpdate: _ =>
                {

                },
                onExit: _ =>
                {
                }
            );
        }

        /// <summary>
        /// Starts a curve: entry begins the track at A, turns on LinhaAb recording and announces A
        /// with the current line type.
        /// </summary>
        private StateNode<ControladorEstado> StateMarcarCurvaA()
        {
            return new StateNode<ControladorEstado>(
                id: ControladorEstado.MarcarCurvaA,
                onEntry: state =>
                {
                    // Recording into the track starts from A when A is marked, so the curve is A,
                    // the points each tick records, and the last position MarcarCurvaB adds.
                    linhaCriacaoLinhasAb = new GeoPolyLine2D(new[] { pontoA!.Value });
                    contPontosGravacao = 0;
                    tipoGravacao = TipoGravacao.LinhaAb;
                    habilitarGravacao = true;
                    Console.WriteLine($"Marcou A: {pontoA}");
                    // pontoA must be set before this node is entered; currentTipoDeLinha was set
                    // by the waiting node that led here.
                    eventoDominioControladorVeiculo.MarcarA(identidade, pontoA!.Value, currentTipoDeLinha).NoSync();
                    // Starts the curve's distance calculation; the straight-line branch calls
                    // IniciarCalculoDistanciaReta instead.
                    eventoDominioControladorVeiculo.IniciarCalculoDistanciaCurva(identidade).NoSync();
                },
                // Waits for B more than 10 m from A (then MarcarCurvaB builds the curve), restarts
                // the curve on MarcarA and stops recording on Cancelar.
                onUpdate: MarcarCurvaB,
                onExit: _ =>
                {
                }
            );
        }

        /// <summary>
        /// Curve waiting node: entry tags the line type as Curva, which MarcarCurvaA sends with A;
        /// MarcarA starts the curve and Cancelar returns to the root.
        /// </summary>
        private StateNode<ControladorEstado> StateAguardarComandoCurva()
        {
            return new StateNode<ControladorEstado>(
                id: ControladorEstado.AguardarComandoCurva,
                onEntry: state =>
                {
                    currentTipoDeLinha = ComandoVeiculo.TipoDeLinhaModelo.Curva;
                },
                onUpdate: state =>
                {
                    if (comando != null)
                    {
                        if (comando == ComandoMaquinaDeEstadosModelo.MarcarA)
                        {
                            state.CurrentState = ControladorEstado.MarcarCurvaA;
                        }
                        else if (comando == ComandoMaquinaDeEstadosModelo.Cancelar)
                        {
                            state.CurrentState = ControladorEstado.AguardarComando;
                        }
                    }
                },
                onExit: state =>
                {
                }
            );
        }

        /// <summary>
        /// Free-curve waiting node: entry tags the line type as CurvaLivre; GravarCurvaLivre starts
        /// recording and Cancelar returns to the root.
        /// </summary>
        private StateNode<ControladorEstado> StateAguardarComandoCurvaLivre()
        {
            return new StateNode<ControladorEstado>(
                id: ControladorEstado.AguardarComandoCurvaLivre,
                onEntry: state =>
                {
                    currentTipoDeLinha = ComandoVeiculo.TipoDeLinhaModelo.CurvaLivre;
                },
                onUpdate: state =>
                {
                    if (comando != null)
                    {
                        if (comando == ComandoMaquinaDeEstadosModelo.GravarCurvaLivre)
                        {
                            state.CurrentState = ControladorEstado.RecordCurvaLivre;
                        }
                        else if (comando == ComandoMaquinaDeEstadosModelo.Cancelar)
                        {
                            state.CurrentState = ControladorEstado.AguardarComando;
                        }
                    }
                },
                onExit: state =>
                {
                }
            );
        }

        /// <summary>
        /// Records a free curve: MarcarB finishes it, PausarGravacao toggles the pause,
        /// CancelarDistanciamento returns to the free-curve waiting node, and any other non-null
        /// command goes to StopGravarCurvaLivre.
        /// </summary>
        private StateNode<ControladorEstado> StateRecordingCurvaLivre()
        {
            return new StateNode<ControladorEstado>(
                id: ControladorEstado.RecordCurvaLivre,
                onEntry: state =>
                {
                    // The free curve is recorded from A, not appended to an earlier line.
                    linhaCriacaoLinhasAb = new GeoPolyLine2D(new[] { pontoA!.Value });
                    habilitarGravacao = true;
                    // The line type sent with A is CurvaLivre, set by AguardarComandoCurvaLivre on
                    // entry.
                    eventoDominioControladorVeiculo.MarcarA(identidade, pontoA!.Value, currentTipoDeLinha).NoSync(); //Setar o ponto A para acender na tela de trabalho
                    contPontosGravacao = 0;
                    // A pause left from an earlier recording is cleared so this one records from
                    // the first tick.
                    pausarGravacao = false;
                    tipoGravacao = TipoGravacao.LinhaAb;
                },
                onUpdate: state =>
                {
                    if (comando != null)
                    {
                        if (comando == ComandoMaquinaDeEstadosModelo.MarcarB)
                        {
                            state.CurrentState = ControladorEstado.StopRecordCurvaLivre;
                        }
                        else if (comando == ComandoMaquinaDeEstadosModelo.PausarGravacao)
                        {
                            pausarGravacao = !pausarGravacao;
                        }
                        else if (comando == ComandoMaquinaDeEstadosModelo.CancelarDistanciamento)
                        {
                            state.CurrentState = ControladorEstado.AguardarComandoCurvaLivre;
                        }
                        else
                        {
                            // Cancelar (and StopGravarCurvaLivre) go through the older handler:
                            // Cancelar stops recording, clears the curve and returns to waiting.
                            StopGravarCurvaLivre(state);
                        }
                    }
                },
                onExit: state =>
                {
                }
            );
        }

        /// <summary>
        /// Entry-only node that builds a straight line from A and B alone, with no recorded track,
        /// publishes it and its parallel lines, then moves to AguardarComandoLinha.
        /// </summary>
        private StateNode<ControladorEstado> StateMarcarLinhaB()
        {
            return new StateNode<ControladorEstado>(
                id: ControladorEstado.MarcarLinhaB,
                onEntry: state =>
                {
                    eventoDominioControladorVeiculo.MarcarB(identidade, pontoB!.Value).NoSync();
                    // Example: A and B give the two-point polyline [A, B]; both casts throw if
                    // either point is null.
                    linhaCriacaoLinhasAb = new GeoPolyLine2D(new Position2D[] { (Position2D)pontoA!, (Position2D)pontoB! });
                    eventoDominioControladorVeiculo.LinhaAbCriada(identidade, linhaCriacaoLinhasAb).NoSync();
                    CriarLinhasParalelas().NoSync();
                    GuardarListaLinhas().NoSync();
                    state.CurrentState = ControladorEstado.AguardarComandoLinha;
                },
                onUpdate: _ =>
                {

                },
                onExit: _ =>
                {
                }
            );
        }

        /// <summary>
        /// Publishes each parallel line in list order, awaiting every event before the next, with
        /// Obstaculo alternating from 0. Example: three lines are sent with Obstaculo 0, 1, 0; an
        /// empty list sends nothing.
        /// </summary>
        private async Task GuardarListaLinhas()
        {
            bool ab = true;
            foreach (var linha in linhasParalelas) // Parametros que não estão abaixo, serão inicializados com valores zero
            {
                await eventoDominioControladorVeiculo.CriarLinhaParalela(identidade, linha, new()
                {
                    Obstaculo = ab ? 0 : 1,
                });
                ab = !ab;
            }
        }

        /// <summary>
        /// Marks A for a straight line: recording is switched off and no track is kept, because
        /// MarcarLinhaB builds the line from A and B only.
        /// </summary>
        private StateNode<ControladorEstado> StateMarcarLinhaA()
        {
            return new StateNode<ControladorEstado>(
                id: ControladorEstado.MarcarLinhaA,
                onEntry: state =>
                {
                    tipoGravacao = TipoGravacao.Nenhum;
                    habilitarGravacao = false;
                    eventoDominioControladorVeiculo.MarcarA(identidade, pontoA!.Value, currentTipoDeLinha).NoSync();
                    // Starts the straight-line distance calculation, the counterpart of
                    // IniciarCalculoDistanciaCurva in the curve branch.
                    eventoDominioControladorVeiculo.IniciarCalculoDistanciaReta(identidade).NoSync();
                },
                // Waits for B more than 10 m from A (then MarcarLinhaB builds the line); Cancelar
                // clears and returns to waiting.
                onUpdate: MarcarLinhaB,
                onExit: _ =>
                {
                }
            );
        }

        /// <summary>
        /// Straight-line waiting node: entry tags the line type as Reta; MarcarA moves to
        /// MarcarLinhaA and Cancelar returns to the root.
        /// </summary>
        private StateNode<ControladorEstado> StateAguardarComandoLinha()
        {
            return new StateNode<ControladorEstado>(
                id: ControladorEstado.AguardarComandoLinha,
                onEntry: state =>
                {
                    Console.WriteLine("Iniciou Reta (Aguardando comando)");
                    currentTipoDeLinha = ComandoVeiculo.TipoDeLinhaModelo.Reta;
                },
                onUpdate: state =>
                {
                    if (comando != null)
                    {
                        if (comando == ComandoMaquinaDeEstadosModelo.MarcarA)
                        {
                            state.CurrentState = ControladorEstado.MarcarLinhaA;
                        }
                        else if (comando == ComandoMaquinaDeEstadosModelo.Cancelar)
                        {
                            state.CurrentState = ControladorEstado.AguardarComando;
                        }
                    }
                },
                onExit: state =>
                {
                }
            );
        }

        /// <summary>
        /// Root node: entry resets the line type to its default, and update sends IniciarReta,
        /// IniciarCurva, IniciarCurvaLivre and IniciarMenuBordadura to the matching waiting node;
        /// this node ignores other commands.
        /// </summary>
        private StateNode<ControladorEstado> StateAguardarComando()
        {
            return new StateNode<ControladorEstado>(
                id: ControladorEstado.AguardarComando,
                onEntry: state =>
                {
                    Console.WriteLine("Aguardando comando");
                    currentTipoDeLinha = default;
                },
                onUpdate: state =>
                {
                    if (comando != null)
                    {
                        if (comando == ComandoMaquinaDeEstadosModelo.IniciarReta)
                        {
                            state.CurrentState = ControladorEstado.AguardarComandoLinha;
                        }
                        else if (comando == ComandoMaquinaDeEstadosModelo.IniciarCurva)
                        {
                            state.CurrentState = ControladorEstado.AguardarComandoCurva;
                        }
                        else if (comando == ComandoMaquinaDeEstadosModelo.IniciarCurvaLivre)
                        {
                            state.CurrentState = ControladorEstado.AguardarComandoCurvaLivre;
                        }
                        else if (comando == ComandoMaquinaDeEstadosModelo.IniciarMenuBordadura)
                        {
                            state.CurrentState = ControladorEstado.AguardarComandoBordadura;
                        }
                    }
                },
                onExit: state =>
                {

                }
            );
        }

        // Método auxiliar para obter a linha paralela
        private GeoPolyLine2D GetLinhaParalelaFromIndex(int index)
        {
            // Counts positions while walking linhasParalelas; a negative index or one past the end
            // returns GeoPolyLine2D.Zero. Example: with three lines, index 2 returns the third
            // line and index 3 returns Zero.
            var currentIndex = 0;
            GeoPolyLine2D foundLine = GeoPolyLine2D.Zero;

            foreach (var linha in linhasParalelas)
            {
                if (currentIndex == index)
                {
                    foundLine = linha;
                    break;
                }
                currentIndex++;
            }

            return foundLine;
        }

        /// <summary>
        /// First handles Recommencar and Stop and clears comando, then, while recording is on and
        /// not paused, appends the last vehicle position to the boundary or AB line and may close
        /// the boundary when the vehicle returns near its start.
        /// </summary>
        private async Task CheckAlarmes(CancellationToken cancellationToken)
        {
            try
            {
                // Recommencar clears the agreement flag, the pause, every line, the boundary and
                // the parallel lines, resets the selected line index to 0 and stops the client
                // sensors.
                if (comando == ComandoMaquinaDeEstadosModelo.Recommencar)
                {
                    Acordo = false;
                    this.comando = null;
                    pausarGravacao = false;
                    this.tipoGravacao = TipoGravacao.Nenhum;
                    linhaCriacaoLinhasAb = GeoPolyLine2D.Zero;
                    linhaCriacaoBordadura = GeoPolyLine2D.Zero;
                    contorno = GeoPolygon2D.Zero;
                    linhasParalelas.Clear();
                    this.proximaLinhaSelecionada = 0;
                    checkAutoCloseBordadura = false;
                    await eventoDominioControladorVeiculo.PararSensores(identidade).NoSync();
                }
                else if (comando == ComandoMaquinaDeEstadosModelo.Stop)
                {
                    await Console.Out.WriteLineAsync("Comando Stop Recebido!");
                    // Dispose runs through TaskManager under the device's ID and description; with
                    // no identity nothing is disposed.
                    if(identidade != null) await TaskManager.Run(() => this.Dispose(), identidade.ID, identidade.Descricao).NoSync();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"An error occurred while processing the LineRevision: {ex.Message}");
            }
            finally
            {
                // Runs even after an exception, so any command reaching this method is consumed
                // here.
                this.comando = null;
            }

            //Se o status não for pausado quer dizer que existe gps e o dispositivo não está em pausa
            bool isControladorRun = ServicoControladorVeiculo.Id == 1 || controladorRun; // O Id == 1 representa o controlador GUIA que é o único que não precisa dessa flag
            // Points are recorded only with an identity, a running controller, recording on and no
            // pause; the counter at the end advances only when all of these hold.
            if (identidade != null && isControladorRun && habilitarGravacao && !pausarGravacao)
            {
                // The as-cast yields null for other identity types, which turns off the index
                // marking below.
                var identidadeFull = identidade as IdentidadeDispositivoControlandoVeiculo;
                //Para cada 10 pontos um ShouldMarkIndex true a cada 10 contagens é reduzida em 1 para que o rastro possa ser continuo.
                bool shouldMarkWithIndex = identidadeFull != null && identidadeFull.AlgPontos.ShouldSimplificarIndex(contPontosGravacao, 10);

                if (tipoGravacao == TipoGravacao.Bordadura)
                { 
                    // A new boundary line starts at the current position, and auto-close is
                    // disarmed so the vehicle must first move away from that start.
                    if (linhaCriacaoBordadura.Length == 0 && lastVeiclePosition.HasValue)
                    {
                        checkAutoCloseBordadura = false;
                        linhaCriacaoBordadura.AddPoint((Position2D)lastVeiclePosition); // primeiro ponto da bordadura
                        await eventoDominioControladorVeiculo.BordaduraCriada(identidade, linhaCriacaoBordadura, contorno, false, cancellationToken).NoSync(); //Primeira spech da bordadura
                    }
                    else if (linhaCriacaoBordadura.Length > 0 && lastVeiclePosition.HasValue)
                    {
                        // Closing needs every condition: contorno above 25 m² (in base units), a
                        // start point, the vehicle within 5 of that start, and auto-close armed on
                        // an earlier tick. Example: 30 m², 4 from the start and armed closes; 6
                        // away keeps recording.
                        bool checkCloseBordadura = contorno != null && contorno.TotalAreaMeterSq > Area.SquareMetre.ConverterParaBase(25) && linhaCriacaoBordadura.StartPosition != null && ((Position2D)linhaCriacaoBordadura.StartPosition).SingletonCentralMathematics().DistanceTo(lastVeiclePosition!.Value.SingletonCentralMathematics()) <= 5 && checkAutoCloseBordadura; // tolerancia de 5 metros
                        
                        if (checkCloseBordadura == false)
                        {
                            var toleranceEnterCloseBordadura = renderConfig?.OffsetBordadura ?? 0.1;
                            // Auto-close arms once the vehicle is at least OffsetBordadura from
                            // the start, or 0.1 without a render config; it is recomputed on every
                            // tick that does not close, so it disarms again if the vehicle comes
                            // back within that distance.
                            checkAutoCloseBordadura = linhaCriacaoBordadura.StartPosition != null && (((Position2D)linhaCriacaoBordadura.StartPosition).SingletonCentralMathematics() - lastVeiclePosition!.Value.SingletonCentralMathematics()).DistanceBase >= toleranceEnterCloseBordadura;
                        }
                        
                        // Closing by proximity runs the same steps as the FecharBordadura command:
                        // the command is set and the IniciarBordadura state sees FecharBordadura on
                        // the update run here. The early return skips contPontosGravacao++ for this
                        // tick.
                        if (checkCloseBordadura)
                        {
                            //Finalização da bordadura por proximidade de distancias
                            bool status = await EnviarMensagemMacro(MensagemCodigoMacroAplicacaoRecurso.FINALIZADA_BORDADURA_CRIADA);
                            // The voice message goes out only when the macro message reports
                            // success; closing goes ahead either way.
                            if (status) await EnviarMensagemVoz(ControladorMensagemTextoFalaModelo.BORDADURA_CRIADA).NoSync();
                            comando = ComandoMaquinaDeEstadosModelo.FecharBordadura;
                            // maquinaDeEstados must be set here; the null-forgiving operator does
                            // not stop a NullReferenceException.
                            maquinaDeEstados!.Update();
                            return;
                        }
                        else
                        {
                            //Se Index for mp do index de simplificação(10) RAJADA ponto para que o mapa não pare ...
                            if (shouldMarkWithIndex && identidadeFull?.AlgPontos != null)
                            {
                                (var point, _, _) = await identidadeFull.IndexPointCreation().NoSync();
                                // A zero point from IndexPointCreation leaves contorno unchanged.
                                if (point != Position2D.Zero)
                                {
                                    var parametros = Configurations.GetParametrosCalculoAplicacao(identidadeFull?.AlgPontos);
                                    // contorno is rebuilt around the index point with the filtered
                                    // trail parameters and a 0.8 limit buffer; its area is what
                                    // the 25 m² close test reads.
                                    contorno = new GeoPolygon2D(new[] { point }, parametros.FilterRastroModefied().Convert(), limitBuffer: 0.8);
                                }
                            }
                            linhaCriacaoBordadura.AddPoint((Position2D)lastVeiclePosition, 20);//Buffer para realmente incremetar..
                        }
                    }
                }
                else if (tipoGravacao == TipoGravacao.LinhaAb && lastVeiclePosition != null)
                {
                    // Each recorded position is appended and the whole track re-simplified before
                    // publishing, so the published line is the simplified one.
                    linhaCriacaoLinhasAb.AddPoint((Position2D)lastVeiclePosition);
                    linhaCriacaoLinhasAb = linhaCriacaoLinhasAb.SimplifySeba(distanciaSimplifyMeter, deltaAngulo);
                    eventoDominioControladorVeiculo.LinhaAbCriada(identidade, linhaCriacaoLinhasAb);
                }
                // Counts each tick that passes the recording check, including one with no vehicle
                // position; ShouldSimplificarIndex reads this count.
                contPontosGravacao++;
            }
        }

        /// <summary>
        /// Acordo and Desacordo set the Acordo flag, SearchForwardLines runs the search and
        /// publishes the event, and SelectNextLine only clears the command; the last two also lift
        /// the pause.
        /// </summary>
        private async Task DoLinesOperations(CancellationToken cancellationToken)
        {
            if (comando == ComandoMaquinaDeEstadosModelo.Acordo)
            {
                Acordo = true;
                this.comando = null;
            }
            // A separate if rather than else: after Acordo clears comando, this and the later
            // checks see null and do nothing.
            if (comando == ComandoMaquinaDeEstadosModelo.Desacordo)
            {
                Acordo = false;
                this.comando = null;
            }
            if (comando == ComandoMaquinaDeEstadosModelo.SearchForwardLines)
            {
                // The search is awaited before its event is published, and the command is cleared
                // only after both finish.
                await this.SearchForwardLines();
                await eventoDominioControladorVeiculo.SearchForwardLines(identidade, cancellationToken);

                this.comando = null;
                pausarGravacao = false;
            }
            else if (comando == ComandoMaquinaDeEstadosModelo.SelectNextLine)
            {
                // The selected line index is not changed here; SelectNextLine only clears the
                // command and the pause.
                this.comando = null;
                pausarGravacao = false;
            }
        }
    }
}
