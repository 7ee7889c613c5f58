using System.Text.Json;

namespace SyteVex.Tests;

/// <summary>
/// Imprimantes, appareils SNMP, onduleurs et cartographie, tels que l'agent les remonte, contre les
/// appareils simulés de stubs/reseau-test.sh (onduleur 10.77.0.2, imprimante .3, commutateur .4).
/// </summary>
public class SnmpTests
{
    // Les utilisateurs v3 du commutateur ont pour phrases « auth-<nom> » et « priv-<nom> ».
    private static object V3(string user, string? auth, string? priv, string? authPass = null) => new
    {
        ip = "10.77.0.4", version = "v3", user, auth_proto = auth, priv_proto = priv,
        auth_pass = authPass ?? "auth-" + user, priv_pass = "priv-" + user,
    };

    /// <summary>L'agent, avec la configuration SNMP que le hub envoie dans ses réponses de heartbeat.</summary>
    private static Task<AgentLance> AvecCiblesAsync(int timeoutMs, int budgetMs, params object[] cibles)
        => AgentLance.DemarrerAsync(new() { ["PELNETRA_METRICS_SEC"] = "1" },
            h => h.ReponseHeartbeat["snmp"] = JsonSerializer.SerializeToNode(new { timeout_ms = timeoutMs, budget_ms = budgetMs, cibles }));

    /// <summary>
    /// The printer is discovered by the scan without any configured target.
    /// </summary>
    [Fact]
    public async Task Imprimante_trouvee_par_le_balayage_avec_consommables_bacs_et_compteurs()
    {
        await using var a = await AgentLance.DemarrerAsync();
        // L'onduleur et le commutateur ne répondent pas à « public » : seule l'imprimante est retenue.
        var p = Assert.Single((await a.AttendreAsync("printers")).GetProperty("printers").EnumerateArray());
        Assert.Equal(("10.77.0.3", "Brother", "HL-L8360CDW series", "E78945K1N123456"),
            (p.GetProperty("ip").GetString(), p.GetProperty("manufacturer").GetString(), p.GetProperty("model").GetString(), p.GetProperty("serial").GetString()));
        Assert.Matches("^([0-9A-F]{2}:){5}[0-9A-F]{2}$", p.GetProperty("macAddress").GetString());
        Assert.Equal((48213L, 48213L, 12045L), (p.GetProperty("pagesTotal").GetInt64(), p.GetProperty("pagesMono").GetInt64(), p.GetProperty("pagesColor").GetInt64()));
        // Niveaux en pourcentage de la capacité, couleur lue dans la table des colorants.
        Assert.Equal((64, 35, 80, 12), (p.GetProperty("tonerBlack").GetInt32(), p.GetProperty("tonerCyan").GetInt32(),
            p.GetProperty("tonerMagenta").GetInt32(), p.GetProperty("tonerYellow").GetInt32()));
        var conso = p.GetProperty("supplies").EnumerateArray().ToList();
        // Four toners plus the waste bin at index 4.
        Assert.Equal(5, conso.Count);
        Assert.Equal(("cartouche_toner", "cyan", false, 35), (conso[1].GetProperty("type").GetString(), conso[1].GetProperty("color").GetString(),
            conso[1].GetProperty("isReceptacle").GetBoolean(), conso[1].GetProperty("percent").GetInt32()));
        // Bac de récupération en pourcent (unité 19), de capacité inconnue.
        Assert.Equal(("bac_toner_usage", true, 20), (conso[4].GetProperty("type").GetString(), conso[4].GetProperty("isReceptacle").GetBoolean(), conso[4].GetProperty("percent").GetInt32()));
        Assert.Equal(new (string?, int, int)[] { ("Tray 1", 180, 250), ("MP Tray", 0, 50) }, p.GetProperty("paperTrays").EnumerateArray()
            .Select(t => (t.GetProperty("name").GetString(), t.GetProperty("level").GetInt32(), t.GetProperty("capacity").GetInt32())));
        Assert.Equal(new[] { "lowToner" }, p.GetProperty("errorState").EnumerateArray().Select(e => e.GetString()));
        Assert.Equal("6301040000004063", p.GetProperty("vendorRaw").GetProperty("brother_maintenance").GetString());
        Assert.Equal("Etage 2 - Compta", p.GetProperty("location").GetString());
    }

    [Fact]
    public async Task Appareils_snmp_en_v2c_et_en_v3_avec_chaque_algorithme_dans_lordre_du_serveur()
    {
        // A 3000 ms timeout with a 45000 ms budget leaves room for all six targets.
        await using var a = await AvecCiblesAsync(3000, 45000,
            new { ip = "10.77.0.4", version = "v2c", community = "lecture-reseau" },
            // Sans algorithme nommé : SHA1/AES128 refusé, puis SHA256/AES128 accepté.
            V3("sha256aes", null, null),
            V3("inventaire", "SHA", "AES"),
            V3("md5des", "MD5", "DES"),
            V3("sha384aes192", "SHA384", "AES192"),
            V3("sha512aes256", "SHA512", "AES256"));
        var r = await a.AttendreAsync("snmp-devices");
        // Every target was queried within the budget.
        Assert.False(r.GetProperty("mesurePartielle").GetBoolean());
        var apps = r.GetProperty("appareils").EnumerateArray().ToList();
        // Results keep the order of the configured targets.
        Assert.Equal(new[] { "v2c", "v3", "v3", "v3", "v3", "v3" }, apps.Select(x => x.GetProperty("version_snmp").GetString()));
        foreach (var x in apps)
        {
            // derniere_erreur serves as the failure message.
            Assert.True(x.GetProperty("statut").GetString() == "ok", x.GetProperty("derniere_erreur").ToString());
            Assert.Equal(("sw-coeur", "S212L23000456", "GS1920-24HPv2"),
                (x.GetProperty("sys_name").GetString(), x.GetProperty("serie").GetString(), x.GetProperty("modele").GetString()));
            Assert.Equal("1.3.6.1.4.1.890", x.GetProperty("entreprise_oid").GetString());
            Assert.Equal("43", x.GetProperty("oids_bruts").GetProperty("1.3.6.1.4.1.890.1.15.3.2.5.0").GetString());
        }
        Assert.Equal(28, apps[0].GetProperty("if_number").GetInt32());
    }

    [Fact]
    public async Task Appareils_snmp_refus_usm_injoignable_puis_budget_epuise()
    {
        // A 1000 ms timeout against an 800 ms budget: the silent wrong community uses up a full
        // timeout, so the third target is never queried.
        await using var a = await AvecCiblesAsync(1000, 800,
            V3("inventaire", "SHA", "AES", authPass: "auth-fausse"),
            new { ip = "10.77.0.4", version = "v2c", community = "mauvaise" },
            new { ip = "10.77.0.4", version = "v2c", community = "lecture-reseau" });
        var r = await a.AttendreAsync("snmp-devices");
        // Le refus est immédiat ; le silence coûte un délai entier, qui épuise le budget.
        Assert.True(r.GetProperty("mesurePartielle").GetBoolean());
        Assert.Equal(new[] { "refus_usm", "injoignable", "non_interrogee" },
            r.GetProperty("appareils").EnumerateArray().Select(x => x.GetProperty("statut").GetString()));
        // Failed and unqueried targets carry no sys_name.
        Assert.All(r.GetProperty("appareils").EnumerateArray(), x => Assert.Equal(JsonValueKind.Null, x.GetProperty("sys_name").ValueKind));
    }

    [Fact]
    public async Task Onduleur_releve_avec_les_metriques_et_appareil_sans_donnees_ups_ecarte()
    {
        await using var a = await AgentLance.DemarrerAsync(new() { ["PELNETRA_UPS_TARGETS"] = "10.77.0.3|public, 10.77.0.2|lecture-ups" });
        var u = Assert.Single((await a.AttendreAsync("metrics")).GetProperty("ups").EnumerateArray());
        Assert.Equal(("10.77.0.2", "Eaton 5PX 1500", "normal", "normal"), (u.GetProperty("ip").GetString(), u.GetProperty("model").GetString(),
            u.GetProperty("battery_status").GetString(), u.GetProperty("output_source").GetString()));
        Assert.Equal((87, 42, 31, 27), (u.GetProperty("charge_pct").GetInt32(), u.GetProperty("minutes_remaining").GetInt32(),
            u.GetProperty("load_pct").GetInt32(), u.GetProperty("battery_temp_c").GetInt32()));
        Assert.False(u.GetProperty("on_battery").GetBoolean());
    }

    [Fact]
    public async Task Cartographie_les_voisins_arp_nommes_au_cycle_suivant()
    {
        await using var a = await AgentLance.DemarrerAsync(new() { ["PELNETRA_NETWORK_SEC"] = "1" });
        static JsonElement? Voisin(JsonElement c, string ip)
            => c.GetProperty("neighbors").EnumerateArray().Cast<JsonElement?>().FirstOrDefault(v => v!.Value.GetProperty("ip").GetString() == ip);
        // Le balayage des imprimantes remplit la table ARP ; les noms viennent du fichier hosts de l'espace réseau.
        var nomme = await a.AttendreAsync("network", c => Voisin(c, "10.77.0.3")?.GetProperty("hostname").GetString() == "imprimante"
            && Voisin(c, "10.77.0.2")?.GetProperty("hostname").GetString() == "onduleur");
        // The first report showing the printer has no hostname yet. Names arrive a cycle later.
        var premier = a.Hub.RecusSur("network").Select(r => r.corps).First(c => Voisin(c, "10.77.0.3") is not null);
        Assert.Equal(JsonValueKind.Null, Voisin(premier, "10.77.0.3")!.Value.GetProperty("hostname").ValueKind);
        Assert.All(nomme.GetProperty("neighbors").EnumerateArray(), v =>
        {
            Assert.StartsWith("10.77.0.", v.GetProperty("ip").GetString());
            Assert.Matches("^([0-9A-F]{2}:){5}[0-9A-F]{2}$", v.GetProperty("mac").GetString());
        });
    }
}
