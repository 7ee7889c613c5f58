using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SyteVex.Hub;

namespace SyteVex.Tests;

public class MiseAJourTests
{
    private static UpdateChecker Verificateur(HubServeur hub, ILogger<UpdateChecker>? log = null)
        => new(new Config(NullLogger<Config>.Instance, hub.Url), new State(NullLogger<State>.Instance, "m1"), log ?? NullLogger<UpdateChecker>.Instance);

    /// <summary>Garde les messages écrits, pour voir jusqu'où un cycle de mise à jour est allé.</summary>
    private sealed class Journal : ILogger<UpdateChecker>
    {
        public List<string> Messages { get; } = new();
        public IDisposable? BeginScope<T>(T etat) where T : notnull => null;
        public bool IsEnabled(LogLevel niveau) => true;
        public void Log<T>(LogLevel niveau, EventId id, T etat, Exception? ex, Func<T, Exception?, string> format) => Messages.Add(format(etat, ex));
    }

    [Fact]
    public async Task Fichier_new_en_attente_repris_seulement_a_coup_sur()
    {
        await using var hub = await HubServeur.DemarrerAsync("j");
        var maj = Verificateur(hub);
        var nouveau = Process.GetCurrentProcess().MainModule!.FileName + ".new";
        var binaire = "binaire 2.0"u8.ToArray();
        try
        {
            // Vide : supprimé sans même interroger le serveur.
            File.WriteAllBytes(nouveau, Array.Empty<byte>());
            Assert.False(await maj.ResumePendingUpdateIfAnyAsync(default));
            Assert.False(File.Exists(nouveau));
            Assert.Empty(hub.ControlesVersion);

            // Empreinte différente de la release servie : supprimé.
            hub.Publier("2.0.0", binaire);
            File.WriteAllBytes(nouveau, "autre contenu"u8.ToArray());
            Assert.False(await maj.ResumePendingUpdateIfAnyAsync(default));
            Assert.False(File.Exists(nouveau));

            // Conforme mais identique à la version installée, même écrite autrement : supprimé.
            foreach (var version in new[] { "1.0.0", "1.0" })
            {
                hub.Publier(version, binaire);
                File.WriteAllBytes(nouveau, binaire);
                Assert.False(await maj.ResumePendingUpdateIfAnyAsync(default));
                Assert.False(File.Exists(nouveau));
            }

            // Sans empreinte de référence : conservé pour le cycle normal.
            hub.Publier("2.0.0", binaire, checksum: "");
            File.WriteAllBytes(nouveau, binaire);
            Assert.False(await maj.ResumePendingUpdateIfAnyAsync(default));
            Assert.True(File.Exists(nouveau));
        }
        finally { File.Delete(nouveau); }
    }

    [Fact]
    public async Task Version_servie_non_plus_recente_ou_sonde_PowerShell_refusee_rien_nest_telecharge()
    {
        await using var hub = await HubServeur.DemarrerAsync("j");
        var journal = new Journal();
        var maj = Verificateur(hub, journal);
        var binaire = "binaire"u8.ToArray();
        hub.Publier("1.0.0", binaire);
        Assert.False(await maj.CheckAndUpdateAsync(default));
        // Plus ancienne sans retour arrière autorisé.
        hub.Publier("0.9.0", binaire);
        Assert.False(await maj.CheckAndUpdateAsync(default));
        // Retour arrière autorisé vers la même version autrement écrite : ce n'en est pas un.
        hub.Publier("1.0", binaire, allowDowngrade: true);
        Assert.False(await maj.CheckAndUpdateAsync(default));
        Assert.DoesNotContain(journal.Messages, m => m.StartsWith("Retour arrière"));
        // Plus récente : la sonde PowerShell refuse ici, avant tout téléchargement.
        hub.Publier("1.10.0", binaire);
        Assert.False(await maj.CheckAndUpdateAsync(default));
        Assert.Equal(0, hub.Telechargements);
        Assert.False(maj.DerniereVerificationEnEchec);
        Assert.Contains(hub.ControlesVersion, q => q.Contains("current=1.0.0"));
    }

    [Fact]
    public async Task Agent_controle_la_version_au_demarrage()
    {
        await using var a = await AgentLance.DemarrerAsync();
        await a.AttendreAsync("heartbeat");
        var fin = DateTime.UtcNow.AddSeconds(10);
        while (a.Hub.ControlesVersion.IsEmpty && DateTime.UtcNow < fin) await Task.Delay(100);
        Assert.Contains(a.Hub.ControlesVersion, q => q.Contains("device=dev-"));
    }
}
