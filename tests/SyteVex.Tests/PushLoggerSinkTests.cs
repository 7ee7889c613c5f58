namespace SyteVex.Tests;

public class PushLoggerSinkTests
{
    private static LogEntry E(int i) => new("t", "Information", "c", "m" + i, null);

    [Fact]
    public void File_bornee_a_500_et_lots_de_100()
    {
        using var sink = new PushLoggerSink(new ServiceProviderVide());
        // 600 entries go into a queue bounded at 500, so the first 100 are dropped and the first
        // batch starts at m100.
        for (var i = 0; i < 600; i++) sink.Enqueue(E(i));
        var total = 0;
        List<LogEntry>? lot;
        var premier = sink.PrendreLot()!;
        Assert.Equal(100, premier.Count);
        // Les plus anciennes ont été écartées.
        Assert.Equal("m100", premier[0].message);
        total += premier.Count;
        while ((lot = sink.PrendreLot()) is not null) total += lot.Count;
        Assert.Equal(500, total);
    }

    [Fact]
    public void Lot_rendu_met_le_sink_en_attente()
    {
        using var sink = new PushLoggerSink(new ServiceProviderVide());
        sink.Enqueue(E(1));
        var lot = sink.PrendreLot()!;
        // Returning a batch starts a backoff, and Confirmer does not lift it at once.
        sink.Rendre(lot);
        // Backoff actif : rien n'est repris, même après confirmation.
        Assert.Null(sink.PrendreLot());
        sink.Confirmer();
        Assert.Null(sink.PrendreLot());
    }

    private sealed class ServiceProviderVide : IServiceProvider
    {
        public object? GetService(Type serviceType) => null;
    }
}
