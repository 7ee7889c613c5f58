using Microsoft.Extensions.Logging.Abstractions;

namespace SyteVex.Tests;

public class ConfigStateTests
{
    [Fact]
    public void Config_lit_les_variables_et_ignore_un_intervalle_illisible()
    {
        // Padding and the trailing slash are trimmed. The values "0" and "abc" both leave their
        // interval null.
        Environment.SetEnvironmentVariable("PELNETRA_SERVER_URL", " https://hub.example/ ");
        Environment.SetEnvironmentVariable("PELNETRA_HEARTBEAT_SEC", "0");
        Environment.SetEnvironmentVariable("PELNETRA_METRICS_SEC", "abc");
        Environment.SetEnvironmentVariable("PELNETRA_INVENTORY_SEC", "120");
        try
        {
            var c = new Config(NullLogger<Config>.Instance);
            Assert.Equal("https://hub.example", c.ServerUrl);
            Assert.Null(c.HeartbeatSec);
            Assert.Null(c.MetricsSec);
            Assert.Equal(120, c.InventorySec);
            // UPS targets default to an empty string, not null.
            Assert.Equal("", c.UpsTargets);
        }
        finally
        {
            // Cleared even on failure, because the process environment is shared with the other
            // tests.
            foreach (var v in new[] { "SERVER_URL", "HEARTBEAT_SEC", "METRICS_SEC", "INVENTORY_SEC" })
                Environment.SetEnvironmentVariable("PELNETRA_" + v, null);
        }
    }

    /// <summary>
    /// Each case breaks one rule: plain http, a path, user info, a query, a key containing a space,
    /// or an empty key.
    /// </summary>
    [Theory]
    [InlineData("http://rt.example", "cle")]
    [InlineData("https://rt.example/chemin", "cle")]
    [InlineData("https://u:p@rt.example", "cle")]
    [InlineData("https://rt.example?x=1", "cle")]
    [InlineData("https://rt.example", "cle avec espace")]
    [InlineData("https://rt.example", "")]
    public void Cible_de_reveil_invalide_refusee(string url, string cle)
    {
        var s = new State(NullLogger<State>.Instance, "m1");
        Assert.False(s.SetRealtime(url, cle));
        Assert.Null(s.CibleReveil);
    }

    [Fact]
    public void Cible_de_reveil_valide_gardee_une_fois()
    {
        var s = new State(NullLogger<State>.Instance, "m1");
        Assert.True(s.SetRealtime(" https://rt.example/ ", "cle"));
        Assert.Equal(new State.CibleRealtime("https://rt.example", "cle"), s.CibleReveil);
        // A second identical call returns false even though the target is valid.
        Assert.False(s.SetRealtime("https://rt.example", "cle"));
    }

    [Fact]
    public void Save_en_diagnostic_enrole_sans_jeton_tray()
    {
        var s = new State(NullLogger<State>.Instance, "m1");
        Assert.False(s.IsEnrolled);
        s.Save("dev-1", "jeton");
        Assert.True(s.IsEnrolled);
        Assert.Equal("m1", s.MachineId);
        // Mode diagnostic : le jeton tray n'est jamais accepté.
        Assert.False(s.SetTrayToken(new string('a', 64)));
        Assert.Null(s.TrayToken);
    }
}
