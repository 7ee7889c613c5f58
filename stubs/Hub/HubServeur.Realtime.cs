// Stand-in du serveur Realtime (canaux Phoenix sur WebSocket) qui réveille l'agent à chaque commande mise en file.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace SyteVex.Hub;

// Stand-in du serveur Realtime (canaux Phoenix sur WebSocket, en TLS sur loopback) : réponse au
// join et aux heartbeats, diffusion de « wake » sur agent:{device} à chaque commande mise en file.
public sealed partial class HubServeur
{
    public const string CleAnon = "cle-anon-stand-in";

    private sealed class Connexion(WebSocket ws)
    {
        public WebSocket Ws { get; } = ws;
        public SemaphoreSlim Envoi { get; } = new(1, 1);
        public string? Device;
    }

    private readonly ConcurrentDictionary<Connexion, byte> _connexions = new();

    /// <summary>Racine https du hub (cible de réveil donnée à l'enrôlement), vide sans certificat.</summary>
    public string UrlTls { get; private set; } = "";
    /// <summary>Joins de canal agent:{device} acceptés.</summary>
    public int Jointures;
    public int CanauxOuverts => _connexions.Keys.Count(c => c.Device is not null);

    /// <summary>Certificat du hub : cert.pem et key.pem du dossier SYTEVEX_HUB_CERT (défaut /etc/sytevex-hub).</summary>
    private static X509Certificate2? Certificat()
    {
        var dossier = Environment.GetEnvironmentVariable("SYTEVEX_HUB_CERT") ?? "/etc/sytevex-hub";
        var cert = Path.Combine(dossier, "cert.pem");
        var cle = Path.Combine(dossier, "key.pem");
        return File.Exists(cert) && File.Exists(cle) ? X509Certificate2.CreateFromPemFile(cert, cle) : null;
    }

    /// <summary>Coupe toutes les liaisons Realtime (test de reconnexion).</summary>
    public void CouperRealtime()
    {
        foreach (var c in _connexions.Keys) c.Ws.Abort();
    }

    private async Task EnvoyerAsync(Connexion c, string topic, string evenement, JsonNode payload, string? reference)
    {
        var trame = new JsonObject { ["topic"] = topic, ["event"] = evenement, ["payload"] = payload, ["ref"] = reference };
        await c.Envoi.WaitAsync();
        try { await c.Ws.SendAsync(Encoding.UTF8.GetBytes(trame.ToJsonString()), WebSocketMessageType.Text, true, default); }
        catch { /* liaison tombée */ }
        finally { c.Envoi.Release(); }
    }

    private void Reveiller(string deviceId)
    {
        foreach (var c in _connexions.Keys.Where(c => c.Device == deviceId))
            _ = EnvoyerAsync(c, "realtime:agent:" + deviceId, "broadcast",
                new JsonObject { ["type"] = "broadcast", ["event"] = "wake", ["payload"] = new JsonObject() }, null);
    }

    private void RoutesRealtime(WebApplication app)
    {
        CommandeAjoutee += Reveiller;
        app.UseWebSockets();
        app.Map("/realtime/v1/websocket", async (HttpContext ctx) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest || ctx.Request.Query["apikey"] != CleAnon)
            {
                ctx.Response.StatusCode = 401;
                return;
            }
            var c = new Connexion(await ctx.WebSockets.AcceptWebSocketAsync());
            _connexions[c] = 0;
            var tampon = new byte[16384];
            try
            {
                while (c.Ws.State == WebSocketState.Open)
                {
                    var r = await c.Ws.ReceiveAsync(tampon, ctx.RequestAborted);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    var trame = JsonNode.Parse(tampon.AsSpan(0, r.Count))!;
                    var topic = trame["topic"]?.GetValue<string>() ?? "";
                    var reference = trame["ref"]?.GetValue<string>();
                    var ok = new JsonObject { ["status"] = "ok", ["response"] = new JsonObject() };
                    switch (trame["event"]?.GetValue<string>())
                    {
                        case "phx_join" when topic.StartsWith("realtime:agent:"):
                            c.Device = topic["realtime:agent:".Length..];
                            Interlocked.Increment(ref Jointures);
                            await EnvoyerAsync(c, topic, "phx_reply", ok, reference);
                            break;
                        case "heartbeat":
                            await EnvoyerAsync(c, "phoenix", "phx_reply", ok, reference);
                            break;
                    }
                }
            }
            catch { /* liaison coupée */ }
            finally { _connexions.TryRemove(c, out _); }
        });
    }
}
