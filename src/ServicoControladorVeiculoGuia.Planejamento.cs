/*
 * Creates the first AB guidance line once planning results arrive for the active job. It queries
 * the bus for the planned curves, then checks that the implement width is positive and that the
 * vehicle is within 100 km of the first curve's start. If so, it stores that curve's endpoints and
 * sends the create-AB-line command.
 */
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos;
using Solribex.Maquina.Cadastro.DominioCapacidade.Mensagens.ModuloBase.Trabalhos.Dados;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.Alarmes;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.Indicadores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.Sensores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.TiposAplicacao;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladoresEspecificos;
using Solribex.Maquina.Mensagens.ModuloCapacidade.Trabalhos;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Mathematics.Model.Geographic;

namespace Solribex.Maquina.Controladores.Modelo.Veiculo;

public partial class ServicoControladorVeiculoGuia : ServicoControladorEspecificoVeiculo, ServicoControladorEspecifico<MetasSensorVeiculo, MetasAlarmeVeiculo, MetasIndicadorVeiculo, ParametroTipoAplicacaoVeiculo, IndicadoresVeiculo, SensoresVeiculo, ComandoVeiculo>, IDisposable
{
	public async Task ResultadoPlanejamentoRetornado(Controlador<MetasSensorVeiculo, MetasAlarmeVeiculo, MetasIndicadorVeiculo, ParametroTipoAplicacaoVeiculo, IndicadoresVeiculo, SensoresVeiculo, ComandoVeiculo> controlador)
	{
		if (this.trabalhoAtual != null && !this.primeiraLinhaAbInicializada)
		{
			// Set before any await, so a call arriving during the bus request skips this block
			// instead of creating a second line.
			this.primeiraLinhaAbInicializada = true;
			InformacaoCurvaAB informacaoPlanejamento = new() { Nome = "Linhas" };
			if (controlador.TrabalhoPorAplicacao.InformacaoPlanejamento.Data.Any())
			{
				ObterInformacaoTrabalho<InformacaoCurvaAB> query = new(controlador.DispositivoControlando.Identidade.IdentidadeDispositivo, controlador.TrabalhoPorAplicacao.InformacaoPlanejamento);
				Result<InformacaoCurvaAB, AvisosTrabalho> result = await this.bus.Send(query, CancellationToken.None).NoSync();
				// On failure the warnings are dropped and the curve list stays empty, so the check
				// below creates no line.
				if (result.TryGetValue(out InformacaoCurvaAB resultado, out AvisosTrabalho _))
				{
					foreach (ShapeCurva curva in resultado.Curvas) informacaoPlanejamento.Curvas.Add(curva);
				}
			}
			if (informacaoPlanejamento.Curvas.Count > 0 && this.larguraImplemento > 0)
			{
				GeoPolyLine2D linha = informacaoPlanejamento.Curvas[0].Curva;
				// The conversion is relative to the curve's first point, so the distance to Zero
				// is the vehicle's distance from where the line starts.
				UtmZoneRelative utmZoneRelative = new(linha[0]);
				PositionUtm2D posicaoUtmVeiculo = utmZoneRelative.ConvertGeoToUtm(controlador.StatusPosicao.Posicao);
				Metre distanciaVeiculoInicioLinha = posicaoUtmVeiculo.Distance(PositionUtm2D.Zero);
				// For example, a vehicle 150 km away falls through: the A/B points stay unchanged
				// and no command is sent.
				if (distanciaVeiculoInicioLinha < new Kilometre(100).ToMetre())
				{
					// Only the first curve is used; point A is its first vertex and point B is its
					// last.
					this.pontoA = linha[0];
					this.pontoB = linha[^1];
					this.linhaCriacaoLinhasAb = linha;
					await this.ComandoVeiculoGuiaCriarLinhaAbAlterado(this.identidade, linha, CancellationToken.None).WithSync();
				}
			}
		}
	}
}
