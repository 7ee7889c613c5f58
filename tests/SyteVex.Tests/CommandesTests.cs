using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using SyteVex.Hub;
using SyteVex.Remote;

namespace SyteVex.Tests;

public class CommandesTests
{
    /// <summary>
    /// A recvonly offer with an H264 video section (payload 96) and a data channel section, bundled
    /// together. The answer must carry both m-lines.
    /// </summary>
    internal const string Offre = "v=0\r\no=- 4611731400430051336 2 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\na=group:BUNDLE 0 1\r\n"
        + "m=video 9 UDP/TLS/RTP/SAVPF 96\r\nc=IN IP4 0.0.0.0\r\na=mid:0\r\na=recvonly\r\na=rtcp-mux\r\n"
        + "a=ice-ufrag:abcd\r\na=ice-pwd:abcdefghijklmnopqrstuvwx\r\na=fingerprint:sha-256 AA:BB:CC:DD:EE:FF:00:11:22:33:44:55:66:77:88:99:AA:BB:CC:DD:EE:FF:00:11:22:33:44:55:66:77:88:99\r\n"
        + "a=setup:actpass\r\na=rtpmap:96 H264/90000\r\na=fmtp:96 profile-level-id=42e01f;packetization-mode=1\r\n"
        + "m=application 9 UDP/DTLS/SCTP webrtc-datachannel\r\nc=IN IP4 0.0.0.0\r\na=mid:1\r\n"
        + "a=ice-ufrag:abcd\r\na=ice-pwd:abcdefghijklmnopqrstuvwx\r\na=fingerprint:sha-256 AA:BB:CC:DD:EE:FF:00:11:22:33:44:55:66:77:88:99:AA:BB:CC:DD:EE:FF:00:11:22:33:44:55:66:77:88:99\r\n"
        + "a=setup:actpass\r\na=sctp-port:5000\r\n";

    /// <summary>
    /// Returns "" when the awaited heartbeat body is not a JSON object. Otherwise it takes
    /// device_id from the first recorded heartbeat.
    /// </summary>
    internal static async Task<string> DeviceAsync(AgentLance a)
        => (await a.AttendreAsync("heartbeat")).ValueKind == JsonValueKind.Object ? a.Hub.RecusSur("heartbeat")[0].device_id! : "";

    /// <summary>Met la commande en file au hub et attend son résultat posté par l'agent.</summary>
    internal static async Task<JsonElement> ExecuterAsync(AgentLance a, string device, string type, object? parametres = null, int secondes = 20)
    {
        // A null parameters argument is queued as null, not as an empty object.
        var id = a.Hub.AjouterCommande(device, type, parametres is null ? null : JsonSerializer.SerializeToNode(parametres));
        var fin = DateTime.UtcNow.AddSeconds(secondes);
        // Polls every 100 ms until the deadline, then throws TimeoutException naming the command
        // type.
        while (DateTime.UtcNow < fin)
        {
            if (a.Hub.Resultat(id) is { } r) return r;
            await Task.Delay(100);
        }
        throw new TimeoutException($"Pas de résultat pour {type}");
    }

    [Fact]
    public async Task Fichiers_deposes_relus_et_listes()
    {
        // The folder "sous" does not exist yet, so a successful upload_file also has to create it.
        var dossier = Directory.CreateTempSubdirectory().FullName;
        await using var a = await AgentLance.DemarrerAsync();
        var dev = await DeviceAsync(a);
        var chemin = Path.Combine(dossier, "sous", "note.txt");

        var depot = await ExecuterAsync(a, dev, "upload_file", new { path = chemin, content = Convert.ToBase64String("bonjour"u8.ToArray()) });
        Assert.True(depot.GetProperty("success").GetBoolean());
        var lu = await ExecuterAsync(a, dev, "download_file", new { path = chemin });
        Assert.Equal("bonjour", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(lu.GetProperty("output").GetString()!)));
        var liste = JsonDocument.Parse((await ExecuterAsync(a, dev, "list_files", new { path = Path.Combine(dossier, "sous") })).GetProperty("output").GetString()!);
        var e = Assert.Single(liste.RootElement.EnumerateArray());
        Assert.Equal("note.txt", e.GetProperty("name").GetString());
        // 7 is the UTF-8 byte length of "bonjour".
        Assert.Equal(7, e.GetProperty("size").GetInt64());

        var absent = await ExecuterAsync(a, dev, "download_file", new { path = Path.Combine(dossier, "absent.txt") });
        Assert.False(absent.GetProperty("success").GetBoolean());
        Assert.Contains("introuvable", absent.GetProperty("error").GetString());
        // An unknown command type still gets a failed result rather than none, so ExecuterAsync
        // does not time out.
        var inconnu = await ExecuterAsync(a, dev, "formater_disque");
        Assert.False(inconnu.GetProperty("success").GetBoolean());
        Assert.Contains("inconnu", inconnu.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Session_ouverte_puis_terminee_par_commandes()
    {
        await using var a = await AgentLance.DemarrerAsync();
        var remote = a.Hote.Services.GetRequiredService<RemoteSessionManager>();
        // Assistance ponctuelle : le code vaut accord, aucun dialogue.
        remote.ForceSkipConsent = true;
        var dev = await DeviceAsync(a);

        // Taken before the command is queued, so Debut must fall between this instant and now.
        var avant = DateTimeOffset.UtcNow;
        var r = await ExecuterAsync(a, dev, "start_remote_session", new { session_id = "s1", sdp = Offre, technicien = "Alice" });
        Assert.True(r.GetProperty("success").GetBoolean(), r.GetProperty("error").GetString());
        var answer = r.GetProperty("output").GetString()!;
        Assert.StartsWith("v=0", answer);
        Assert.Contains("m=video", answer);
        Assert.Contains("m=application", answer);
        Assert.True(remote.IsActive);
        var s = Assert.Single(remote.Instantane());
        Assert.Equal(("s1", "Alice"), (s.SessionId, s.Intervenant));
        Assert.InRange(s.Debut, avant, DateTimeOffset.UtcNow);
        // La capture démarre avec la session : sans DXGI ici, son échec est signalé et la session dure.
        await a.AttendreAsync("heartbeat", hb => hb.TryGetProperty("logs", out var l) && l.EnumerateArray()
            .Any(e => e.GetProperty("message").GetString()!.StartsWith("[remote] Capture impossible pour la session s1")));
        Assert.True(remote.IsActive);

        var fin = await ExecuterAsync(a, dev, "end_remote_session", new { session_id = "s1" });
        Assert.True(fin.GetProperty("success").GetBoolean());
        Assert.False(remote.IsActive);
        // Ending the session posts its activity with reason "technicien". Nothing was typed, so
        // typedCount is 0.
        var activite = await a.AttendreAsync("remote-sessions/s1/activity");
        Assert.Equal("technicien", activite.GetProperty("motif").GetString());
        Assert.Equal(0, activite.GetProperty("activite").GetProperty("typedCount").GetInt32());
        // Une session déjà close n'existe plus.
        Assert.False((await ExecuterAsync(a, dev, "end_remote_session", new { session_id = "s1" })).GetProperty("success").GetBoolean());
        // Serveurs ICE servis avec un ttl null : la réponse est gardée, pas rejetée.
        a.Hub.IceTtl = null;
        // Built over the agent's own Config and State, so the call uses its enrolled credentials.
        var api = new ApiClient(a.Hote.Services.GetRequiredService<Config>(), a.Hote.Services.GetRequiredService<State>(), NullLogger<ApiClient>.Instance);
        Assert.NotNull(await api.GetIceServersAsync(default));
    }

    [Fact]
    public async Task Session_refusee_sans_accord_de_lutilisateur()
    {
        await using var a = await AgentLance.DemarrerAsync();
        var dev = await DeviceAsync(a);
        // Ici, la politique du poste est illisible : accord obligatoire, et la demande d'accord
        // ne peut pas s'afficher. Le forçage est neutralisé, la session refusée.
        var r = await ExecuterAsync(a, dev, "start_remote_session", new { session_id = "s2", sdp = Offre, sans_accord = true });
        Assert.False(r.GetProperty("success").GetBoolean());
        Assert.Contains("accord de l'utilisateur non obtenu", r.GetProperty("error").GetString());
        // Skips any "pending" status and checks the final one.
        var consent = await a.AttendreAsync("remote-sessions/s2/consent", c => c.GetProperty("status").GetString() != "pending");
        Assert.Equal("error", consent.GetProperty("status").GetString());
        Assert.False(a.Hote.Services.GetRequiredService<RemoteSessionManager>().IsActive);
    }

    [Fact]
    public async Task Actions_UniFi_et_Veeam_dont_une_refusee_par_la_console()
    {
        await using var a = await AgentLance.DemarrerAsync();
        var dev = await DeviceAsync(a);
        // Both consoles are reached under the hub's own URL (/unifi, /veeam), with the credentials
        // HubServeur exposes.
        var unifi = new { controller_url = a.Hub.Url + "/unifi", mode = "legacy", username = HubServeur.UnifiUtilisateur, password = HubServeur.UnifiMotDePasse };
        var reseaux = await ExecuterAsync(a, dev, "unifi_action", new { unifi, action = "list_networks" });
        Assert.True(reseaux.GetProperty("success").GetBoolean(), reseaux.GetProperty("error").GetString());

        // Job inconnu de la console : refusé, l'erreur remonte telle que la console la donne.
        var veeam = new { base_url = a.Hub.Url + "/veeam", api_key = HubServeur.VeeamCle };
        var refus = await ExecuterAsync(a, dev, "veeam_action", new { veeam, job_uid = "inconnu", action = "start" });
        Assert.False(refus.GetProperty("success").GetBoolean());
        // The error keeps the route template {uid}, not the job id "inconnu".
        Assert.StartsWith("HTTP 404 sur /jobs/{uid}/start", refus.GetProperty("error").GetString());
    }
}
