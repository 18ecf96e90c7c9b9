/*
 * Applies a new field boundary to the vehicle guidance controller, either by shifting the current
 * boundary sideways by half the implement width or by adopting a supplied polygon. Both paths
 * store the polygon in the shared contorno field and pass it to AlterarDadosDoTrabalho. They then
 * reload the controller through ObterParaSalvar, write the boundary area in hectares to both the
 * controller indicator and indicadorAreaContorno, save, and raise BordaduraCriada. If the
 * controller is missing or a handled error occurs, BordaduraCriadaNaoCriada is raised instead.
 * After the first load, calls use CancellationToken.None rather than the caller's token.
 */
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.Alarmes;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.Indicadores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.Sensores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.TiposAplicacao;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores.Avisos;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladoresEspecificos;
using Solribex.Mathematics.Model.Dimensions.Area;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Mathematics.Model.Geographic;
using Solribex.Mathematics.Model.Geometry.DoublePrecision;
using System;
using System.Threading.Tasks;
using Solribex.Framework.Modelo;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores;
using System.Threading;
using System.Collections.Immutable;
using Solribex.Maquina.Controladores.Modelo.Veiculo.Extensions;

namespace Solribex.Maquina.Controladores.Modelo.Veiculo
{
    public partial class ServicoControladorVeiculoGuia : ServicoControladorEspecificoVeiculo
    {

        /// <summary>
        /// Returns SemMudancas when there is no identity or any exception is caught,
        /// ControladorDesligado when the controller cannot be loaded, and Corretamente after the
        /// shifted boundary is saved and announced.
        /// </summary>
        protected async Task<DomainEvent> MudouContorno(IdentidadeDispositivoControlando identidadeDispositivoControlando, bool direitaBuffer, CancellationToken cancellationToken)
        {
            if (this.identidade == null)
                return AlteracaoRealizada.SemMudancas;

            // This load only checks that the controller exists. The instance that is changed and
            // saved comes from ObterParaSalvar further down.
            var controladorVeiculo = await servicoControlador.Repositorio.Restaurar(identidade, cancellationToken).NoSync();

            if (controladorVeiculo == null)
                return new ControladorDesligado(identidade);

            try
            {
                // The boundary line is moved by half the implement width, to the right when
                // direitaBuffer is true and to the left otherwise. For example, a width of 12
                // gives +6 m or -6 m.
                var linha = GeoUtmConversion.TranslateX(contorno.GeoPolyLine2D, direitaBuffer ? new Metre(larguraImplemento / 2) : new Metre(-larguraImplemento / 2));
                linha = linha.SimplifySeba(distanciaSimplifyMeter, deltaAngulo);
                // The contorno field is overwritten here, before the later awaits, so a failure
                // after this line still leaves the shifted polygon in place.
                this.contorno = new GeoPolygon2D(ref linha);
                await this.AlterarDadosDoTrabalho(null, contorno, CancellationToken.None).NoSync();
                var poly2d = GeoPolygon2DToPolygon2DUtm(contorno);
                // The controller is fetched again, and it can be gone by now even though the
                // earlier load succeeded.
                controladorVeiculo = await servicoControlador.Repositorio.ObterParaSalvar(identidade, CancellationToken.None).NoSync();

                if (controladorVeiculo == null)
                {
                    await eventoDominioControladorVeiculo.BordaduraCriadaNaoCriada(identidade, false, CancellationToken.None).WithSync();
                    return new ControladorDesligado(identidade);
                }

                // coloca a area do contorno. Ele é calculado a partir do poligono pois ele faz a simplificacao
                controladorVeiculo.Indicador.AreaContorno = indicadorAreaContorno = (float)new SquareMetre(poly2d.Area()).ToHectare().Value;
                // With the area from the UTM polygon, 25000 m² is stored as 2.5 hectares.
                await servicoControlador.Repositorio.Salvar(controladorVeiculo, CancellationToken.None).NoSync();
                await eventoDominioControladorVeiculo.BordaduraCriada(identidade, this.linhaCriacaoBordadura, contorno, passaInvalido: true, CancellationToken.None).NoSync();
            }
            catch (Exception)
            {
                // Every exception type ends here, emits the not-created event and is reported to
                // the caller only as SemMudancas.
                await eventoDominioControladorVeiculo.BordaduraCriadaNaoCriada(identidade, false, CancellationToken.None).WithSync();
                return AlteracaoRealizada.SemMudancas;
            }

            return AlteracaoRealizada.Corretamente;
        }


        /// <summary>
        /// Returns true once the boundary is saved and BordaduraCriada is raised, and false when
        /// the controller is missing or one of the two handled errors is thrown.
        /// </summary>
        protected async Task<bool> CriarBordadura(GeoPolygon2D? bordadura, CancellationToken cancellationToken)
        {
            try
            {
                // A null argument reuses the boundary already held in contorno, so a previous
                // MudouContorno result can be published this way.
                contorno = bordadura == null ? this.contorno : bordadura.Value;
                await this.AlterarDadosDoTrabalho(null, contorno, CancellationToken.None).NoSync();
                var poly2d = GeoPolygon2DToPolygon2DUtm(contorno);
                var controladorVeiculo = await servicoControlador.Repositorio.ObterParaSalvar(identidade, CancellationToken.None).NoSync();

                if (controladorVeiculo == null)
                {
                    await eventoDominioControladorVeiculo.BordaduraCriadaNaoCriada(identidade, false, CancellationToken.None).WithSync();
                    return false;
                }

                // coloca a area do contorno. Ele é calculado a partir do poligono pois ele faz a simplificacao
                controladorVeiculo.Indicador.AreaContorno = indicadorAreaContorno = (float)new SquareMetre(poly2d.Area()).ToHectare().Value;
                // The area is written to the entity and to the local indicadorAreaContorno field
                // before saving, so both hold the same hectare value.
                await servicoControlador.Repositorio.Salvar(controladorVeiculo, CancellationToken.None).NoSync();

                await eventoDominioControladorVeiculo.BordaduraCriada(identidade, this.linhaCriacaoBordadura, contorno, passaInvalido: true, CancellationToken.None).NoSync();

                return true;
            }
            catch (Exception erro)
            {
                // Only these two error types turn into a false result with the not-created event,
                // and any other exception is rethrown unchanged.
                if (erro is ComandoConfiguracaoTipoAplicacaoSemModelo || erro is BordaduraNaoCriadaErro)
                {
                    await eventoDominioControladorVeiculo.BordaduraCriadaNaoCriada(identidade, false, CancellationToken.None).WithSync();
                    return false;
                }
                else
                    throw;
            }
        }
    }
}
