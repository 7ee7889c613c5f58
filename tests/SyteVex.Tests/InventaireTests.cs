using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using SyteVex.Inventory;

namespace SyteVex.Tests;

/// <summary>Un dépôt WMI écrit par le test, servi par le stand-in System.Management le temps d'un appel.</summary>
internal static class DepotWmi
{
    public static string Ecrire(string json)
    {
        var f = Path.Combine(Path.GetTempPath(), $"wmi-{Guid.NewGuid():N}.json");
        File.WriteAllText(f, json);
        return f;
    }

    /// <summary>
    /// Points SYTEVEX_WMI_REPO at the file only while collecte runs. It then restores the previous
    /// value (null removes the variable) and deletes the file.
    /// </summary>
    public static T Avec<T>(string json, Func<T> collecte)
    {
        var (chemin, avant) = (Ecrire(json), Environment.GetEnvironmentVariable("SYTEVEX_WMI_REPO"));
        Environment.SetEnvironmentVariable("SYTEVEX_WMI_REPO", chemin);
        try { return collecte(); }
        finally { Environment.SetEnvironmentVariable("SYTEVEX_WMI_REPO", avant); File.Delete(chemin); }
    }
}

public class InventaireTests
{
    /// <summary>
    /// 3182 tenths of kelvin is 318.2 K, which is 318.2 − 273.15 = 45.05 °C; the metrics test
    /// asserts 45.
    /// </summary>
    private const string Poste = """
        { "root/cimv2": {
            "Win32_OperatingSystem": [ { "Caption": "Microsoft Windows 11 Pro", "Version": "10.0.22631", "BuildNumber": "22631", "OSArchitecture": "64 bits" } ],
            "Win32_Processor": [ { "Name": "Intel Core i5", "NumberOfCores:uint32": 4 } ] },
          "root/WMI": { "MSAcpi_ThermalZoneTemperature": [ { "CurrentTemperature:uint32": 3182 } ] } }
        """;

    [Fact]
    public async Task Inventaire_du_worker_porte_chaque_collecteur_sous_sa_cle()
    {
        // Passed through the agent's environment rather than Avec, because collection runs inside
        // the agent.
        await using var a = await AgentLance.DemarrerAsync(new() { ["SYTEVEX_WMI_REPO"] = DepotWmi.Ecrire(Poste) });
        var inv = await a.AttendreAsync("inventory");
        foreach (var cle in new[] { "os", "hardware", "software", "storage", "patches", "services", "security", "battery",
                     "disk_health", "memory_modules", "thermal", "sessions", "processes", "remote_access", "audit_policy" })
            Assert.True(inv.TryGetProperty(cle, out _), cle);
        Assert.Equal("Microsoft Windows 11 Pro", inv.GetProperty("os").GetProperty("os_name").GetString());
        Assert.Equal("Intel Core i5", inv.GetProperty("hardware").GetProperty("cpu").GetProperty("model").GetString());
        // There is no Win32_Battery in this repository, so battery is JSON null, yet its key is
        // still present.
        Assert.Equal(JsonValueKind.Null, inv.GetProperty("battery").ValueKind);
    }

    [Fact]
    public async Task Metriques_du_worker_processus_et_temperature_rien_dautre_a_vide()
    {
        await using var a = await AgentLance.DemarrerAsync(new()
        {
            ["SYTEVEX_WMI_REPO"] = DepotWmi.Ecrire(Poste),
            ["PELNETRA_METRICS_SEC"] = "1",
        });
        var m = await a.AttendreAsync("metrics");
        Assert.Equal(45, m.GetProperty("thermal").GetProperty("cpu_c").GetInt32());
        var ram = m.GetProperty("processes").EnumerateArray().Select(p => p.GetProperty("ram_mb").GetInt32()).ToList();
        Assert.InRange(ram.Count, 1, 20);
        // Processes come sorted by RAM, largest first, with at most 20 of them.
        Assert.Equal(ram.OrderByDescending(r => r), ram);
        // Deuxième période : le moniteur USB a tourné au moins deux fois, sans support amovible ici.
        await a.AttendreAsync("metrics", _ => a.Hub.RecusSur("metrics").Count >= 2);
        Assert.Empty(a.Hub.RecusSur("usb-events"));
        // Le serveur n'a envoyé aucune configuration UniFi / Veeam : rien n'est interrogé ni posté.
        Assert.Empty(a.Hub.RecusSur("unifi-local"));
        Assert.Empty(a.Hub.RecusSur("veeam-local"));
    }

    [Fact]
    public async Task Paquets_du_heartbeat_appliques_et_resultats_postes()
    {
        // p2 has no url and fails as incomplete. p1 is complete and must fail for another reason.
        await using var a = await AgentLance.DemarrerAsync(preparer: hub => hub.ReponseHeartbeat["packages"] = JsonNode.Parse("""
            [ { "id": "p1", "nom": "7-Zip", "url": "http://127.0.0.1:9/7z.msi", "sha256": "ab12cd34ef", "detect_display_name": "7-Zip" },
              { "id": "p2", "nom": "Sans URL", "sha256": "ab12cd34ef" } ]
            """));
        var r = await a.AttendreAsync("package-result");
        var res = r.GetProperty("results").EnumerateArray().ToDictionary(e => e.GetProperty("package_id").GetString()!);
        Assert.All(res.Values, e => Assert.Equal("echec", e.GetProperty("statut").GetString()));
        Assert.StartsWith("Paquet incomplet", res["p2"].GetProperty("message").GetString());
        // Hors Windows, la détection s'arrête au registre : rien n'est téléchargé.
        Assert.DoesNotContain("Paquet incomplet", res["p1"].GetProperty("message").GetString());
    }

    private static T Collecter<T>(string depot, Func<T> f) => DepotWmi.Avec(depot, f);

    [Fact]
    public void Materiel_placeholders_ecartes_type_de_disque_et_repli_vram()
    {
        // Placeholder values such as "To be filled by O.E.M.", "Default string", " None " and
        // "0123456789" become null. "Default string 2" is kept, so the match is exact rather than
        // by prefix.
        var hw = Collecter("""
            { "root/cimv2": {
                "Win32_BaseBoard": [ { "Manufacturer": "To be filled by O.E.M.", "Product": "Default string 2", "SerialNumber": " None " } ],
                "Win32_BIOS": [ { "Manufacturer": "Default string", "SMBIOSBIOSVersion": "1.2", "SerialNumber": "0123456789" } ],
                "Win32_VideoController": [ { "Name": "iGPU", "AdapterRAM:uint32": 2147479552, "DriverDate": "20230614000000.000000-000" },
                                           { "Name": "dGPU", "AdapterRAM:uint32": 4293918720 } ],
                "Win32_DiskDrive": [ { "Index:uint32": 0, "MediaType": "Fixed hard disk media", "Size:uint64": 1073741824 },
                                     { "Index:uint32": 1, "MediaType": "Fixed hard disk media" },
                                     { "Index:uint32": 2, "MediaType": "Fixed hard disk media" } ] },
              "root/Microsoft/Windows/Storage": { "MSFT_PhysicalDisk": [
                { "DeviceId": "0", "MediaType:uint16": 4 }, { "DeviceId": "1", "MediaType:uint16": 3 }, { "DeviceId": "2", "MediaType:uint16": 0 } ] } }
            """, () => new HardwareCollector(NullLogger<HardwareCollector>.Instance).Collect());
        Assert.Null(hw.motherboard!.vendor);
        Assert.Equal("Default string 2", hw.motherboard.product);
        Assert.Null(hw.motherboard.serial);
        Assert.Null(hw.bios!.vendor);
        Assert.Null(hw.bios.serial);
        Assert.Equal("1.2", hw.bios.version);
        // Registre illisible : AdapterRAM, sauf au-delà d'un int.
        Assert.Equal(new int?[] { 2047, null }, hw.gpus.Select(g => g.vram_mb));
        // The WMI datetime "20230614000000…" is reduced to its date.
        Assert.Equal("2023-06-14", hw.gpus[0].driver_date);
        // MSFT_PhysicalDisk MediaType 4 gives SSD and 3 gives HDD. MediaType 0 falls back to the
        // Win32_DiskDrive text, matched by Index to DeviceId.
        Assert.Equal(new[] { "SSD", "HDD", "Fixed hard disk media" }, hw.disks.Select(d => d.media_type));
        // 1073741824 bytes is exactly 1 GiB. A missing Size gives null.
        Assert.Equal(new decimal?[] { 1.0m, null, null }, hw.disks.Select(d => d.size_gb));
    }

    [Fact]
    public void Barrettes_types_formats_et_vitesse_configuree()
    {
        var m = Collecter("""
            { "root/cimv2": { "Win32_PhysicalMemory": [
                { "SMBIOSMemoryType:uint32": 26, "FormFactor:uint16": 12, "Speed:uint32": 3200, "ConfiguredClockSpeed:uint32": 2933, "Capacity:uint64": 8589934592 },
                { "SMBIOSMemoryType:uint32": 34, "FormFactor:uint16": 8, "Speed:uint32": 4800 },
                { "SMBIOSMemoryType:uint32": 0, "FormFactor:uint16": 9 } ] } }
            """, () => new MemoryModulesCollector(NullLogger<MemoryModulesCollector>.Instance).Collect());
        // SMBIOS types 26 and 34 give DDR4 and DDR5, and form factors 12 and 8 give SODIMM and
        // DIMM. Type 0 and form factor 9 give null.
        Assert.Equal(new[] { "DDR4", "DDR5", null }, m.Select(b => b.memory_type));
        Assert.Equal(new[] { "SODIMM", "DIMM", null }, m.Select(b => b.form_factor));
        // ConfiguredClockSpeed (2933) wins over Speed (3200) when present; otherwise Speed is
        // used.
        Assert.Equal(new int?[] { 2933, 4800, null }, m.Select(b => b.speed_mhz));
        // 8589934592 bytes is 8 GiB. A missing Capacity gives null.
        Assert.Equal(new decimal?[] { 8.0m, null, null }, m.Select(b => b.size_gb));
    }

    private static BatteryHealth? Batterie(int concue, int pleine, int chimie, int cycles) => Collecter($$"""
        { "root/cimv2": { "Win32_Battery": [ { "Name": "BAT0", "Chemistry:uint16": {{chimie}} } ] },
          "root/WMI": { "BatteryStaticData": [ { "DesignedCapacity:uint32": {{concue}} } ],
                        "BatteryFullChargedCapacity": [ { "FullChargedCapacity:uint32": {{pleine}} } ],
                        "BatteryCycleCount": [ { "CycleCount:uint32": {{cycles}} } ] } }
        """, () => new BatteryHealthCollector(NullLogger<BatteryHealthCollector>.Instance).Collect());

    [Fact]
    public void Batterie_usure_chimie_et_absence()
    {
        var b = Batterie(50000, 42500, 6, 187)!;
        // Wear is 1 − 42500/50000 = 15 %, and chemistry 6 gives Li-ion.
        Assert.Equal((15.0, "Li-ion", 187), (b.wear_pct, b.chemistry, b.cycle_count));
        // Plus que la capacité d'origine : usure bornée à 0 ; chimie « inconnue » (2) et cycles nuls → null.
        b = Batterie(50000, 51000, 2, 0)!;
        Assert.Equal((0.0, null, null), (b.wear_pct, b.chemistry, b.cycle_count));
        // A designed capacity of 0 gives a null wear instead of a division by zero.
        Assert.Null(Batterie(0, 42500, 8, 1)!.wear_pct);
        // With no Win32_Battery at all, the collector returns null.
        Assert.Null(Collecter("{}", () => new BatteryHealthCollector(NullLogger<BatteryHealthCollector>.Instance).Collect()));
    }

    [Fact]
    public void Disques_temperatures_plausibles_et_sante()
    {
        var d = Collecter("""
            { "root/Microsoft/Windows/Storage": {
                "MSFT_StorageReliabilityCounter": [ { "DeviceId": "0", "Temperature:uint8": 38, "Wear:uint8": 3 },
                    { "DeviceId": "1", "Temperature:uint8": 0 }, { "DeviceId": "2", "Temperature:uint8": 120 } ],
                "MSFT_PhysicalDisk": [ { "DeviceId": "0", "HealthStatus:uint16": 0, "MediaType:uint16": 4 },
                    { "DeviceId": "1", "HealthStatus:uint16": 1 }, { "DeviceId": "2", "HealthStatus:uint16": 2 },
                    { "DeviceId": "3", "HealthStatus:uint16": 5 } ] } }
            """, () => new DiskHealthCollector(NullLogger<DiskHealthCollector>.Instance).Collect());
        // Only 38 is kept: readings of 0 and 120 are rejected, and disk 3 has no reliability
        // counter.
        Assert.Equal(new int?[] { 38, null, null, null }, d.Select(x => x.temp_c));
        Assert.Equal(new int?[] { 3, null, null, null }, d.Select(x => x.wear_pct));
        // HealthStatus 0, 1 and 2 map to Sain, Avertissement and Critique; 5 gives null.
        Assert.Equal(new[] { "Sain", "Avertissement", "Critique", null }, d.Select(x => x.health));
        Assert.Equal(new[] { "SSD", null, null, null }, d.Select(x => x.media_type));
    }

    /// <summary>
    /// Builds one thermal zone per value, each in tenths of kelvin.
    /// </summary>
    private static Thermals Zones(params int[] dixiemesKelvin) => Collecter(
        $$"""{ "root/WMI": { "MSAcpi_ThermalZoneTemperature": [ {{string.Join(",", dixiemesKelvin.Select(t => $$"""{ "CurrentTemperature:uint32": {{t}} }"""))}} ] } }""",
        () => new ThermalCollector(NullLogger<ThermalCollector>.Instance).Collect());

    [Fact]
    public void Thermique_dixiemes_de_kelvin_zone_la_plus_chaude_plausible()
    {
        // 3252 gives 325.2 − 273.15 = 52.05 °C, the hottest kept zone. 0 and 4500 (176.85 °C) are
        // discarded, and 3132 (40.05 °C) is lower.
        var t = Zones(3132, 3252, 0, 4500);
        Assert.Equal((52, "acpi"), (t.cpu_c, t.cpu_source));
        // 2731 is about 0 °C and 4500 is too hot, so neither is used.
        t = Zones(2731, 4500);
        Assert.Equal((null, null), (t.cpu_c, t.cpu_source));
    }

    private static bool? Chiffre(string volumes) => Collecter(
        $$"""{ "root/CIMV2/Security/MicrosoftVolumeEncryption": { "Win32_EncryptableVolume": [ {{volumes}} ] } }""",
        () => new SecurityPostureCollector(NullLogger<SecurityPostureCollector>.Instance).Collect().encrypted);

    [Fact]
    public void BitLocker_chiffre_si_C_protege_ou_tous_les_volumes()
    {
        // Letters match regardless of case ("c:"). A protected C: suffices; an unprotected C:
        // fails whatever D: is. Without C:, every volume must be protected, and no volumes gives
        // false.
        Assert.True(Chiffre("""{ "DriveLetter": "c:", "ProtectionStatus:uint32": 1 }, { "DriveLetter": "D:", "ProtectionStatus:uint32": 0 }"""));
        Assert.False(Chiffre("""{ "DriveLetter": "C:", "ProtectionStatus:uint32": 0 }, { "DriveLetter": "D:", "ProtectionStatus:uint32": 1 }"""));
        Assert.True(Chiffre("""{ "DriveLetter": "D:", "ProtectionStatus:uint32": 1 }, { "DriveLetter": "E:", "ProtectionStatus:uint32": 1 }"""));
        Assert.False(Chiffre(""));
    }

    [Fact]
    public void Services_en_cours_dabord_puis_par_nom_affiche()
    {
        var s = Collecter("""
            { "root/cimv2": { "Win32_Service": [ { "Name": "a", "DisplayName": "Alpha", "State": "Stopped" },
                { "Name": "z", "DisplayName": "zeta", "State": "Running" }, { "Name": "b", "DisplayName": "Beta", "State": "Running" },
                { "Name": "p", "DisplayName": "pause", "State": "Paused" } ] } }
            """, () => new ServicesCollector(NullLogger<ServicesCollector>.Instance).Collect());
        // Running services come first, sorted by display name regardless of case (Beta before
        // zeta). The rest are also sorted by display name (Alpha before pause).
        Assert.Equal(new[] { "b", "z", "a", "p" }, s.Select(x => x.name));
    }

    private static SessionsCollector.SessionsSnapshot Sessions(string domaine, bool membre) => Collecter(
        $$"""{ "root/cimv2": { "Win32_ComputerSystem": [ { "Domain": "{{domaine}}", "PartOfDomain": {{(membre ? "true" : "false")}} } ] } }""",
        () => new SessionsCollector(NullLogger<SessionsCollector>.Instance).CollectAsync(default).Result);

    [Fact]
    public void Sessions_domaine_de_la_machine_sauf_son_propre_nom()
    {
        var s = Sessions("cabinet.local", true);
        Assert.Equal((true, "cabinet.local"), (s.domain_joined, s.computer_domain));
        s = Sessions(Environment.MachineName.ToLowerInvariant(), false);
        Assert.Equal((false, null), (s.domain_joined, s.computer_domain));
        // Sans WTS ici : aucune session, pas d'utilisateur principal.
        Assert.Empty(s.sessions);
        Assert.Null(s.primary);
    }

    /// <summary>
    /// Only C: is kept: E: (type 2) and Z: (type 4) are not fixed, and F: has zero size.
    /// 107374182400 bytes is 100 GiB and 53687091200 is 50 GiB.
    /// </summary>
    private static List<StorageVolume> Volumes(string disques) => Collecter($$"""
        { "root/cimv2": {
            "Win32_LogicalDisk": [ { "DeviceID": "C:", "DriveType:uint32": 3, "Size:uint64": 107374182400, "FreeSpace:uint64": 53687091200, "FileSystem": "NTFS" },
                { "DeviceID": "E:", "DriveType:uint32": 2, "Size:uint64": 1073741824 }, { "DeviceID": "Z:", "DriveType:uint32": 4, "Size:uint64": 1073741824 },
                { "DeviceID": "F:", "DriveType:uint32": 3, "Size:uint64": 0 } ],
            "Win32_DiskDrive": [ {{disques}} ] } }
        """, () => new StorageCollector(NullLogger<StorageCollector>.Instance).Collect());

    [Fact]
    public void Stockage_volumes_fixes_seulement_et_statut_du_premier_disque_renseigne()
    {
        // smart_ok comes from the first disk whose Status is not null: "Pred Fail" gives false.
        var v = Assert.Single(Volumes("""{ "Status": null }, { "Status": "Pred Fail" }, { "Status": "OK" }"""));
        Assert.Equal(("C:", 100.0m, 50.0m, "NTFS", (bool?)false), (v.drive, v.total_gb, v.free_gb, v.fs, v.smart_ok));
        Assert.True(Volumes("""{ "Status": "OK" }, { "Status": "Degraded" }""")[0].smart_ok);
        // With no disk drives, smart_ok is null.
        Assert.Null(Volumes("")[0].smart_ok);
    }
}
