/*
 * Sends vehicle controller requests to one of three injected services, chosen by the
 * controller-type identity. Criar hands back the matching service itself, typed as the base
 * factory's generic service. Each command method makes the same two checks: the application
 * identity must be the vehicle one, then Valor is cast to IdentidadeTipoControladorVeiculo and
 * switched on. A match awaits the chosen service's command and returns its DomainEvent; a failed
 * check returns ControladorNaoEncontrado carrying the incoming identity. The only state is three
 * readonly references set once in the constructor, so calls need no particular order.
 */
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladores.Avisos;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.Alarmes;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.Indicadores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.Sensores;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.TiposAplicacao;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.TiposControlador;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.TiposControlador.Dados;
using Solribex.Framework.Modelo;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Mathematics.Model.Geographic;
using Solribex.Maquina.Controladores.Modelo.AgregadoControladoresEspecificos;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloBase.TiposAplicacao;
using Solribex.Maquina.Controladores.Modelo.Veiculo.Enum;

namespace Solribex.Maquina.Controladores.Modelo.Veiculo
{
    /// <summary>
    /// Closes the generic base factory over the vehicle sensor, alarm, indicator, parameter,
    /// command and model types, so every service it hands out works with vehicle data only.
    /// </summary>
    public sealed class ServicoControladorEspecificoVeiculoFabrica : ServicoControladorEspecificoFabrica<
        MetasSensorVeiculo,
        MetasAlarmeVeiculo,
        MetasIndicadorVeiculo,
        ParametroTipoAplicacaoVeiculo,
        IndicadoresVeiculo,
        SensoresVeiculo,
        ComandoVeiculo>
    {
        /// <summary>
        /// Target for identities whose Valor casts to VEICULO_NENHUM; Criar returns it directly and
        /// each command method forwards to it.
        /// </summary>
        private readonly ServicoControladorVeiculoNenhum servicoControladorVeiculoNenhum;
        /// <summary>
        /// Target for identities whose Valor casts to VEICULO_GUIA, used the same way as the field
        /// above.
        /// </summary>
        private readonly ServicoControladorVeiculoGuia servicoControladorVeiculoGuia;
        /// <summary>
        /// Target for identities whose Valor casts to VEICULO_PILOTO, used the same way as the two
        /// fields above.
        /// </summary>
        private readonly ServicoControladorVeiculoPiloto servicoControladorVeiculoPiloto;
        /// <summary>
        /// Stores the three services as given. Callers must pass non-null instances: Criar returns
        /// them without a check, and the command methods call them without a check.
        /// </summary>
        public ServicoControladorEspecificoVeiculoFabrica(
            ServicoControladorVeiculoNenhum servicoControladorVeiculoNenhum,
            ServicoControladorVeiculoGuia servicoControladorVeiculoGuia,
            ServicoControladorVeiculoPiloto servicoControladorVeiculoPiloto)
        {
            this.servicoControladorVeiculoNenhum = servicoControladorVeiculoNenhum;
            this.servicoControladorVeiculoGuia = servicoControladorVeiculoGuia;
            this.servicoControladorVeiculoPiloto = servicoControladorVeiculoPiloto;
        }

        /// <summary>
        /// Gets its result with no lookup table and no allocation, only the two checks. For
        /// example, an identity with the vehicle application and a Valor that casts to VEICULO_GUIA
        /// returns servicoControladorVeiculoGuia, the same instance on every call. Any other
        /// identity gives null, so callers must handle a null result.
        /// </summary>
        public override ServicoControladorEspecifico<
            MetasSensorVeiculo,
            MetasAlarmeVeiculo,
            MetasIndicadorVeiculo,
            ParametroTipoAplicacaoVeiculo,
            IndicadoresVeiculo,
            SensoresVeiculo,
            ComandoVeiculo>? Criar(IdentidadeTipoControlador identidade)
        {
            // The application is checked before the cast because Valor is read only as a vehicle
            // enum value. Without this check, a number from another application's numbering that
            // happened to match a vehicle member would pick a vehicle service.
            if (identidade.IdentidadeTipoAplicacao != FabricaIdentidadeTipoAplicacao.Veiculo)
                return null;
            // A C# enum cast does not validate the number, so a Valor outside the three named
            // members does not throw here. It reaches the default branch instead.
            switch ((IdentidadeTipoControladorVeiculo)identidade.Valor)
            {
                case IdentidadeTipoControladorVeiculo.VEICULO_NENHUM:
                    return servicoControladorVeiculoNenhum;

                case IdentidadeTipoControladorVeiculo.VEICULO_GUIA:
                    return servicoControladorVeiculoGuia;

                case IdentidadeTipoControladorVeiculo.VEICULO_PILOTO:
                    return servicoControladorVeiculoPiloto;

                // An unknown vehicle controller type gives the same null as a non-vehicle
                // application, so the caller cannot tell the two cases apart from the result.
                default:
                    return null;
            }
        }

        /// <summary>
        /// Forwards a flag position to the service picked by the controller type inside the device
        /// identity. All three services, VEICULO_NENHUM included, are called through a method named
        /// ComandoVeiculoGuiaCriarBandeiraAlterado, and the position and token go through
        /// unchanged.
        /// </summary>
        public override async Task<DomainEvent> ComandoCriarBandeiraAlterado(IdentidadeDispositivoControlando identidade,Position2D posicaoBandeira, CancellationToken cancellationToken)
        {
            // A wrong application gives a ControladorNaoEncontrado event instead of an exception.
            // Nothing is awaited on this path, so the task completes at once.
            if (identidade.IdentidadeTipoControlador.IdentidadeTipoAplicacao != FabricaIdentidadeTipoAplicacao.Veiculo)
                return new ControladorNaoEncontrado(identidade);

            // The switch is the same as in Criar, but here the controller type is read from the
            // nested IdentidadeTipoControlador of the device identity.
            switch ((IdentidadeTipoControladorVeiculo)identidade.IdentidadeTipoControlador.Valor)
            {
                case IdentidadeTipoControladorVeiculo.VEICULO_NENHUM:
                    return await servicoControladorVeiculoNenhum.ComandoVeiculoGuiaCriarBandeiraAlterado(identidade, posicaoBandeira, cancellationToken).NoSync();
                case IdentidadeTipoControladorVeiculo.VEICULO_GUIA:
                    return await servicoControladorVeiculoGuia.ComandoVeiculoGuiaCriarBandeiraAlterado(identidade, posicaoBandeira, cancellationToken).NoSync();
                case IdentidadeTipoControladorVeiculo.VEICULO_PILOTO:
                    return await servicoControladorVeiculoPiloto.ComandoVeiculoGuiaCriarBandeiraAlterado(identidade, posicaoBandeira, cancellationToken).NoSync();
                default:
                    // Numbers that match none of the three members end here, with the same event
                    // as a wrong application.
                    return new ControladorNaoEncontrado(identidade);
            }
        }
        /// <summary>
        /// Keeps the method name as the base declares it and forwards to each service's
        /// ComandoVeiculoGuiaMostrarUltimaBandeiraAlterado. The flag position is passed through
        /// with no validation in this class.
        /// </summary>
        public override async Task<DomainEvent> ComandoMotrarUltimaBandeiraAlterado(IdentidadeDispositivoControlando identidade, Position2D posicaoBandeira, CancellationToken cancellationToken)
        {
            if (identidade.IdentidadeTipoControlador.IdentidadeTipoAplicacao != FabricaIdentidadeTipoAplicacao.Veiculo)
                return new ControladorNaoEncontrado(identidade);

            switch ((IdentidadeTipoControladorVeiculo)identidade.IdentidadeTipoControlador.Valor)
            {
                case IdentidadeTipoControladorVeiculo.VEICULO_NENHUM:
                    return await servicoControladorVeiculoNenhum.ComandoVeiculoGuiaMostrarUltimaBandeiraAlterado(identidade, posicaoBandeira, cancellationToken).NoSync();
                case IdentidadeTipoControladorVeiculo.VEICULO_GUIA:
                    return await servicoControladorVeiculoGuia.ComandoVeiculoGuiaMostrarUltimaBandeiraAlterado(identidade, posicaoBandeira, cancellationToken).NoSync();
                case IdentidadeTipoControladorVeiculo.VEICULO_PILOTO:
                    return await servicoControladorVeiculoPiloto.ComandoVeiculoGuiaMostrarUltimaBandeiraAlterado(identidade, posicaoBandeira, cancellationToken).NoSync();
                default:
                    return new ControladorNaoEncontrado(identidade);
            }
        }

        /// <summary>
        /// Forwards the reference polyline to the selected service as received; this method does
        /// not check whether linhaAb is empty.
        /// </summary>
        public override async Task<DomainEvent> ComandoCriarLinhaAbAlterado(IdentidadeDispositivoControlando identidade, GeoPolyLine2D linhaAb, CancellationToken cancellationToken)
        {
            if (identidade.IdentidadeTipoControlador.IdentidadeTipoAplicacao != FabricaIdentidadeTipoAplicacao.Veiculo)
                return new ControladorNaoEncontrado(identidade);

            switch ((IdentidadeTipoControladorVeiculo)identidade.IdentidadeTipoControlador.Valor)
            {
                case IdentidadeTipoControladorVeiculo.VEICULO_NENHUM:
                    return await servicoControladorVeiculoNenhum.ComandoVeiculoGuiaCriarLinhaAbAlterado(identidade, linhaAb, cancellationToken).NoSync();
                case IdentidadeTipoControladorVeiculo.VEICULO_GUIA:
                    return await servicoControladorVeiculoGuia.ComandoVeiculoGuiaCriarLinhaAbAlterado(identidade, linhaAb, cancellationToken).NoSync();
                case IdentidadeTipoControladorVeiculo.VEICULO_PILOTO:
                    return await servicoControladorVeiculoPiloto.ComandoVeiculoGuiaCriarLinhaAbAlterado(identidade, linhaAb, cancellationToken).NoSync();
                default:
                    return new ControladorNaoEncontrado(identidade);
            }
        }

        /// <summary>
        /// The two flags and the nullable polygon go to the service without being read here. Any
        /// rule about how criando, pausa and a null bordadura combine is left to the selected
        /// service.
        /// </summary>
        public override async Task<DomainEvent> ComandoCriarBordaduraAlterado(IdentidadeDispositivoControlando identidade,bool criando, bool pausa, GeoPolygon2D? bordadura, CancellationToken cancellationToken)
        {
            if (identidade.IdentidadeTipoControlador.IdentidadeTipoAplicacao != FabricaIdentidadeTipoAplicacao.Veiculo)
                return new ControladorNaoEncontrado(identidade);
            switch ((IdentidadeTipoControladorVeiculo)identidade.IdentidadeTipoControlador.Valor)
            {
                case IdentidadeTipoControladorVeiculo.VEICULO_NENHUM:
                    return await servicoControladorVeiculoNenhum.ComandoVeiculoGuiaCriarBordaduraAlterado(identidade, criando, pausa, bordadura, cancellationToken).NoSync();
                case IdentidadeTipoControladorVeiculo.VEICULO_GUIA:
                    return await servicoControladorVeiculoGuia.ComandoVeiculoGuiaCriarBordaduraAlterado(identidade, criando, pausa, bordadura, cancellationToken).NoSync();
                case IdentidadeTipoControladorVeiculo.VEICULO_PILOTO:
                    return await servicoControladorVeiculoPiloto.ComandoVeiculoGuiaCriarBordaduraAlterado(identidade, criando, pausa, bordadura, cancellationToken).NoSync();
                default:
                    return new ControladorNaoEncontrado(identidade);
            }
        }
        /// <summary>
        /// Collection&lt;GeoPolyLine2D&gt; is a reference type, so the selected service gets the
        /// caller's own collection object. Changes the service makes to it can be seen by the
        /// caller, and an empty collection is forwarded like any other.
        /// </summary>
        public override async Task<DomainEvent> ComandoVeiculoImportarLinhasAlterado(IdentidadeDispositivoControlando identidade, Collection<GeoPolyLine2D> linhasGuia, bool salvarInfoPlanejamento, CancellationToken cancellationToken)
        {
            if (identidade.IdentidadeTipoControlador.IdentidadeTipoAplicacao != FabricaIdentidadeTipoAplicacao.Veiculo)
                return new ControladorNaoEncontrado(identidade);
            switch ((IdentidadeTipoControladorVeiculo)identidade.IdentidadeTipoControlador.Valor)
            {   
                case IdentidadeTipoControladorVeiculo.VEICULO_NENHUM:
                    return await servicoControladorVeiculoNenhum.ComandoVeiculoImportarLinhasAlterado(identidade, linhasGuia, salvarInfoPlanejamento, cancellationToken).NoSync();
                case IdentidadeTipoControladorVeiculo.VEICULO_GUIA:
                    return await servicoControladorVeiculoGuia.ComandoVeiculoImportarLinhasAlterado(identidade, linhasGuia, salvarInfoPlanejamento, cancellationToken).NoSync();
                case IdentidadeTipoControladorVeiculo.VEICULO_PILOTO:
                    return await servicoControladorVeiculoPiloto.ComandoVeiculoImportarLinhasAlterado(identidade, linhasGuia, salvarInfoPlanejamento, cancellationToken).NoSync();
                default:
                    return new ControladorNaoEncontrado(identidade);
            }
        }

        /// <summary>
        /// Declared without override, so callers need a reference typed as this sealed class to
        /// reach it. The realignment direction and the reference line are forwarded together to the
        /// service's ComandoVeiculoRealinharAlterado.
        /// </summary>
        public async Task<DomainEvent> ComandoRealinharAlterado(IdentidadeDispositivoControlando identidade, DirecaoDeRealinhamentoModelo direcaoDeRealinhamentoModelo, GeoPolyLine2D linhaReferencia, CancellationToken cancellationToken)
        {
            // Same application check as the other commands: a non-vehicle identity gets
            // ControladorNaoEncontrado before any service is touched.
            if (identidade.IdentidadeTipoControlador.IdentidadeTipoAplicacao != FabricaIdentidadeTipoAplicacao.Veiculo)
                return new ControladorNaoEncontrado(identidade);
            switch ((IdentidadeTipoControladorVeiculo)identidade.IdentidadeTipoControlador.Valor)
            {
                case IdentidadeTipoControladorVeiculo.VEICULO_NENHUM:
                    return await servicoControladorVeiculoNenhum.ComandoVeiculoRealinharAlterado(identidade, direcaoDeRealinhamentoModelo, linhaReferencia, cancellationToken).NoSync();
                case IdentidadeTipoControladorVeiculo.VEICULO_GUIA:
                    return await servicoControladorVeiculoGuia.ComandoVeiculoRealinharAlterado(identidade, direcaoDeRealinhamentoModelo,linhaReferencia, cancellationToken).NoSync();
                case IdentidadeTipoControladorVeiculo.VEICULO_PILOTO:
                    return await servicoControladorVeiculoPiloto.ComandoVeiculoRealinharAlterado(identidade, direcaoDeRealinhamentoModelo,linhaReferencia, cancellationToken).NoSync();
                default:
                    return new ControladorNaoEncontrado(identidade);
            }
        }

        /// <summary>
        /// The single boolean sets the maneuver side; it is passed through untouched, and the
        /// selected service's event is returned as-is.
        /// </summary>
        public override async Task<DomainEvent> ComandoManobraAlterado(IdentidadeDispositivoControlando identidade, bool direita, CancellationToken cancellationToken)
        {
            if (identidade.IdentidadeTipoControlador.IdentidadeTipoAplicacao != FabricaIdentidadeTipoAplicacao.Veiculo)
                return new ControladorNaoEncontrado(identidade);
            switch ((IdentidadeTipoControladorVeiculo)identidade.IdentidadeTipoControlador.Valor)
            {
                case IdentidadeTipoControladorVeiculo.VEICULO_NENHUM:
                    return await servicoControladorVeiculoNenhum.ComandoVeiculoManobraAlterado(identidade, direita, cancellationToken).NoSync();
                case IdentidadeTipoControladorVeiculo.VEICULO_GUIA:
                    return await servicoControladorVeiculoGuia.ComandoVeiculoManobraAlterado(identidade, direita, cancellationToken).NoSync();
                case IdentidadeTipoControladorVeiculo.VEICULO_PILOTO:
                    return await servicoControladorVeiculoPiloto.ComandoVeiculoManobraAlterado(identidade, direita, cancellationToken).NoSync();
                default:
                    return new ControladorNaoEncontrado(identidade);
            }
        }
        /// <summary>
        /// nomeDaLinha is neither trimmed nor checked for null or empty here. What a missing name
        /// means is up to the selected service.
        /// </summary>
        public override async Task<DomainEvent> ComandoVeiculoApagarLinhaGuardadaAlterado(IdentidadeDispositivoControlando identidade, string nomeDaLinha, CancellationToken cancellationToken)
        {
            if (identidade.IdentidadeTipoControlador.IdentidadeTipoAplicacao != FabricaIdentidadeTipoAplicacao.Veiculo)
                return new ControladorNaoEncontrado(identidade);
            switch ((IdentidadeTipoControladorVeiculo)identidade.IdentidadeTipoControlador.Valor)
            {
                case IdentidadeTipoControladorVeiculo.VEICULO_NENHUM:
                    return await servicoControladorVeiculoNenhum.ComandoVeiculoApagarLinhaGuardadaAlterado(identidade, nomeDaLinha, cancellationToken).NoSync();
                case IdentidadeTipoControladorVeiculo.VEICULO_GUIA:
                    return await servicoControladorVeiculoGuia.ComandoVeiculoApagarLinhaGuardadaAlterado(identidade, nomeDaLinha, cancellationToken).NoSync();
                case IdentidadeTipoControladorVeiculo.VEICULO_PILOTO:
                    return await servicoControladorVeiculoPiloto.ComandoVeiculoApagarLinhaGuardadaAlterado(identidade, nomeDaLinha, cancellationToken).NoSync();
                default:
                    return new ControladorNaoEncontrado(identidade);
            }
        }

        /// <summary>
        /// Also declared without override, so it too needs a reference typed as this class. The
        /// state-machine command model goes unchanged to the service's
        /// ComandoVeiculoComandoMaquinaDeEstadosAlterado.
        /// </summary>
        public async Task<DomainEvent> ComandoVeiculoComandoMaquinaDeEstadosAlterado(IdentidadeDispositivoControlando identidade, ComandoMaquinaDeEstadosModelo comandoMaquinaDeEstadosModelo, CancellationToken cancellationToken)
        {
            // A non-vehicle identity short-circuits here in the same way as in every other
            // command.
            if (identidade.IdentidadeTipoControlador.IdentidadeTipoAplicacao != FabricaIdentidadeTipoAplicacao.Veiculo)
                return new ControladorNaoEncontrado(identidade);
            switch ((IdentidadeTipoControladorVeiculo)identidade.IdentidadeTipoControlador.Valor)
            {
                case IdentidadeTipoControladorVeiculo.VEICULO_NENHUM:
                    return await servicoControladorVeiculoNenhum.ComandoVeiculoComandoMaquinaDeEstadosAlterado(identidade, comandoMaquinaDeEstadosModelo, cancellationToken).NoSync();
                case IdentidadeTipoControladorVeiculo.VEICULO_GUIA:
                    return await servicoControladorVeiculoGuia.ComandoVeiculoComandoMaquinaDeEstadosAlterado(identidade, comandoMaquinaDeEstadosModelo, cancellationToken).NoSync();
                case IdentidadeTipoControladorVeiculo.VEICULO_PILOTO:
                    return await servicoControladorVeiculoPiloto.ComandoVeiculoComandoMaquinaDeEstadosAlterado(identidade, comandoMaquinaDeEstadosModelo, cancellationToken).NoSync();
                default:
                    return new ControladorNaoEncontrado(identidade);
            }
        }

        /// <summary>
        /// direitaBuffer selects the buffer side and is forwarded as received; this class keeps no
        /// record of which side was last chosen.
        /// </summary>
        public override async Task<DomainEvent> ComandoVeiculoTrocarBufferAlterado(IdentidadeDispositivoControlando identidade, bool direitaBuffer, CancellationToken cancellationToken)
        {
            if (identidade.IdentidadeTipoControlador.IdentidadeTipoAplicacao != FabricaIdentidadeTipoAplicacao.Veiculo)
                return new ControladorNaoEncontrado(identidade);
            switch ((IdentidadeTipoControladorVeiculo)identidade.IdentidadeTipoControlador.Valor)
            {
                case IdentidadeTipoControladorVeiculo.VEICULO_NENHUM:
                    return await servicoControladorVeiculoNenhum.ComandoVeiculoTrocarBufferAlterado(identidade, direitaBuffer, cancellationToken).NoSync();
                case IdentidadeTipoControladorVeiculo.VEICULO_GUIA:
                    return await servicoControladorVeiculoGuia.ComandoVeiculoTrocarBufferAlterado(identidade, direitaBuffer, cancellationToken).NoSync();
                case IdentidadeTipoControladorVeiculo.VEICULO_PILOTO:
                    return await servicoControladorVeiculoPiloto.ComandoVeiculoTrocarBufferAlterado(identidade, direitaBuffer, cancellationToken).NoSync();
                default:
                    return new ControladorNaoEncontrado(identidade);
            }
        }
        /// <summary>
        /// The border offset in Metre is forwarded without a range or sign check. For example, a
        /// zero or negative offset reaches the service exactly as given.
        /// </summary>
        public override async Task<DomainEvent> ComandoVeiculoIniciarBordaduraAlterado(IdentidadeDispositivoControlando identidade, Metre deslocamentoBordadura, CancellationToken cancellationToken)
        {
            // Same rule as everywhere in this class: a wrong application returns
            // ControladorNaoEncontrado without calling any service.
            if (identidade.IdentidadeTipoControlador.IdentidadeTipoAplicacao != FabricaIdentidadeTipoAplicacao.Veiculo)
                return new ControladorNaoEncontrado(identidade);
            switch ((IdentidadeTipoControladorVeiculo)identidade.IdentidadeTipoControlador.Valor)
            {
                case IdentidadeTipoControladorVeiculo.VEICULO_NENHUM:
                    return await servicoControladorVeiculoNenhum.ComandoVeiculoIniciarBordaduraAlterado(identidade, deslocamentoBordadura, cancellationToken).NoSync();
                case IdentidadeTipoControladorVeiculo.VEICULO_GUIA:
                    return await servicoControladorVeiculoGuia.ComandoVeiculoIniciarBordaduraAlterado(identidade, deslocamentoBordadura, cancellationToken).NoSync();
                case IdentidadeTipoControladorVeiculo.VEICULO_PILOTO:
                    return await servicoControladorVeiculoPiloto.ComandoVeiculoIniciarBordaduraAlterado(identidade, deslocamentoBordadura, cancellationToken).NoSync();
                default:
                    return new ControladorNaoEncontrado(identidade);
            }
        }
    }
}
