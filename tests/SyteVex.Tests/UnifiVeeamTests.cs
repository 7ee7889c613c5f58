using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using SyteVex.Hub;
using SyteVex.Inventory;

namespace SyteVex.Tests;

/// <summary>
/// Covers the UniFi and Veeam collectors both as driven by the agent's heartbeat config and when
/// called directly against the hub.
/// </summary>
public class UnifiVeeamTests
{
    // Deux appareils au format du contrôleur classique, un au format de l'API Integration, un sans MAC.
    private const string Appareils = """
        [ { "mac": "f4:e2:c6:00:00:01", "_id": "d1", "hostname": "usw-baie", "state": 1, "num_sta": 14, "version": "7.1.66",
            "upgradable": true, "upgrade_to_firmware": "7.1.68" },
          { "mac": "f4:e2:c6:00:00:02", "_id": "d2", "name": "U6-Lite", "state": 0 },
          { "macAddress": "f4:e2:c6:00:00:03", "id": "i3", "name": "UDM", "state": "ONLINE", "ipAddress": "10.0.0.1",
            "firmwareVersion": "4.0.6", "clientsCount": 3 },
          { "name": "sans mac" } ]
        """;

    /// <summary>
    /// Seeds the JSON the hub will then serve at chemin; a failed seed fails the test here rather
    /// than later in an assertion.
    /// </summary>
    private static async Task Donner(HubServeur hub, string chemin, string json)
    {
        using var http = new HttpClient();
        (await http.PostAsync(hub.Url + "/stand-in/" + chemin, new StringContent(json, Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();
    }

    private static readonly UnifiLocalCollector Unifi = new(NullLogger<UnifiLocalCollector>.Instance);
    private static readonly VeeamLocalCollector Veeam = new(NullLogger<VeeamLocalCollector>.Instance);

    [Fact]
    public async Task UniFi_configure_par_le_heartbeat_interroge_et_poste()
    {
        await using var a = await AgentLance.DemarrerAsync(new() { ["PELNETRA_METRICS_SEC"] = "1" }, hub =>
            hub.ReponseHeartbeat["unifi"] = new JsonObject
            {
                ["controller_url"] = hub.Url + "/unifi-os", ["mode"] = "api-key", ["site"] = "default",
                ["verify_tls"] = true, ["api_key"] = HubServeur.UnifiCle,
            });
        await Donner(a.Hub, "unifi/devices", Appareils);
        // The data is seeded only after the agent starts, so an early post can list no devices;
        // wait for one that has some.
        var u = await a.AttendreAsync("unifi-local", c => c.GetProperty("devices").GetArrayLength() > 0);
        Assert.True(u.GetProperty("ok").GetBoolean());
        // Three, not four: the entry with no MAC in either form is dropped.
        Assert.Equal(3, u.GetProperty("devices").GetArrayLength());
    }

    [Fact]
    public async Task Veeam_configure_par_le_heartbeat_interroge_et_poste()
    {
        await using var a = await AgentLance.DemarrerAsync(new() { ["PELNETRA_METRICS_SEC"] = "1" }, hub =>
            hub.ReponseHeartbeat["veeam"] = new JsonObject { ["base_url"] = hub.Url + "/veeam", ["api_key"] = HubServeur.VeeamCle, ["verify_tls"] = true });
        await Donner(a.Hub, "veeam/organizations/companies", """[ { "instanceUid": "c1", "name": "Client A" } ]""");
        await Donner(a.Hub, "veeam/infrastructure/backupServers/jobs", """[ { "instanceUid": "j1", "name": "Serveurs" } ]""");
        // Jobs are seeded after startup, and polls without them report failure, so wait for the
        // first successful post.
        var v = await a.AttendreAsync("veeam-local", c => c.GetProperty("ok").GetBoolean());
        Assert.Equal("j1", v.GetProperty("jobs")[0].GetProperty("job_uid").GetString());
        Assert.Equal("c1", v.GetProperty("companies")[0].GetProperty("company_uid").GetString());
    }

    [Fact]
    public async Task UniFi_login_classique_cookies_et_refus()
    {
        await using var hub = await HubServeur.DemarrerAsync("j");
        await Donner(hub, "unifi/devices", Appareils);
        UnifiLocalCollector.UnifiConfig Cfg(string? mdp) => new(hub.Url + "/unifi/", "legacy", "", false, "", HubServeur.UnifiUtilisateur, mdp);
        var r = await Unifi.PollAsync(Cfg(HubServeur.UnifiMotDePasse), default);
        Assert.True(r.Ok, r.Error);
        // Legacy mode reads only the "mac" key, so the "macAddress" entry and the MAC-less one are
        // left out.
        Assert.Equal(new[] { "d1", "d2" }, r.Devices.Select(d => d.id));
        var d1 = r.Devices[0];
        // Numeric state 1 maps to "connected", num_sta gives the client count, and
        // upgrade_to_firmware gives the target version.
        Assert.Equal(("usw-baie", "connected", 14, true, "7.1.68", "7.1.66"),
            (d1.name, d1.state, d1.num_clients, d1.upgradable, d1.firmware_target, d1.firmware));
        Assert.Equal(("U6-Lite", "offline"), (r.Devices[1].name, r.Devices[1].state));
        Assert.Equal("Login refusé (HTTP 400)", (await Unifi.PollAsync(Cfg("faux"), default)).Error);
        // A null password is rejected before any request, with its own message.
        Assert.Equal("Identifiants manquants (mode legacy)", (await Unifi.PollAsync(Cfg(null), default)).Error);
    }

    [Fact]
    public async Task UniFi_cle_API_integration_et_refus()
    {
        await using var hub = await HubServeur.DemarrerAsync("j");
        await Donner(hub, "unifi/devices", Appareils);
        UnifiLocalCollector.UnifiConfig Cfg(string cle) => new(hub.Url + "/unifi-os", "api-key", "Default", true, cle, null, null);
        var r = await Unifi.PollAsync(Cfg(HubServeur.UnifiCle), default);
        Assert.True(r.Ok, r.Error);
        // Both "mac" and "macAddress" entries count here; only the MAC-less one is dropped.
        Assert.Equal(3, r.Devices.Count);
        var d3 = r.Devices[2];
        Assert.Equal(("i3", "ONLINE", "10.0.0.1", "4.0.6", 3), (d3.id, d3.state, d3.ip, d3.firmware, d3.num_clients));
        // Un état numérique (format classique) n'est pas lu par l'API Integration.
        Assert.Null(r.Devices[0].state);
        Assert.Equal("Clé API refusée (401/403)", (await Unifi.PollAsync(Cfg("mauvaise"), default)).Error);
        // A whitespace-only key counts as missing.
        Assert.Equal("Clé API manquante (mode Integration)", (await Unifi.PollAsync(Cfg(" "), default)).Error);
        // Un site configuré absent du contrôleur est une erreur, pas un repli sur le premier site.
        Assert.Equal("Site « Siege » introuvable sur le contrôleur",
            (await Unifi.PollAsync(new(hub.Url + "/unifi-os", "api-key", "Siege", true, HubServeur.UnifiCle, null, null), default)).Error);
    }

    [Fact]
    public async Task Veeam_listes_obligatoires_refusees_et_optionnelles_notees_dans_Diag()
    {
        await using var hub = await HubServeur.DemarrerAsync("j");
        var cfg = new VeeamLocalCollector.VeeamConfig(hub.Url + "/veeam/", HubServeur.VeeamCle, true);
        await Donner(hub, "veeam/organizations/companies", """[ { "instanceUid": "c1", "name": "Client A" }, { "name": "sans uid" } ]""");
        // Sans jobs : échec, les sociétés déjà lues sont gardées.
        var r = await Veeam.PollAsync(cfg, default);
        Assert.False(r.Ok);
        // Jobs are mandatory: a 404 there fails the whole poll.
        Assert.StartsWith("HTTP 404 sur /api/v3/infrastructure/backupServers/jobs", r.Error);
        // Two companies were seeded, but the one without instanceUid is dropped.
        Assert.Single(r.Companies);

        await Donner(hub, "veeam/infrastructure/backupServers/jobs",
            """[ { "instanceUid": "j1", "jobType": "Backup", "mappedOrganizationUid": "c1", "lastResult": "Failed", "processedObjects": 4 } ]""");
        await Donner(hub, "veeam/infrastructure/repositories", """[ { "instanceUid": "r1", "capacity": 1000, "freeSpace": 400 } ]""");
        await Donner(hub, "veeam/protectedWorkloads/virtualMachines", """[ { "instanceUid": "w1", "vmName": "SRV-AD" } ]""");
        r = await Veeam.PollAsync(cfg, default);
        Assert.True(r.Ok, r.Error);
        var j = Assert.Single(r.Jobs);
        // workloads comes from processedObjects.
        Assert.Equal(("Backup", "c1", "Failed", 4), (j.type, j.company_uid, j.last_result, j.workloads));
        var depot = Assert.Single(r.Repositories);
        Assert.Equal((1000L, 400L), (depot.capacity_bytes, depot.free_bytes));
        var w = Assert.Single(r.Workloads);
        // Type comes from the endpoint that listed the workload, not from the payload.
        Assert.Equal(("SRV-AD", "VirtualMachine", true), (w.name, w.type, w.is_protected));
        Assert.Empty(r.Servers);
        // Dépôts : premier chemin en 404, le second répond, le troisième n'est pas essayé.
        Assert.Contains("repos[/infrastructure/backupServers/repositories]=HTTP 404", r.Diag);
        Assert.Contains("repos[/infrastructure/repositories]=ok", r.Diag);
        Assert.DoesNotContain("backupInfrastructure", r.Diag);
        Assert.Contains("wl[VirtualMachine]=ok; wl[Computer]=HTTP 404", r.Diag);
        Assert.Contains("servers=HTTP 404", r.Diag);
        // Au-delà d'une page de 500 : la suite est lue aussi.
        await Donner(hub, "veeam/infrastructure/backupServers/jobs", "[" + string.Join(",", Enumerable.Range(0, 501).Select(i => $"{{\"instanceUid\":\"j{i}\"}}")) + "]");
        Assert.Equal(501, (await Veeam.PollAsync(cfg, default)).Jobs.Count);

        r = await Veeam.PollAsync(cfg with { ApiKey = "mauvaise" }, default);
        // The bad key is refused on the first list requested, companies.
        Assert.StartsWith("Clé API refusée (HTTP 401) sur /api/v3/organizations/companies", r.Error);
    }
}
