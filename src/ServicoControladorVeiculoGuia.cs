using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Framework.Modelo;
using Solribex.Mathematics.Infraestrutura.Spatials;
using Solribex.Mathematics.Model.Geographic;
using Solribex.Mathematics.Model.Location;
using Solribex.Mathematics.Model.TimeDate;
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos;
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos.Dados;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.Alarmes;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.Direcionamento;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.Indicadores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.Sensores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.ServicoNotificador;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.ServicoNotificador.Notificacoes;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.TrabalhosPorAplicacao;
using Solribex.Maquina.Mensagens.ModuloCapacidade.Trabalhos.Dados;
using Solribex.Maquina.Mensagens.ModuloCapacidade.TrabalhosPorAplicacao;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores.Avisos;
using Solribex.Maquina.Controladores.Modelo.AgregadoTiposAplicacao;
using Solribex.Maquina.Controladores.Modelo.Veiculo.AgregadoVeiculo;
using Solribex.Maquina.Controladores.Modelo.Interface;
using Solribex.Maquina.Controladores.Modelo.ServicoNotificador;

namespace Solribex.Maquina.Controladores.Modelo.Veiculo;

public partial class ServicoControladorVeiculoGuia : ServicoControladorEspecificoVeiculo
{
    public async Task<DomainEvent> ComandoVeiculoImportarLinhasAlterado(IdentidadeDispositivoControlando? identidadeDispositivoControlando, Collection<GeoPolyLine2D> linhasGuia, bool salvarInfoPlanejamento, CancellationToken cancellationToken)
    {
        if (identidade == null || linhasGuia == null)
            return AlteracaoRealizada.SemMudancas;


        var controlador = await servicoControlador.Repositorio.Restaurar(identidade, cancellationToken).NoSync();


        if (controlador == null)
            return new ControladorDesligado(identidade);

        linhasParalelas.Clear();
        linhasParalelas = new LinkedList<GeoPolyLine2D>(linhasGuia);

        // The index must be rebuilt from the new list before any selection call, or the selection
        // would search the old lines.
        CreateLinhasParalelasIndexKdTree();

        // All-zero tuple used as the "nothing selected" marker. If the settled selection equals
        // it, nothing is saved or announced.
        var selecao = Tuple.Create(0, 0, 0f, false);
        var currentIndexLinhaASeguir = SelecaoLinhaParalelaAtual(controlador);

        Tuple<int, int, float, bool> lastIndexLinhaASeguir;
        int selectedLineIndex;

        // Repeat the selection, feeding back the index just chosen, until two passes return the
        // same tuple. Each pass may move to another line once the previous choice is known, so a
        // single pass can stop short of a stable choice.
        do
        {
            selectedLineIndex = currentIndexLinhaASeguir.Item1;

            lastIndexLinhaASeguir = currentIndexLinhaASeguir;

            currentIndexLinhaASeguir = SelecaoLinhaParalelaAtual(controlador, selectedLineIndex);
        } while (!Equals(currentIndexLinhaASeguir, lastIndexLinhaASeguir));


        // The settled index becomes both the current line and the zero reference for later line
        // offsets.
        currentSelectedLineIndex = selectedLineIndex;
        zeroLineIndex = selectedLineIndex;

        // Item3 is also zero here, so a real selection at index 0 with distance 0 and a false flag
        // is treated as no selection.
        if (Equals(currentIndexLinhaASeguir, selecao))
            return AlteracaoRealizada.SemMudancas;


        // The restored controller is only read. A separate copy is fetched for saving so the write
        // starts from the stored state.
        controlador = await servicoControlador.Repositorio.ObterParaSalvar(identidade, cancellationToken).NoSync();

        if (controlador == null)
            return AlteracaoRealizada.SemMudancas;

        controlador.Sensores.DistanciaLinha = currentIndexLinhaASeguir.Item3;

        await servicoControlador.Repositorio.Salvar(controlador, cancellationToken).NoSync();

        // Announce only after the distance is saved, so listeners see lines that match the stored
        // distance. The selected index is passed for both index arguments.
        await eventoDominioControladorVeiculo.LinhasGuiaCriadas(identidade, linhasParalelas,
            currentIndexLinhaASeguir.Item1, currentIndexLinhaASeguir.Item1, true, cancellationToken).NoSync();

        // Marks the current lines as imported rather than created, and the import has already
        // taken effect even if saving the planning data below is skipped or fails.
        linhasGuiaCriadas = false;
        linhasPatternImportadas = true;

        if (!salvarInfoPlanejamento)
            return AlteracaoRealizada.Corretamente;

        var curvasObtidas = linhasGuia.Select(x => new ShapeCurva(x)).ToArray();

        // The label carries the local import time, so repeated imports get distinct names.
        var informacaoCurvaAB = new InformacaoCurvaAB(curvasObtidas, $"Curvas Importadas, {CoarseSolribexEpochDateTime.Now.ToLocalDateTime()}");

        var consulta = new ObterInformacaoSerializada<InformacaoCurvaAB>(identidade.IdentidadeDispositivo, informacaoCurvaAB);

        var resultado = await bus.Send(consulta, cancellationToken).NoSync();

        // If serialization fails, the import is still reported as done; only the planning data is
        // left unchanged.
        if (resultado.TryGetValue(out var informacaoSerializada, out var avisosTrabalho))
        {
            controlador = await servicoControlador.Repositorio.ObterParaSalvar(identidade, cancellationToken).NoSync();

            if (controlador == null)
                return new ControladorNaoEncontrado(identidadeDispositivoControlando);

            controlador.AlterarInformacaoPlanejamento(informacaoSerializada);

            await servicoControlador.Repositorio.Salvar(controlador, cancellationToken).NoSync();

            // Pushes the updated planning data out after the controller holding it has been saved.
            await RepositorioTrabalhoPorAplicacaoVeiculo.Alterar(bus, controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.TrabalhoPorAplicacao, cancellationToken).NoSync();
        }

        return AlteracaoRealizada.Corretamente;
    }

    /// <summary>
    /// Accepts the command and reports success without changing any state.
    /// </summary>
    public Task<DomainEvent> ComandoVeiculoManobraAlterado(IdentidadeDispositivoControlando? identidadeDispositivoControlando, bool direita, CancellationToken cancellationToken)
    {
        return AlteracaoRealizada.Corretamente.ToTask();
    }

    public async Task<DomainEvent> ComandoVeiculoApagarLinhaGuardadaAlterado(IdentidadeDispositivoControlando? identidadeDispositivoControlando, string nomeDaLinha, CancellationToken cancellationToken)
    {
        if (identidade == null)
            return AlteracaoRealizada.SemMudancas;

        var controlador = await servicoControlador.Repositorio.Restaurar(identidade, cancellationToken).NoSync();

        if (controlador == null)
            return new ControladorDesligado(identidade);

        // Start from an empty set. If there is no stored planning data, nothing is loaded and the
        // result is no change.
        var curvasSalvas = new InformacaoCurvaAB();

        if (controlador.TrabalhoPorAplicacao.InformacaoPlanejamento.Data.Any())
        {
            var consultaTrabalho = new ObterInformacaoTrabalho<InformacaoCurvaAB>(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.TrabalhoPorAplicacao.InformacaoPlanejamento);
            var resultadoTrabalho = await bus.Send(consultaTrabalho, cancellationToken).NoSync();

            if (resultadoTrabalho.TryGetValue(out var informacaoTrabalhoObtida, out var avisosTrabalho))
            {
                // Copy the stored curves so the whole set, not just the hidden one, is serialized
                // back.
                foreach (var curva in informacaoTrabalhoObtida.Curvas)
                    curvasSalvas.Curvas.Add(curva);

                for (var i = 0; i < curvasSalvas.Curvas.Count; i++)
                {
                    var curvasSalvasCurva = curvasSalvas.Curvas[i];

                    // Names are compared exactly, case included. Only the first curve with a
                    // matching name is hidden, because the loop returns after handling it.
                    if (curvasSalvasCurva.Nome != nomeDaLinha)
                        continue;

                    // The curve is hidden rather than removed, so it stays in the saved data.
                    curvasSalvas.Curvas[i].IsVisible = false;

                    var consulta = new ObterInformacaoSerializada<InformacaoCurvaAB>(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, curvasSalvas);

                    var resultado = await bus.Send(consulta, cancellationToken).NoSync();

                    // A serialization failure ends the search, and the method reports no change.
                    if (!resultado.TryGetValue(out var informacaoSerializada, out avisosTrabalho))
                        break;

                    controlador = await servicoControlador.Repositorio.ObterParaSalvar(identidade, cancellationToken).NoSync();

                    if (controlador == null)
                        return new ControladorDesligado(identidade);

                    controlador.AlterarInformacaoPlanejamento(informacaoSerializada);

                    await servicoControlador.Repositorio.Salvar(controlador, cancellationToken).NoSync();

                    await RepositorioTrabalhoPorAplicacaoVeiculo.Alterar(bus, controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.TrabalhoPorAplicacao, cancellationToken).NoSync();

                    // Saved lines are announced with the full set, hidden curve included, after
                    // storage is updated.
                    await eventoDominioControladorVeiculo.LinhasAbSalvas(identidade, curvasSalvas, cancellationToken).NoSync();

                    return AlteracaoRealizada.Corretamente;
                }

                return AlteracaoRealizada.SemMudancas;
            }

            return AlteracaoRealizada.SemMudancas;
        }

        return AlteracaoRealizada.SemMudancas;
    }

    /// <summary>
    /// Runs on a timer thread with no caller token, so the alarm check cannot be cancelled from
    /// here.
    /// </summary>
    private void TimerCallBack(object? state)
    {
        CheckAlarmes(CancellationToken.None);
    }
}
