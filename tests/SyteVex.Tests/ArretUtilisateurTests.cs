using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using SyteVex.Hub;
using SyteVex.Remote;

namespace SyteVex.Tests;

public class ArretUtilisateurTests
{
    /// <summary>
    /// Enrolls machine m1 against a hub that accepts token "j" and saves the returned credentials,
    /// so later ApiClient calls run as an enrolled agent.
    /// </summary>
    private static async Task<(HubServeur, ApiClient)> EnroleAsync()
    {
        var hub = await HubServeur.DemarrerAsync("j");
        var state = new State(NullLogger<State>.Instance, "m1");
        var api = new ApiClient(new Config(NullLogger<Config>.Instance, hub.Url), state, NullLogger<ApiClient>.Instance);
        var rep = await api.EnrollAsync(new EnrollRequest("j", "m1", "poste", null, null, null, null, null, null, null, null, null, null), default);
        state.Save(rep!.device_id, rep.agent_token);
        return (hub, api);
    }

    [Fact]
    public async Task Fin_utilisateur_deux_essais_et_lecture_de_la_garde()
    {
        var (hub, api) = await EnroleAsync();
        await using var _ = hub;
        // Un premier refus est rattrapé par le second essai.
        hub.EchecsFinUtilisateur = 1;
        var r = await api.FinUtilisateurAsync("indicateur", new[] { "s9" }, true, DateTimeOffset.UtcNow, default);
        Assert.NotNull(r);
        // 900 comes from the hub's default reply, because ReponseFinUtilisateur is only set
        // further down.
        Assert.Equal((0, 0, 900), (r.Fermees, r.DejaCloses, r.GardeSec));
        // Two requests are recorded: the refused one and its retry.
        Assert.Equal(2, hub.RecusSur("remote-sessions/fin-utilisateur").Count);

        // Deux refus : null.
        hub.EchecsFinUtilisateur = 2;
        Assert.Null(await api.FinUtilisateurAsync("tray", null, true, DateTimeOffset.UtcNow, default));

        // Garde sans décalage : lue en UTC ; garde_sec non entière : absente.
        hub.ReponseFinUtilisateur = new JsonObject { ["garde_jusqu_a"] = "2030-01-02T03:04:05", ["garde_sec"] = 3.5 };
        r = await api.FinUtilisateurAsync("tray", null, true, DateTimeOffset.UtcNow, default);
        Assert.Equal(new DateTimeOffset(2030, 1, 2, 3, 4, 5, TimeSpan.Zero), r!.GardeJusquA);
        Assert.Equal(TimeSpan.Zero, r.GardeJusquA!.Value.Offset);
        Assert.Null(r.GardeSec);
    }

    [Fact]
    public void Arrets_en_attente_persistes_jusqua_leur_accuse()
    {
        var log = NullLogger.Instance;
        // Pending entries persist on disk between runs, so leftovers from earlier runs are cleared
        // first.
        foreach (var e in RepriseFinUtilisateur.Lister(log)) RepriseFinUtilisateur.Retirer(e.Cle, log);
        // DateTimeOffset equality compares instants only, so the +1 h offset is not checked
        // against what Instant returns.
        var heure = new DateTimeOffset(2026, 12, 14, 10, 0, 0, TimeSpan.FromHours(1));
        RepriseFinUtilisateur.Deposer("indicateur", new[] { "s1", "s2" }, heure, log);
        RepriseFinUtilisateur.Deposer("tray", null, heure.AddMinutes(1), log);

        // Écrits sur disque : un redémarrage les retrouve.
        var dossier = DroitsLocaux.DossierProtege("etat", true, log)!;
        Assert.Equal(2, Directory.GetFiles(dossier, "fin-*.json").Length);
        var liste = RepriseFinUtilisateur.Lister(log);
        // The asserted order matches deposit order: indicateur, then tray one minute later.
        Assert.Equal(new[] { "indicateur", "tray" }, liste.Select(e => e.Via));
        Assert.Equal(new[] { "s1", "s2" }, liste[0].Ids);
        Assert.Equal(heure, RepriseFinUtilisateur.Instant(liste[0].Quand));

        // Un échec la garde ; l'accusé la retire.
        RepriseFinUtilisateur.NoterEchec(liste[0].Cle, log);
        Assert.Equal(1, RepriseFinUtilisateur.Lister(log)[0].Echecs);
        RepriseFinUtilisateur.Retirer(liste[0].Cle, log);
        Assert.Equal("tray", Assert.Single(RepriseFinUtilisateur.Lister(log)).Via);
        RepriseFinUtilisateur.Retirer(liste[1].Cle, log);
        Assert.Empty(Directory.GetFiles(dossier, "fin-*.json"));
    }

    [Fact]
    public async Task Garde_refuse_une_session_forcee()
    {
        var log = NullLogger.Instance;
        var echeance = GardeAccord.Armer(log, 6);
        // Armed for 6 s. The lower bound of 5 s allows for time elapsed before the check.
        Assert.InRange(echeance - DateTimeOffset.UtcNow, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(6));
        // Jamais raccourcie, prolongée par l'échéance du serveur.
        Assert.Equal(echeance, GardeAccord.Armer(log, 1));
        GardeAccord.Etendre(echeance.AddSeconds(1), log);
        Assert.Equal(echeance.AddSeconds(1), GardeAccord.Echeance());

        // GardeAccord is used through static members, so the guard armed above is the one the
        // agent's session sees.
        await using var a = await AgentLance.DemarrerAsync();
        var dev = await CommandesTests.DeviceAsync(a);
        var r = await CommandesTests.ExecuterAsync(a, dev, "start_remote_session",
            new { session_id = "g1", sdp = CommandesTests.Offre, sans_accord = true });
        // With the guard armed, even a session forced with sans_accord is refused with a "[garde]"
        // error.
        Assert.StartsWith("[garde]", r.GetProperty("error").GetString());
        // La garde s'éteint d'elle-même.
        while (GardeAccord.Echeance() is not null) await Task.Delay(200);
    }
}
