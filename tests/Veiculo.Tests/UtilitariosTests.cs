/*
 * Tests vehicle utilities: circular and heading buffers, angle helpers, polyline simplification,
 * segment intersection and a state machine. Geographic fixtures are written as metre offsets in
 * one UTM zone and converted to geographic positions, so expected results can be stated in whole
 * metres. Each test builds its own buffers, lines or machines, and none share mutable state.
 */
using Solribex.Maquina.Controladores.Modelo.Veiculo;
using Solribex.Maquina.Controladores.Modelo.Veiculo.Extensions;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Mathematics.Model.Dimensions.PlaneAngle;
using Solribex.Mathematics.Model.Geographic;
using Ponto = Solribex.Mathematics.Model.Geometry.SinglePrecision.Point2D;

public class UtilitariosTests
{
    /// <summary>
    /// Every geographic fixture is converted through this one zone, in both directions, so metre
    /// offsets and their round trips stay consistent.
    /// </summary>
    private static readonly UtmZoneRelative Zona = new(new Position2D(-23.5, -47.5));

    private static Position2D Geo(double x, double y) => Zona.ConvertUtmToGeo(new PositionUtm2D(new Metre(x), new Metre(y)));

    // "x,y x,y ..." em metros a partir da origem.
    private static GeoPolyLine2D Linha(string pontos) =>
        new(pontos.Split(' ').Select(p => p.Split(',').Select(double.Parse).ToArray()).Select(c => Geo(c[0], c[1])));

    /// <summary>
    /// Rounds each point to whole metres so that expected strings ignore conversion noise.
    /// </summary>
    private static string Metros(GeoPolyLine2D linha) => string.Join(" ", linha.Points.Select(Zona.ConvertGeoToUtm)
        .Select(u => $"{(int)Math.Round(u.X.Value)},{(int)Math.Round(u.Y.Value)}"));

    private static CircularBuffer<int> BufferDandoVolta()
    {
        // With capacity 3, adding 1 to 5 overwrites 1 and then 2, so the oldest item no longer
        // sits at storage index 0.
        var buffer = new CircularBuffer<int>(3);
        for (int i = 1; i <= 5; i++)
            buffer.Add(i);
        return buffer; // ordem lógica 3,4,5; no armazenamento 4,5,3
    }

    [Fact]
    public void CircularBuffer_Cheio_AddSobrescreveOMaisAntigoEMantemOrdemLogica()
    {
        var buffer = BufferDandoVolta();

        Assert.Equal([3, 4, 5], buffer);
        // Indexer and ToArray are checked apart from enumeration, since each must map a logical
        // index onto the wrapped storage.
        Assert.Equal([3, 4, 5], new[] { buffer[0], buffer[1], buffer[2] });
        Assert.Equal([3, 4, 5], buffer.ToArray());
    }

    // Depois do Resize, um Add mostra a capacidade nova: com 5 cabe o 6; com 2 ficam 3,4 e o 6
    // substitui o 3; com 0 o buffer fica vazio e descarta o 6.
    [Theory]
    [InlineData(5, new[] { 3, 4, 5, 6 })]
    [InlineData(2, new[] { 4, 6 })]
    [InlineData(0, new int[0])]
    public void CircularBuffer_Resize_MantemOrdemLogicaELimitaComprimento(int tamanho, int[] esperado)
    {
        var buffer = BufferDandoVolta();

        buffer.Resize(tamanho);
        buffer.Add(6);

        Assert.Equal(esperado, buffer);
        // With capacity 5 only four items are held, so Length must report the count and not the
        // capacity.
        Assert.Equal(esperado.Length, buffer.Length);
    }

    [Fact]
    public void HeadingBuffer_MediaDe350E10_EZero_SoDosRumosGuardados()
    {
        var buffer = new HeadingBuffer(2);
        buffer.Add(new ArcDegree(90));
        // The second, still empty slot does not count as north.
        Assert.Equal(90, buffer.AverageHeading, 3);

        // Adding 10 evicts 90. A plain arithmetic mean of 350 and 10 would give 180.
        buffer.Add(new ArcDegree(350));
        buffer.Add(new ArcDegree(10));
        float media = buffer.AverageHeading;
        // An average near 0 may come out as 0 or as just under 360, so the distance to either end
        // is checked.
        Assert.True(Math.Min(media, 360 - media) < 1e-3, $"média {media}");
    }

    [Theory]
    [InlineData(0f, 1f, 0f)]
    [InlineData(1f, 0f, 90f)]
    public void VectorAngle_MedeHorarioAPartirDoNorte(float x, float y, float esperado) =>
        Assert.Equal(esperado, MathUtils.VectorAngle(x, y), 3);

    [Theory]
    [InlineData(-90, 270)]
    [InlineData(450, 90)]
    public void AbsAngle_LevaPara0a360(double angulo, double esperado) =>
        Assert.Equal(esperado, new ArcDegree(angulo).AbsAngle().Value, 3);

    /// <summary>
    /// From 350 to 10 the result is +20 and not -340; the reverse gives -20.
    /// </summary>
    [Theory]
    [InlineData(350, 10, 20)]
    [InlineData(10, 350, -20)]
    public void DeltaAngle_AtravesDoZero_DaMenorDiferencaComSinalDoSentido(double a, double b, double esperado) =>
        Assert.Equal(esperado, MathUtils.DeltaAngle(new ArcDegree(a), new ArcDegree(b)).Value, 3);

    [Fact]
    public void DeltaAngleAbs_AtravesDoZero_DaMenorDiferenca() =>
        Assert.Equal(20, new ArcDegree(350).DeltaAngleAbs(new ArcDegree(10)).Value, 3);

    [Theory]
    [InlineData(5f, true)]
    [InlineData(0f, false)]
    public void MustBeSimplified_Pontos_VerdadeiroSoComPontoForaDaTolerancia(float desvio, bool esperado)
    {
        // The third point lies `desvio` metres off the line from (0,0) to (100,0), so 5 exceeds
        // the tolerance of 1 and 0 does not.
        Ponto[] pontos = [new(0, 0), new(30, 0), new(60, desvio), new(100, 0)];

        Assert.Equal(esperado, MathUtils.MustBeSimplified(pontos, 1f));
    }

    [Theory]
    [InlineData(1f, true)]
    [InlineData(10f, false)]
    public void MustBeSimplified_Posicoes_ComparaDesvioEmMetrosComATolerancia(float tolerancia, bool esperado)
    {
        // The middle position is 5 m off a straight 100 m line, so a tolerance of 1 m flags it and
        // 10 m does not.
        Position2D[] posicoes = [Geo(0, 0), Geo(50, 5), Geo(100, 0)];

        Assert.Equal(esperado, MathUtils.MustBeSimplified(posicoes, tolerancia));
    }

    [Fact]
    public void GetLineIntersection_SegmentosQueSeCruzam_DevolveOPontoDoCruzamento()
    {
        // The vertical segment runs from y -20 to 60 and crosses the horizontal one at (30,0).
        bool cruza = MathUtils.GetLineIntersection(new GeoEdge2D(Geo(0, 0), Geo(100, 0)), new GeoEdge2D(Geo(30, -20), Geo(30, 60)), out var posicao);

        Assert.True(cruza);
        var utm = Zona.ConvertGeoToUtm(posicao);
        // The 0.5 m margin absorbs the geo-to-UTM round trip.
        Assert.Equal(30, utm.X.Value, 0.5);
        Assert.Equal(0, utm.Y.Value, 0.5);
    }

    [Fact]
    public void GetLineIntersection_SegmentosQueNaoSeAlcancam_DevolveFalso() =>
        Assert.False(MathUtils.GetLineIntersection(new GeoEdge2D(Geo(0, 0), Geo(100, 0)), new GeoEdge2D(Geo(30, 10), Geo(30, 60)), out _));

    [Theory]
    // Ponto a menos da tolerância do último mantido sai.
    [InlineData("0,0 0,10 0,11 10,10 10,20", 2, "0,0 0,10 10,10 10,20")]
    // O último ponto fica, mesmo a menos da tolerância do último mantido.
    [InlineData("0,0 0,10 10,10 10,20 10,21", 2, "0,0 0,10 10,10 10,21")]
    // Pontos da reta saem, mas o canto onde a reta acaba fica.
    [InlineData("0,0 0,20 0,40 0,60 20,60 40,60 60,60", 0.5, "0,0 0,60 60,60")]
    // Com 3 pontos ou menos a linha volta igual, mesmo com um ponto próximo.
    [InlineData("0,0 0,1 0,10", 2, "0,0 0,1 0,10")]
    public void SimplifySeba_RemovePontosRedundantesEMantemCantos(string entrada, double tolerancia, string esperado) =>
        Assert.Equal(esperado, Metros(Linha(entrada).SimplifySeba(new Metre(tolerancia), new ArcDegree(100))));

    private enum Fase { A, B }

    /// <summary>
    /// Each callback appends to the log so that call order can be observed; only A's update can
    /// change CurrentState to B.
    /// </summary>
    private static StateMachine<Fase> Maquina(List<string> log, bool aMuda) => new(
        new StateNode<Fase>(Fase.A, s => log.Add("entra A"), s => { log.Add("atualiza A"); if (aMuda) s.CurrentState = Fase.B; }, s => log.Add("sai A")),
        new StateNode<Fase>(Fase.B, s => log.Add("entra B"), s => log.Add("atualiza B"), s => log.Add("sai B")));

    [Fact]
    public void StateMachine_Construcao_ExecutaEntryDoEstadoInicial()
    {
        var log = new List<string>();

        Maquina(log, aMuda: false);

        Assert.Equal(["entra A"], log);
    }

    [Theory]
    [InlineData(true, "atualiza A, sai A, entra B")]
    [InlineData(false, "atualiza A")]
    public void StateMachine_Update_SoTrocandoDeEstadoExecutaExitEEntry(bool aMuda, string esperado)
    {
        var log = new List<string>();
        var maquina = Maquina(log, aMuda);
        // Clearing removes the entry logged during construction, so only what Update does is
        // compared.
        log.Clear();

        maquina.Update();

        // When the state changes, the old state's exit runs before the new state's entry, and B's
        // update is not called in the same Update.
        Assert.Equal(esperado, string.Join(", ", log));
    }
}
