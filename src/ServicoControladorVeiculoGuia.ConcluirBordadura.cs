/*
 * Finishes creating a field boundary, using either a polygon passed in or one built from the
 * traced line. The polygon is projected to UTM so its area comes out in square metres. A boundary
 * is accepted only if that area exceeds 5000 and an identity is set. An accepted boundary is
 * stored, announced as an event, written to the job data and shown in hectares.
 */
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.Alarmes;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.Indicadores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.Sensores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.TiposAplicacao;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladoresEspecificos;
using Solribex.Mathematics.Model.Geographic;
using Solribex.Mathematics.Model.Geometry.DoublePrecision;

namespace Solribex.Maquina.Controladores.Modelo.Veiculo
{
	public partial class ServicoControladorVeiculoGuia : 
		ServicoControladorEspecificoVeiculo,
		ServicoControladorEspecifico<MetasSensorVeiculo, MetasAlarmeVeiculo, MetasIndicadorVeiculo, ParametroTipoAplicacaoVeiculo, IndicadoresVeiculo, SensoresVeiculo, ComandoVeiculo>,
		IDisposable
	{
		#region Métodos

		public async Task<bool> ConcluirCriacaoBordaduraAsync(GeoPolygon2D? bordadura = null)
		{
			// When a polygon is supplied, its own polyline is reported as the creation line
			// instead of the traced one.
			GeoPolyLine2D criacaoBordadura = bordadura?.GeoPolyLine2D ?? linhaCriacaoBordadura;

			GeoPolygon2D contorno = bordadura ?? new GeoPolygon2D(linhaCriacaoBordadura);
			Polygon2D contornoUtm = GeoPolygon2DToPolygon2DUtm(contorno);
			double area = contornoUtm.Area();

			// The test is strict: exactly 5,000 m² fails, and 4,800 m² fails even with an identity
			// set.
			bool criacaoBordaduraConcluida = area > 5000 && identidade != null;

			if (criacaoBordaduraConcluida)
			{
				Controlador<MetasSensorVeiculo, MetasAlarmeVeiculo, MetasIndicadorVeiculo, ParametroTipoAplicacaoVeiculo, IndicadoresVeiculo, SensoresVeiculo, ComandoVeiculo> controlador = await servicoControlador.Repositorio.Restaurar(identidade!, CancellationToken.None).NoSync();

				// If the controller cannot be restored, the method returns false and leaves the
				// stored contour and traced line unchanged.
				if (controlador == null)
				{
					return false;
				}

				this.contorno = contorno;

				habilitarGravacao = false;
				await eventoDominioControladorVeiculo.BordaduraCriada(identidade!, criacaoBordadura, this.contorno, true, CancellationToken.None).NoSync();

				await AlterarDadosDoTrabalho(null, this.contorno, CancellationToken.None).NoSync();

				// Square metres to hectares: 52,000 m² give 5.2 ha.
				indicadorAreaContorno = (float)new Area.SquareMetre(area).ToHectare().Value;
				// The traced line is cleared only on success; a rejected attempt keeps it.
				linhaCriacaoBordadura = GeoPolyLine2D.Zero;
			}
			else
			{
				// A rejected boundary also discards any previously stored contour.
				this.contorno = GeoPolygon2D.Zero;
			}

			return criacaoBordaduraConcluida;
		}

		#endregion Métodos
	}
}
