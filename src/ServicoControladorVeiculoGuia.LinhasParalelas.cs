/*
 * Builds parallel guidance passes beside a recorded AB line, finds which pass the vehicle is on
 * together with a signed cross distance, and runs the state handlers for marking straight or
 * curved AB lines and recording free curves. AddLinhasParalelas offsets the base line by multiples
 * of the implement width. It appends passes on the right, or prepends them on the left while
 * shifting zeroLineIndex, then rebuilds the kd-tree whose entries pair a pass index with a point
 * index. SelecaoLinhaParalelaAtual queries that tree with the vehicle position, compares the
 * selected pass with its neighbours through FindShortestDistance, and signs the distance from the
 * heading quadrant. The state handlers read the shared comando, pontoA and pontoB fields, reset
 * linhaCriacaoLinhasAb and linhasParalelas, publish marker and line events, and move
 * state.CurrentState.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladoresEspecificos;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.Alarmes;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.Indicadores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.Sensores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.TiposAplicacao;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores;
using Solribex.Maquina.Controladores.Modelo.Veiculo.AgregadoVeiculo;
using Solribex.Maquina.Controladores.Modelo.Veiculo.Enum;
using Solribex.Maquina.Controladores.Modelo.Veiculo.Extensions;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Mathematics.Model.Dimensions.PlaneAngle;
using Solribex.Mathematics.Model.Geographic;
using Solribex.Mathematics.Model.Geometry.DoublePrecision;
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos.Dados;
using Solribex.Mathematics.Model.TimeDate;

namespace Solribex.Maquina.Controladores.Modelo.Veiculo
{
    public partial class ServicoControladorVeiculoGuia : ServicoControladorEspecificoVeiculo
    {
        #region Methods

        /// <summary>
        /// Retorna informações de Y e X na linha atual selecionada
        /// </summary>
        /// <returns></returns>
        private Tuple<int, int, float, bool> SelecaoLinhaParalelaAtual(Controlador<MetasSensorVeiculo,
                                                               MetasAlarmeVeiculo,
                                                               MetasIndicadorVeiculo,
                                                               ParametroTipoAplicacaoVeiculo,
                                                               IndicadoresVeiculo,
                                                               SensoresVeiculo,
                                                               ComandoVeiculo> controlador,
                                                       int? currentLinhaSelecionada = null)
        {
            // Without an explicit index the field currentSelectedLineIndex is used; the method
            // never writes that field, so a caller can test another pass without changing the
            // selection.
            currentLinhaSelecionada ??= currentSelectedLineIndex;

            // Each entry holds a pass index, the index of a point on that pass and the absolute
            // distance in metres to the edges around that point. There are at most three entries:
            // the selected pass and its left and right neighbours.
            var distances = new Collection<Tuple<int, int, float>>();

            // With no passes the tree is empty, so the all-zero marker is returned before querying it.
            if (linhasParalelas.Count == 0)
            {
                return new Tuple<int, int, float, bool>(0, 0, 0, false);
            }

            // Querying with the tree's full size covers every indexed point, and the first entry
            // whose Item1 equals the selected index supplies that pass's point index in Item2.
            // First throws if the tree holds no point for that pass.
            var linhaAtual = linhasParalelasIndexesKdTree.NearestNeighbours(controlador.StatusPosicao.Posicao.Value, linhasParalelasIndexesKdTree.Size)
                .Select(x => x.Value)
                .First(y => y.Item1 == currentLinhaSelecionada);
            // Array positions are used as pass indices, so they must match the indices stored in
            // the tree; AddLinhasParalelas rebuilds the tree after each insertion to keep them in
            // step.
            var linhasArray = linhasParalelas.ToArray();

            distances.Add(new Tuple<int, int, float>(linhaAtual.Item1, linhaAtual.Item2,
                FindShortestDistance(linhaAtual.Item2, linhasArray[linhaAtual.Item1], controlador.StatusPosicao.Posicao)));

            // The left neighbour is compared only when the selected pass is not the first in the
            // list, so index 0 skips it.
            if (currentLinhaSelecionada > 0)
            {
                var siblingLeft = linhasParalelasIndexesKdTree.NearestNeighbours(controlador.StatusPosicao.Posicao.Value, linhasParalelasIndexesKdTree.Size)
                    .Select(x => x.Value)
                    .First(y => y.Item1 == currentLinhaSelecionada - 1);

                if (linhasParalelas.Count == 0)
                {
                    return new Tuple<int, int, float, bool>(0, 0, 0, false);
                }
                distances.Add(new Tuple<int, int, float>(siblingLeft.Item1, siblingLeft.Item2,
                    FindShortestDistance(siblingLeft.Item2, linhasArray[siblingLeft.Item1], controlador.StatusPosicao.Posicao)));
            }

            // The right neighbour is compared only when the selected pass is not the last; with 5
            // passes and index 4 selected, only pass 3 is compared.
            if (currentLinhaSelecionada < linhasParalelas.Count - 1)
            {
                var siblingRight = linhasParalelasIndexesKdTree.NearestNeighbours(controlador.StatusPosicao.Posicao.Value, linhasParalelasIndexesKdTree.Size)
                    .Select(x => x.Value)
                    .First(y => y.Item1 == currentLinhaSelecionada + 1);

                if (linhasParalelas.Count == 0)
                {
                    return new Tuple<int, int, float, bool>(0, 0, 0, false);
                }
                distances.Add(new Tuple<int, int, float>(siblingRight.Item1, siblingRight.Item2,
                    FindShortestDistance(siblingRight.Item2, linhasArray[siblingRight.Item1], controlador.StatusPosicao.Posicao)));
            }

            //calcula a distancia minima a partir do valor absoluto
            var menorDistancia = distances
                .First(x => Equals(Math.Abs(x.Item3), distances.Min(y => Math.Abs(y.Item3))));

            if (linhasParalelas.Count == 0)
            {
                return new Tuple<int, int, float, bool>(0, 0, 0, false);
            }
            // On equal distances First keeps the earliest entry, so the selected pass wins a tie.
            // For example, 1.5 m to pass 3 and 1.5 m to pass 4 keeps pass 3 when 3 is selected.
            var targetLinha = linhasArray[menorDistancia.Item1];
            GeoEdge2D edge;

            // The edge runs from the chosen point to the next one, except at the last point, where
            // it runs from the previous point. This keeps the edge pointing along the pass and
            // needs at least two points on it.
            if (menorDistancia.Item2 != targetLinha.Length - 1)
            {
                edge = new GeoEdge2D(targetLinha[menorDistancia.Item2],
                    targetLinha[menorDistancia.Item2 + 1]);
            }
            else
            {
                edge = new GeoEdge2D(targetLinha[menorDistancia.Item2 - 1],
                    targetLinha[menorDistancia.Item2]);
            }

            //Converter para UTM para facilitar cálculo de distâncias e angulos
            var edgeUtm = edge.ToUtm();

            //Cria vetor paralelo para linha  mais próxima:
            //usamos para calcular distancia positiva ou negativa
            var paraleloLinhaMaisProxima = new Vector2D(edgeUtm.StartPoint.Value, edgeUtm.EndPoint.Value);
            // The unit direction's larger component decides below which axis the pass mostly
            // follows, and its sign feeds the distance sign.
            paraleloLinhaMaisProxima = paraleloLinhaMaisProxima.Normalize();

            //Ajusta heading para ser um heading absoluto de 0 a 360
            var headingAbsoluto = controlador.StatusPosicao.Heading.AbsAngle();

            //Calcula distancia do ponto atual para projeção na reta mais próxima
            //O valor aqui é em metros
            var distancia = edge.DistanceToCross(controlador.StatusPosicao.Posicao).Metre.Value;

            //Calcula sinal da distancia a partir de angulo de direção do trator e o quadrante 
            double distanciaCalculada = 0;
            // The sign comes from the heading quadrant and the dominant axis of the pass
            // direction. Heading 45° with direction (0.8, 0.6): X dominates, the factor is
            // -Sign(0.8) = -1, and 2 m becomes -2. Heading 200° with direction (0.2, -0.98): Y
            // dominates, the factor is Sign(-0.98) = -1, also giving -2. A heading below 0 matches
            // no case and leaves the result at 0.
            switch (headingAbsoluto.Value)
            {
                case >= 0 and < 90:
                    distanciaCalculada = (Math.Abs(paraleloLinhaMaisProxima.X) > Math.Abs(paraleloLinhaMaisProxima.Y) ? -1 * Math.Sign(paraleloLinhaMaisProxima.X) : -1 * Math.Sign(paraleloLinhaMaisProxima.Y)) * distancia;
                    break;
                case >= 90 and < 180:
                    distanciaCalculada = (Math.Abs(paraleloLinhaMaisProxima.X) > Math.Abs(paraleloLinhaMaisProxima.Y) ? -1 * Math.Sign(paraleloLinhaMaisProxima.X) : Math.Sign(paraleloLinhaMaisProxima.Y)) * distancia;
                    break;
                case >= 180 and < 270:
                    distanciaCalculada = (Math.Abs(paraleloLinhaMaisProxima.X) > Math.Abs(paraleloLinhaMaisProxima.Y) ? Math.Sign(paraleloLinhaMaisProxima.X) : Math.Sign(paraleloLinhaMaisProxima.Y)) * distancia;
                    break;
                case >= 270:
                    distanciaCalculada = (Math.Abs(paraleloLinhaMaisProxima.X) > Math.Abs(paraleloLinhaMaisProxima.Y) ? Math.Sign(paraleloLinhaMaisProxima.X) : -1 * Math.Sign(paraleloLinhaMaisProxima.Y)) * distancia;
                    break;
            }

            // Returns the pass index, the point index, the signed distance narrowed to float, and
            // a flag. The flag is true only when the raw DistanceToCross value, before the sign is
            // applied, is above zero.
            return new Tuple<int, int, float, bool>(menorDistancia.Item1, menorDistancia.Item2, (float)distanciaCalculada, distancia > 0);
        }

        /// <summary>
        /// Gives the absolute cross distance in metres from the position to the edges touching the
        /// point: edge 0–1 for the first point, the edge back to the previous point for the last,
        /// and the smaller of both edges for an inner point. With 3.2 m and 0.7 m the result is
        /// 0.7. The line needs at least two points.
        /// </summary>
        private float FindShortestDistance(int pointIndex, GeoPolyLine2D line, Position2D position)
        {
            float shortestDistance;
            if (pointIndex == 0)
            {
                shortestDistance = (float)Math.Abs(new GeoEdge2D(line[0], line[1]).DistanceToCross(position).Metre.Value);
            }
            else if (pointIndex == line.Length - 1)
            {
                shortestDistance = (float)Math.Abs(new GeoEdge2D(line[pointIndex], line[pointIndex - 1]).DistanceToCross(position).Metre.Value);
            }
            else
            {
                var distanceFromPrevious = Math.Abs(new GeoEdge2D(line[pointIndex], line[pointIndex - 1]).DistanceToCross(position).Metre.Value);
                var distanceFromNext = Math.Abs(new GeoEdge2D(line[pointIndex], line[pointIndex + 1]).DistanceToCross(position).Metre.Value);
                shortestDistance = (float)Math.Min(distanceFromPrevious, distanceFromNext);
            }
            return shortestDistance;
        }

        private Task<int> AddLinhasParalelas(Controlador<MetasSensorVeiculo,
                                                        MetasAlarmeVeiculo,
                                                        MetasIndicadorVeiculo,
                                                        ParametroTipoAplicacaoVeiculo,
                                                        IndicadoresVeiculo,
                                                        SensoresVeiculo,
                                                        ComandoVeiculo> controlador,
                                    int currentLineIndex, bool direita, int quantidade = 10)
        {
            // When the implement width is zero or negative no pass is built and the index comes
            // back unchanged.
            if (larguraImplemento > 0)
            {
                //monta linha com X pontos adicionais e no final adiciona metade de largura do implemento
                // More passes grow from the zero pass, already extended, since another line may be
                // being recorded into linhaCriacaoLinhasAb meanwhile.
                var currentLine = linhasParalelas.Count > 0 ? GetLinhaParalelaFromIndex(zeroLineIndex) : linhaCriacaoLinhasAb;
                // The loop condition re-checks linhasParalelas.Count each round, so extension
                // happens only on the first build. With numberOfExtraPointsPerLine of 3 the
                // recorded line is extended twice by extensionDistancePerPoint and once by
                // distanciaExtensao.
                for (var i = 0; linhasParalelas.Count == 0 && i < numberOfExtraPointsPerLine; i++)
                {
                    currentLine = GeoUtmConversion.Extend(currentLine, i == numberOfExtraPointsPerLine - 1 ? distanciaExtensao : extensionDistancePerPoint);
                }

                var larguraImplementoMetre = new Metre(larguraImplemento);
                if (direita)
                {
                    //descobirir em que faixa está
                    var index = linhasParalelas.Count - zeroLineIndex;

                    for (var i = 0; i < quantidade; i++)
                    {
                        var linhaTranslatada = GeoUtmConversion.TranslateX(currentLine, larguraImplementoMetre * (index + i));
                        linhasParalelas.AddLast(linhaTranslatada);
                    }
                }
                else
                {
                    //descobirir em que faixa está
                    var index = zeroLineIndex;

                    for (var i = 0; i < quantidade; i++)
                    {
                        var linhaTranslatada = GeoUtmConversion.TranslateX(currentLine, -larguraImplementoMetre * (index + i + 1));
                        // Prepending moves every existing pass one position right. Both the
                        // caller's current index and zeroLineIndex are therefore raised by one per
                        // pass so they keep naming the same lines.
                        linhasParalelas.AddFirst(linhaTranslatada);
                        currentLineIndex++;
                        zeroLineIndex++;
                    }
                }

                // The tree is rebuilt after the list changes so its stored pass indices follow the
                // list positions that SelecaoLinhaParalelaAtual reads.
                CreateLinhasParalelasIndexKdTree();
            }


            // The index is returned in an already completed task; after a left insertion it has
            // moved, and the caller must adopt the new value.
            return Task.FromResult(currentLineIndex);
        }

        private Polygon2D GeoPolygon2DToPolygon2DUtm(GeoPolygon2D geoPolygon2D)
        {
            // The zone is taken from the first vertex so the whole polygon is projected in one
            // zone, which needs at least one vertex.
            var utmZone = new UtmZoneRelative(geoPolygon2D[0]);
            return geoPolygon2D.ToUtm(utmZone).ToMetrePolygon();
        }

        private Task CutParallelLinesWithContorno()
        {
            return Task.CompletedTask;
        }
        #endregion Methods

        #region Estados do Guia Paralela: Marcar AB Curva

        /// <summary>
        /// Starts a curved AB recording from the waiting state. It drops the recorded line and all
        /// passes, publishes a zero B and the empty line, then the current A, and turns curve
        /// recording on with the point counter reset. pontoA must hold a value because .Value is
        /// read.
        /// </summary>
        private void AguardarComando(State<ControladorEstado> state)
        {
            Console.WriteLine("Limpou AB's");
            linhaCriacaoLinhasAb = GeoPolyLine2D.Zero;
            linhasParalelas.Clear();
            eventoDominioControladorVeiculo.MarcarB(identidade, Position2D.Zero, CancellationToken.None).NoSync();
            eventoDominioControladorVeiculo.LinhaAbCriada(identidade, linhaCriacaoLinhasAb, CancellationToken.None).NoSync();
            Console.WriteLine("Marcou A: " + pontoA);
            eventoDominioControladorVeiculo.MarcarA(identidade, pontoA.Value, CancellationToken.None).NoSync();
            habilitarGravacao = true;
            contPontosGravacao = 0;
            tipoGravacao = TipoGravacao.Curva;
        }

        private void MarcarCurvaB(State<ControladorEstado> state)
        {
            // MarcarB moves to MarcarCurvaB only when the rhumb distance from A to B exceeds 10
            // metres; at 10 metres or less the state stays. pontoB must hold a value.
            if (comando == ComandoMaquinaDeEstadosModelo.MarcarB)
            {
                var deltaPoint = pontoA.Value.RhumbDistanceTo(pontoB.Value).Metre;
                if (deltaPoint.Value > 10)
                {
                    state.CurrentState = ControladorEstado.MarcarCurvaB;
                }
            }
            else if (comando == ComandoMaquinaDeEstadosModelo.MarcarA)
            {
                // A new A discards the recorded line and passes. Both markers are published as
                // zero and the empty line is sent before the new A, so the last A listeners
                // receive is the fresh one. Recording flags are left as they are.
                linhaCriacaoLinhasAb = GeoPolyLine2D.Zero;
                linhasParalelas.Clear();

                eventoDominioControladorVeiculo.MarcarA(identidade, Position2D.Zero, CancellationToken.None).NoSync();
                eventoDominioControladorVeiculo.MarcarB(identidade, Position2D.Zero, CancellationToken.None).NoSync();

                eventoDominioControladorVeiculo.LinhaAbCriada(identidade, linhaCriacaoLinhasAb, CancellationToken.None).NoSync();
                eventoDominioControladorVeiculo.MarcarA(identidade, pontoA.Value, CancellationToken.None).NoSync();
            }
            else if (comando == ComandoMaquinaDeEstadosModelo.Cancelar)
            {
                // Cancel stops recording first, then clears the line and passes and zeroes both
                // markers before returning to AguardarComando.
                habilitarGravacao = false;

                linhaCriacaoLinhasAb = GeoPolyLine2D.Zero;
                linhasParalelas.Clear();

                eventoDominioControladorVeiculo.MarcarA(identidade, Position2D.Zero, CancellationToken.None).NoSync();
                eventoDominioControladorVeiculo.MarcarB(identidade, Position2D.Zero, CancellationToken.None).NoSync();

                eventoDominioControladorVeiculo.LinhaAbCriada(identidade, linhaCriacaoLinhasAb, CancellationToken.None).NoSync();
                state.CurrentState = ControladorEstado.AguardarComando;

            }
        }

        #endregion Estados do Guia Paralela: Marcar AB Curva

        #region Estados do Guia Paralela: Gravar Curva Livre

        /// <summary>
        /// Begins free-curve recording: publishes a zero B and the current A, empties the recorded
        /// line and turns on unpaused curve recording. Unlike AguardarComando, it keeps the
        /// existing passes and sends no empty-line event.
        /// </summary>
        private void GravarCurvaLivre(State<ControladorEstado> state)
        {
            Console.WriteLine("Iniciou Gravar Curva Livre");
            eventoDominioControladorVeiculo.MarcarB(identidade, Position2D.Zero, CancellationToken.None).NoSync();
            Console.WriteLine("Marcou A: " + pontoA);
            eventoDominioControladorVeiculo.MarcarA(identidade, pontoA.Value, CancellationToken.None).NoSync();
            linhaCriacaoLinhasAb = GeoPolyLine2D.Zero;
            habilitarGravacao = true;
            contPontosGravacao = 0;
            tipoGravacao = TipoGravacao.Curva;
            pausarGravacao = false;
        }

        private void StopGravarCurvaLivre(State<ControladorEstado> state)
        {
            // Without a pending command nothing changes.
            if (comando.HasValue)
            {
                if (comando == ComandoMaquinaDeEstadosModelo.StopGravarCurvaLivre)
                {
                    pausarGravacao = false;
                    habilitarGravacao = false;
                    // Stopping ends recording and pause in either branch. The 10-metre check from
                    // A to B then decides the outcome: the curve is kept and the state moves to
                    // StopRecordCurvaLivre, returning at once, or it is discarded with both
                    // markers zeroed and the state sent back to AguardarComandoCurvaLivre.
                    var deltaPoint = pontoA.Value.RhumbDistanceTo(pontoB.Value).Metre;
                    if (deltaPoint.Value > 10)
                    {
                        state.CurrentState = ControladorEstado.StopRecordCurvaLivre;
                        return;
                    }
                    else
                    {
                        linhaCriacaoLinhasAb = GeoPolyLine2D.Zero;
                        eventoDominioControladorVeiculo.MarcarA(identidade, Position2D.Zero, CancellationToken.None).NoSync();
                        eventoDominioControladorVeiculo.MarcarB(identidade, Position2D.Zero, CancellationToken.None).NoSync();
                        eventoDominioControladorVeiculo.LinhaAbCriada(identidade, linhaCriacaoLinhasAb, CancellationToken.None).NoSync();
                        state.CurrentState = ControladorEstado.AguardarComandoCurvaLivre;
                    }
                }
                else if (comando == ComandoMaquinaDeEstadosModelo.PausarGravacao)
                {
                    // Each PausarGravacao flips the pause flag, so a second command resumes
                    // recording.
                    pausarGravacao = !pausarGravacao;
                }
                else if (comando == ComandoMaquinaDeEstadosModelo.Cancelar)
                {
                    // Cancel also clears the passes and goes to AguardarComando, not to the
                    // free-curve waiting state that a short stop uses.
                    pausarGravacao = false;
                    habilitarGravacao = false;

                    linhaCriacaoLinhasAb = GeoPolyLine2D.Zero;
                    linhasParalelas.Clear();

                    eventoDominioControladorVeiculo.MarcarA(identidade, Position2D.Zero, CancellationToken.None).NoSync();
                    eventoDominioControladorVeiculo.MarcarB(identidade, Position2D.Zero, CancellationToken.None).NoSync();

                    eventoDominioControladorVeiculo.LinhaAbCriada(identidade, linhaCriacaoLinhasAb, CancellationToken.None).NoSync();
                    state.CurrentState = ControladorEstado.AguardarComando;
                }
            }
        }

        #endregion Estados do Guia Paralela: Gravar Curva Livre


        #region Estados do Guia Paralela: Marcar AB Reto




        /// <summary>
        /// Clears the recorded line and passes, then publishes a zero B, the empty line and the
        /// current A. Recording flags and the state are left untouched.
        /// </summary>
        private void MarcarCurvaA(State<ControladorEstado> state)
        {
            linhaCriacaoLinhasAb = GeoPolyLine2D.Zero;
            linhasParalelas.Clear();

            eventoDominioControladorVeiculo.MarcarB(identidade, Position2D.Zero, CancellationToken.None).NoSync();
            eventoDominioControladorVeiculo.LinhaAbCriada(identidade, linhaCriacaoLinhasAb, CancellationToken.None).NoSync();
            Console.WriteLine("Marcou A: " + pontoA);
            eventoDominioControladorVeiculo.MarcarA(identidade, pontoA.Value, CancellationToken.None).NoSync();
        }

        private void MarcarLinhaB(State<ControladorEstado> state)
        {
            if (comando == ComandoMaquinaDeEstadosModelo.MarcarB)
            {
                // As with the curve, B must lie more than 10 metres from A before the
                // state advances.
                var deltaPoint = pontoA.Value.RhumbDistanceTo(pontoB.Value).Metre;
                if (deltaPoint.Value > 10)
                {
                    state.CurrentState = ControladorEstado.MarcarLinhaB;
                }
            }
            else if (comando == ComandoMaquinaDeEstadosModelo.MarcarA)
            {
                // A repeated MarcarA only republishes the current A; unlike the curve handler it
                // keeps the recorded line and passes.
                Console.WriteLine("Marcou A: " + pontoA);
                eventoDominioControladorVeiculo.MarcarA(identidade, pontoA.Value, CancellationToken.None).NoSync();
            }
            else if (comando == ComandoMaquinaDeEstadosModelo.Cancelar)
            {
                // Cancel clears the passes and line, zeroes both markers and returns to
                // AguardarComando.
                Console.WriteLine("Limpou AB's");
                linhasParalelas.Clear();
                linhaCriacaoLinhasAb = GeoPolyLine2D.Zero;

                eventoDominioControladorVeiculo.MarcarA(identidade, Position2D.Zero, CancellationToken.None).NoSync();
                eventoDominioControladorVeiculo.MarcarB(identidade, Position2D.Zero, CancellationToken.None).NoSync();

                eventoDominioControladorVeiculo.LinhaAbCriada(identidade, linhaCriacaoLinhasAb, CancellationToken.None).NoSync();
                state.CurrentState = ControladorEstado.AguardarComando;
            }
        }

        #endregion Estados do Guia Paralela: Marcar AB Reto
    }
}
