/*
 * Drives the vehicle module from a text scenario. Each line that is not empty and doesn't start
 * with # is split into words, and its first word picks the step: a Hospedeiro method, a factory
 * command, a Bus event or an in-memory module call. Under the guidance service the timer gets time
 * to tick after each step. The controller's sensors and non-null indicators are printed whenever
 * they differ from the last print. A malformed step is reported and skipped; any other exception
 * is reported and makes the exit code 1; a missing or nonexistent file gives 2.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Exemplo;
using Solribex.Maquina.Controladores.Modelo.Veiculo;
using Solribex.Maquina.Controladores.Modelo.Veiculo.Enum;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicao.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicao.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicaoPreciso.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicaoPreciso.Eventos;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.DispositivosControlando;
using Solribex.Maquina.Cadastro.DominioControlador.Mensagens.ModuloVeiculo.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDeTrabalho.Dados;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Mathematics.Model.Dimensions.Speed;
using Solribex.Mathematics.Model.Geographic;

// Runs a scenario file through the vehicle module as the host runtime would: one step per line.
if (args.Length != 1 || !File.Exists(args[0]))
{
    Console.Error.WriteLine("uso: dotnet run --project example -- <arquivo de cenário>");
    // Exit code 2 is only for the file argument; 1 is kept for steps that failed.
    return 2;
}

// Used for every number parse and indicator format, so "1.5" reads the same whatever the machine's
// culture.
var invariante = CultureInfo.InvariantCulture;
// Console.WriteLine is the report sink, so module events and spoken or macro messages print
// between the step lines. The using declaration disposes the host when the top-level code ends.
using var hospedeiro = new Hospedeiro(Console.WriteLine);
// Starts empty, which is also what EstadoGuardado returns before a device exists, so no state is
// printed until then.
var ultimoEstado = "";
// Set only by unexpected exceptions; malformed steps leave it false.
var falhou = false;
var numeroLinha = 0;

// Read lazily, one line at a time.
foreach (var linha in File.ReadLines(args[0]))
{
    // Counted before the skip checks, so reported numbers match the file's lines, blanks and
    // comments included.
    numeroLinha++;
    // Split only on spaces, with repeats collapsed; a tab stays inside a word.
    var partes = linha.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (partes.Length == 0 || partes[0].StartsWith('#'))
        continue;

    Console.WriteLine($"> {linha.Trim()}");
    try
    {
        await Executar(partes);
        // Position steps already let the guidance timer tick; so does every other step.
        if (hospedeiro.Servico is ServicoControladorVeiculoGuia && partes[0] is not ("posicao" or "percorrer"))
            await Hospedeiro.AguardarTimer();
        var estado = await EstadoGuardado();
        // Printed only on change, and the printed state becomes the new comparison base.
        if (estado != ultimoEstado)
            Console.WriteLine(ultimoEstado = estado);
    }
    catch (PassoMalformado erro)
    {
        // Not a failure: the run goes on and the exit code is unaffected.
        Console.WriteLine($"linha {numeroLinha}: passo malformado ({erro.Message})");
    }
    catch (Exception erro)
    {
        // The whole exception, stack included, is printed.
        Console.WriteLine($"linha {numeroLinha}: erro: {erro}");
        falhou = true;
    }
}

return falhou ? 1 : 0;

async Task Executar(string[] argumentos)
{
    var p = new Argumentos(argumentos);
    var identidade = hospedeiro.Identidade!;
    var ct = CancellationToken.None;
    var fabrica = hospedeiro.Fabrica;
    switch (p[0])
    {
        case "dispositivo":
            // dispositivo <tipo> [largura] [simples]. "simples" anywhere picks the plain sensor.
            // As the third word, though, it would be parsed as the width, so it follows a width,
            // as in "dispositivo 1 0 simples".
            await hospedeiro.IniciarDispositivo((int)Numero(p[1]), p.Length > 2 ? Numero(p[2]) : 0, !p.Contains("simples"));
            Console.WriteLine($"servico: {hospedeiro.Servico?.GetType().Name ?? "nenhum"}");
            break;
        case "posicao":
            // posicao <lat> <lon> <rumo> <km/h>.
            await hospedeiro.Mover(new Position2D(Numero(p[1]), Numero(p[2])), Numero(p[3]), Numero(p[4]));
            break;
        case "percorrer":
            // percorrer <rumo em graus> <distância m> <passo m> <km/h>: positions every passo metres.
            var rumo = Numero(p[1]) * Math.PI / 180;
            // Every position is offset from this stored start, not from the previous step.
            var inicio = (await hospedeiro.Controlador()).StatusPosicao.Posicao;
            var zona = new UtmZoneRelative(inicio);
            // Example: "percorrer 90 10 2.5 8" gives d = 2.5, 5, 7.5 and 10. That is four moves
            // whose first coordinate is d and second about 0. The 1e-9 keeps the last step when
            // rounding puts the sum of steps just above the distance.
            for (var d = Numero(p[3]); d <= Numero(p[2]) + 1e-9; d += Numero(p[3]))
                await hospedeiro.Mover(zona.ConvertUtmToGeo(new PositionUtm2D(new Metre(d * Math.Sin(rumo)), new Metre(d * Math.Cos(rumo)))), Numero(p[1]), Numero(p[4]));
            break;
        case "comando":
            // comando <name>, matched against ComandoMaquinaDeEstadosModelo.
            Resultado(await fabrica.ComandoVeiculoComandoMaquinaDeEstadosAlterado(identidade, Nome<ComandoMaquinaDeEstadosModelo>(p[1]), ct));
            break;
        case "linhaab":
            Resultado(await fabrica.ComandoCriarLinhaAbAlterado(identidade, Linha(p[1..]), ct));
            break;
        case "bordadura":
            // bordadura <sim|nao> <sim|nao> [points]: with no points, the polygon is null.
            GeoPolygon2D? poligono = p.Length > 3 ? new GeoPolygon2D(Linha(p[3..])) : null;
            Resultado(await fabrica.ComandoCriarBordaduraAlterado(identidade, Sim(p[1]), Sim(p[2]), poligono, ct));
            break;
        case "importar":
            // importar <salvar sim|nao> [pontos | pontos ...]: lines separated by |, none for an empty import.
            var linhas = p.Length < 3 ? [] : string.Join(' ', p[2..]).Split('|').Select(l => Linha(l.Split(' ', StringSplitOptions.RemoveEmptyEntries))).ToList();
            Resultado(await fabrica.ComandoVeiculoImportarLinhasAlterado(identidade, new Collection<GeoPolyLine2D>(linhas), Sim(p[1]), ct));
            break;
        case "apagar":
            // apagar <name>: the words after the step are rejoined with single spaces, so a name
            // may contain spaces.
            Resultado(await fabrica.ComandoVeiculoApagarLinhaGuardadaAlterado(identidade, string.Join(' ', p[1..]), ct));
            break;
        case "bandeira":
            // bandeira <lat> <lon> [outro]: "outro" asks for another device than the one started.
            var dono = p.Contains("outro") ? identidade with { IdentidadeDispositivo = new("outro") } : identidade;
            Resultado(await fabrica.ComandoCriarBandeiraAlterado(dono, new Position2D(Numero(p[1]), Numero(p[2])), ct));
            break;
        case "ultimabandeira":
            Resultado(await fabrica.ComandoMotrarUltimaBandeiraAlterado(identidade, new Position2D(Numero(p[1]), Numero(p[2])), ct));
            break;
        case "realinhar":
            // realinhar <direction> [points]: with no points, a zero line is sent.
            Resultado(await fabrica.ComandoRealinharAlterado(identidade, Nome<DirecaoDeRealinhamentoModelo>(p[1]), p.Length > 2 ? Linha(p[2..]) : GeoPolyLine2D.Zero, ct));
            // Prints the offset of the last configuration the sensors module received, or nothing
            // when there is none.
            Console.WriteLine($"sensor configurado: {hospedeiro.Sensores.UltimaConfiguracao?.Deslocamento}");
            break;
        case "buffer":
            // buffer and manobra take direita (true) or esquerda (false).
            Resultado(await fabrica.ComandoVeiculoTrocarBufferAlterado(identidade, Lado(p[1]), ct));
            break;
        case "manobra":
            Resultado(await fabrica.ComandoManobraAlterado(identidade, Lado(p[1]), ct));
            break;
        case "iniciarbordadura":
            Resultado(await fabrica.ComandoVeiculoIniciarBordaduraAlterado(identidade, new Metre(Numero(p[1])), ct));
            break;
        case "planejamento":
            // planejamento <points>: the job's planning becomes this single curve.
            await hospedeiro.AlterarPlanejamento(Linha(p[1..]));
            break;
        case "status":
            // Any word other than ligado or desligado makes the step malformed.
            await hospedeiro.TrocarStatus(p[1] switch { "ligado" => true, "desligado" => false, _ => throw new PassoMalformado($"'{p[1]}' não é ligado/desligado") });
            break;
        case "sensor":
            // sensor <componente> <km/h> [preciso]: a status event from a position sensor.
            var componente = new IdentidadeComponente(p[1]);
            var velocidade = new KilometrePerHour(Numero(p[2]));
            // "preciso" anywhere among the words picks the precise sensor's event type.
            if (p.Contains("preciso"))
                await hospedeiro.Bus.Publish(new StatusSensorPosicaoPrecisoAlterado(componente, new StatusSensorPosicaoPreciso(velocidade)), ct);
            else
                await hospedeiro.Bus.Publish(new StatusSensorPosicaoAlterado(componente, new StatusSensorPosicao(velocidade)), ct);
            break;
        case "parametros":
            // parametros Nome=valor ...: the device record gets new parameters.
            var registro = await RepositorioDispositivoControlandoVeiculo.Obter(hospedeiro.Bus, identidade.IdentidadeDispositivo, identidade, ct);
            registro.TryGetValue(out var dispositivo, out _);
            // Example: "parametros LarguraImplemento=6" gives one value named LarguraImplemento
            // with 6.
            dispositivo!.Parametros.SubstituirValores(p[1..].Select(v => v.Split('=')).Select(v => new ValorParametro(v[0], Numero(v[1]))), false);
            await RepositorioDispositivoControlandoVeiculo.Alterar(hospedeiro.Bus, identidade.IdentidadeDispositivo, dispositivo, ct);
            Console.WriteLine($"parametros do controlador: {(await hospedeiro.Controlador()).DispositivoControlando.Parametros}");
            break;
        case "sessao":
            // sessao Nome=valor ...: a past work session of the job, read when a device starts.
            hospedeiro.Trabalhos.AdicionarSessao(Hospedeiro.TrabalhoPorAplicacao, new SessaoDeTrabalho(new ColecaoValorIndicador(
                [.. p[1..].Select(v => v.Split('=')).Select(v => new ValorIndicador(v[0], (float)Numero(v[^1])))])));
            break;
        case "finalizar":
            await hospedeiro.Finalizar();
            break;
        default:
            throw new PassoMalformado($"passo desconhecido '{p[0]}'");
    }
}

void Resultado(object resultado) => Console.WriteLine($"resultado: {resultado}");

// "1e3" gives 1000, while "1,5" is rejected because the invariant culture uses a point.
double Numero(string texto) => double.TryParse(texto, NumberStyles.Float, invariante, out var numero) ? numero : throw new PassoMalformado($"'{texto}' não é um número");

// TryParse also accepts numeric strings, so IsDefined is what rejects a number with no named
// value. Names must match in case.
T Nome<T>(string texto) where T : struct, Enum => Enum.TryParse<T>(texto, out var valor) && Enum.IsDefined(valor) ? valor : throw new PassoMalformado($"'{texto}' não é um {typeof(T).Name}");

bool Sim(string texto) => texto switch { "sim" => true, "nao" => false, _ => throw new PassoMalformado($"'{texto}' não é sim/nao") };

bool Lado(string texto) => texto switch { "direita" => true, "esquerda" => false, _ => throw new PassoMalformado($"'{texto}' não é direita/esquerda") };

// Points as lat,lon separated by spaces.
GeoPolyLine2D Linha(string[] pontos) => new([.. pontos.Select(t => t.Split(',')).Select(c => c.Length == 2 ? new Position2D(Numero(c[0]), Numero(c[1])) : throw new PassoMalformado($"'{string.Join(',', c)}' não é lat,lon"))]);

async Task<string> EstadoGuardado()
{
    if (hospedeiro.Identidade == null)
        return "";
    var controlador = await hospedeiro.Controlador();
    // Reflects over the indicator's public properties and keeps those whose value is not null.
    // "0.##" applies only to IFormattable values, so 3.14159 prints 3.14 and 2 prints 2.
    var indicadores = controlador.Indicador.GetType().GetProperties()
        .Where(i => i.GetValue(controlador.Indicador) != null)
        .Select(i => string.Create(invariante, $"{i.Name}={i.GetValue(controlador.Indicador):0.##}"));
    return $"sensores: {controlador.Sensores} | indicadores: {string.Join(", ", indicadores)}";
}

/// <summary>A step that cannot be read: reported with its line number, and the run goes on.</summary>
sealed class PassoMalformado(string mensagem) : Exception(mensagem);

/// <summary>A step's words; a missing one makes the step malformed.</summary>
sealed class Argumentos(string[] palavras)
{
    public int Length => palavras.Length;
    /// <summary>
    /// A missing word throws PassoMalformado, so "posicao 1 2" is reported as malformed instead of
    /// failing the run.
    /// </summary>
    public string this[int indice] => indice < palavras.Length ? palavras[indice] : throw new PassoMalformado($"falta o argumento {indice}");
    /// <summary>
    /// Ranges are not checked here. A range starting at Length gives an empty array; one starting
    /// past it throws an ordinary exception.
    /// </summary>
    public string[] this[Range intervalo] => palavras[intervalo];
    public bool Contains(string palavra) => palavras.Contains(palavra);
}
