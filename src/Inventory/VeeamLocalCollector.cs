/*
 * Reads inventory from a backup service provider console's REST API (/api/v3) and sends it job and
 * server actions, using a new bearer-key HttpClient from MakeClient for each public call.
 * PollAsync reads companies, jobs, repositories, protected workloads and backup servers in that
 * order. It loads each list through GetJsonAsync, which follows paging and merges all pages into
 * one {"data":[...]} document, then maps each element into a DTO with the Str/Int/Long/Bool
 * readers, trying several property names per field. ActionAsync posts job start/stop/retry or a
 * server upgrade with the write key when one is set, and FetchAsync sends ad-hoc GET/POST requests
 * or searches the Swagger spec. Network, timeout and HTTP failures inside the request blocks come
 * back as a result record carrying an error message.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

namespace SyteVex.Inventory;

/// <summary>
/// Sonde LOCALE de la console Veeam Service Provider Console (VSPC), interrogée directement
/// par l'agent avec sa clé API (/api/v3). Jobs, dépôts, workloads protégés par client,
/// serveurs de backup avec leur version.
/// HTTPS auto-signé toléré explicitement (option VerifyTls).
/// </summary>
public sealed class VeeamLocalCollector
{
    /// <summary>
    /// Used only for the information lines logged after a successful action and after a completed
    /// poll.
    /// </summary>
    private readonly Microsoft.Extensions.Logging.ILogger<VeeamLocalCollector> _log;
    public VeeamLocalCollector(Microsoft.Extensions.Logging.ILogger<VeeamLocalCollector> log) { _log = log; }

    /// <summary>
    /// BaseUrl is the console root without "/api/v3". ApiKey serves reads. VerifyTls false makes
    /// MakeClient accept any server certificate. A non-blank WriteApiKey replaces ApiKey, and only
    /// in ActionAsync.
    /// </summary>
    public sealed record VeeamConfig(string BaseUrl, string ApiKey, bool VerifyTls, string? WriteApiKey = null);

    // ── Résultat ──
    public sealed record ActionResult(bool Ok, string? Error, string? Payload = null);

    /// <summary>
    /// Action sur la console VSPC : start/stop/retry d'un job, ou upgrade_server
    /// d'un serveur de backup (POST). Utilise la clé d'écriture si elle est
    /// configurée, sinon la clé du poll.
    /// </summary>
    public async Task<ActionResult> ActionAsync(VeeamConfig cfg, string jobUid, string action, CancellationToken ct,
                                                string? customPath = null, string? customBody = null)
    {
        // These checks return before any HttpClient is created, so a bad config never reaches the
        // network.
        if (string.IsNullOrWhiteSpace(cfg.BaseUrl)) return new ActionResult(false, "URL VSPC manquante");
        if (string.IsNullOrWhiteSpace(jobUid)) return new ActionResult(false, "job_uid manquant");
        // The action is trimmed and lowercased before matching, so " Start " becomes "start". A
        // null action becomes "" and falls to the unknown-action error.
        var act = (action ?? "").Trim().ToLowerInvariant() switch {
            "start" => "start", "stop" => "stop", "retry" => "retry",
            "upgrade_server" => "upgrade_server",
            _ => null
        };
        if (act is null) return new ActionResult(false, $"Action inconnue : {action}");
        // mutation → clé d'ÉCRITURE si configurée (sinon la clé partagée)
        var mutKey = string.IsNullOrWhiteSpace(cfg.WriteApiKey) ? cfg.ApiKey : cfg.WriteApiKey;
        // Reached only when WriteApiKey and ApiKey are both blank.
        if (string.IsNullOrWhiteSpace(mutKey)) return new ActionResult(false, "Clé API manquante");
        var isServerUpgrade = act == "upgrade_server";
        // upgrade_server : chemin par défaut /infrastructure/backupServers/{uid}/upgrade,
        // remplaçable par customPath ; corps customBody (ou {} à défaut).
        var url = isServerUpgrade
            ? cfg.BaseUrl.TrimEnd('/') + "/api/v3" + (customPath ?? "/infrastructure/backupServers/{uid}/upgrade").Replace("{uid}", Uri.EscapeDataString(jobUid))
            : $"{cfg.BaseUrl.TrimEnd('/')}/api/v3/infrastructure/backupServers/jobs/{Uri.EscapeDataString(jobUid)}/{act}";
        // The label keeps the "{uid}" placeholder for error messages. For an upgrade it shows the
        // default path even when customPath was used.
        var pathLabel = isServerUpgrade ? "/backupServers/{uid}/upgrade" : $"/jobs/{{uid}}/{act}";
        try {
            // Passing mutKey puts the write key, not the poll key, into the Bearer header.
            using var http = MakeClient(cfg, mutKey);
            // Job actions post with no body at all. An upgrade sends customBody as JSON, or "{}"
            // when it is blank.
            HttpContent? body = isServerUpgrade
                ? new StringContent(string.IsNullOrWhiteSpace(customBody) ? "{}" : customBody!, Encoding.UTF8, "application/json")
                : null;
            using var resp = await http.PostAsync(url, body, ct);
            // On failure the body is read only to build the message. A 401 or 403 adds a hint
            // about key rights, and the body is cut to its first 260 characters.
            if (!resp.IsSuccessStatusCode) {
                var msg = await resp.Content.ReadAsStringAsync(ct);
                var role = resp.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden
                    ? " (droits clé / rôle / serveur monitoré ?)" : "";
                return new ActionResult(false, $"HTTP {(int)resp.StatusCode} sur {pathLabel}{role} : {Trunc(msg, 260)}");
            }
            _log.LogInformation("[veeam] action {Action} envoyée à {Uid}", act, jobUid);
            // A blank success body gives a null Payload. Otherwise the Payload keeps the first
            // 2000 characters.
            var respBody = await resp.Content.ReadAsStringAsync(ct);
            return new ActionResult(true, null, string.IsNullOrWhiteSpace(respBody) ? null : Trunc(respBody, 2000));
        } catch (TaskCanceledException) {
            return new ActionResult(false, "Délai dépassé (console VSPC injoignable ?)");
        } catch (HttpRequestException ex) {
            return new ActionResult(false, "Connexion impossible : " + ex.Message);
        } catch (Exception ex) {
            return new ActionResult(false, ex.Message);
        }
    }

    /// <summary>
    /// Lecture ponctuelle sur la console VSPC.
    /// fetch=get|post → requête sur le chemin donné, statut et début du corps renvoyés.
    /// fetch=swagger_paths → chemins de la spec Swagger filtrés sur la regex pattern.
    /// </summary>
    public async Task<ActionResult> FetchAsync(VeeamConfig cfg, string? what, string? pattern, CancellationToken ct,
                                               string? path = null, string? body = null)
    {
        // Every fetch mode needs the base URL; the key itself is not checked here.
        if (string.IsNullOrWhiteSpace(cfg.BaseUrl)) return new ActionResult(false, "URL VSPC manquante");
        // fetch=get / fetch=post : requête ARBITRAIRE sur la console VSPC, pour
        // consulter le schéma exact d'une réponse.
        if (string.Equals(what?.Trim(), "get", StringComparison.OrdinalIgnoreCase)
            || string.Equals(what?.Trim(), "post", StringComparison.OrdinalIgnoreCase))
        {
            // The path is appended straight after BaseUrl with no "/api/v3" added, unlike
            // ActionAsync, so callers must include that prefix themselves.
            if (string.IsNullOrWhiteSpace(path) || !path.StartsWith("/")) return new ActionResult(false, "path (/…) requis");
            var isPost = string.Equals(what!.Trim(), "post", StringComparison.OrdinalIgnoreCase);
            try {
                // Both modes use the read key ApiKey, POST included, because MakeClient is called
                // without a key.
                using var http = MakeClient(cfg);
                using var req = new HttpRequestMessage(isPost ? HttpMethod.Post : HttpMethod.Get,
                    cfg.BaseUrl.TrimEnd('/') + path);
                if (isPost)
                    req.Content = new StringContent(string.IsNullOrWhiteSpace(body) ? "{}" : body!, Encoding.UTF8, "application/json");
                // The status is not checked here. An error status still yields Ok=true, and the
                // status code is carried inside the payload.
                using var resp = await http.SendAsync(req, ct);
                var raw = await resp.Content.ReadAsStringAsync(ct);
                // body_head keeps the first 2500 characters, while body_len gives the full length,
                // so the caller can see whether the body was cut.
                var jo = new JsonObject {
                    ["path"] = path, ["method"] = isPost ? "POST" : "GET", ["status"] = (int)resp.StatusCode,
                    ["content_type"] = resp.Content.Headers.ContentType?.ToString() ?? "",
                    ["body_head"] = Trunc(raw, 2500), ["body_len"] = raw.Length
                };
                return new ActionResult(true, null, jo.ToJsonString());
            } catch (TaskCanceledException) {
                return new ActionResult(false, "Délai dépassé (console VSPC injoignable ?)");
            } catch (HttpRequestException ex) {
                return new ActionResult(false, "Connexion impossible : " + ex.Message);
            } catch (Exception ex) {
                return new ActionResult(false, ex.Message);
            }
        }
        // A null or unmatched value for what ends here, after the get/post branch has been ruled
        // out.
        if (!string.Equals(what?.Trim(), "swagger_paths", StringComparison.OrdinalIgnoreCase))
            return new ActionResult(false, "fetch inconnu : " + what);
        // With no pattern given, the default searches for upgrade/patch/deploy/install endpoints,
        // ignoring case. The Regex is built outside the try, so an invalid pattern raises
        // ArgumentException from FetchAsync instead of giving an error result.
        var rx = new System.Text.RegularExpressions.Regex(
            string.IsNullOrWhiteSpace(pattern) ? "upgrade|patch|deploy|install" : pattern!,
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // La spec n'est pas servie au même chemin selon la console : on essaie
        // plusieurs chemins connus, et le diag des essais est renvoyé même en échec.
        var candidates = new[] { "/api/swagger/v3.4/swagger.json", "/api/swagger/v3.3/swagger.json", "/api/swagger/v3.2/swagger.json", "/api/swagger/v3.1/swagger.json", "/api/swagger/v3/swagger.json", "/api/swagger.json", "/swagger/v3/swagger.json" };
        // Gathers "candidate=status; " or "candidate=sans-paths; " for each path tried, so the
        // caller learns why each one was skipped.
        var diag = new System.Text.StringBuilder();
        try {
            using var http = MakeClient(cfg);
            foreach (var cand in candidates)
            {
                // Candidates are tried in array order. The first one with a success status and a
                // "paths" object wins, and the rest are never requested.
                using var resp = await http.GetAsync(cfg.BaseUrl.TrimEnd('/') + cand, ct);
                if (!resp.IsSuccessStatusCode) { diag.Append(cand + "=" + (int)resp.StatusCode + "; "); continue; }
                var json = await resp.Content.ReadAsStringAsync(ct);
                // A quick substring test skips bodies that cannot hold a paths map before paying
                // for a full JSON parse.
                if (!json.Contains("\"paths\"")) { diag.Append(cand + "=sans-paths; "); continue; }
                using var doc = JsonDocument.Parse(json);
                var matchedEntries = new JsonArray();
                // Each path key that matches the regex gives one entry, with its object's keys
                // joined by commas. For example, "/jobs/{id}/start" with a single "post" key gives
                // methods "post".
                if (doc.RootElement.TryGetProperty("paths", out var paths) && paths.ValueKind == JsonValueKind.Object)
                    foreach (var ep in paths.EnumerateObject())
                        if (rx.IsMatch(ep.Name))
                            matchedEntries.Add(new JsonObject { ["path"] = ep.Name,
                                ["methods"] = string.Join(",", ep.Value.EnumerateObject().Select(m => m.Name)) });
                // Here diag lists only the candidates that failed before the winning one.
                var okJo = new JsonObject { ["source"] = cand, ["diag"] = diag.ToString(), ["matches"] = matchedEntries };
                // réponse limitée à 150 000 caractères
                return new ActionResult(true, null, Trunc(okJo.ToJsonString(), 150000));
            }
            // Every candidate failed or lacked "paths"; the whole diag explains each attempt.
            return new ActionResult(false, $"Swagger introuvable : {diag}");
        } catch (TaskCanceledException) {
            return new ActionResult(false, "Délai dépassé (console VSPC injoignable ?)");
        } catch (HttpRequestException ex) {
            return new ActionResult(false, "Connexion impossible : " + ex.Message);
        } catch (Exception ex) {
            return new ActionResult(false, ex.Message);
        }
    }

    /// <summary>
    /// Collecte complète : sociétés + jobs + dépôts + workloads + serveurs de backup.
    /// </summary>
    public async Task<PollResult> PollAsync(VeeamConfig cfg, CancellationToken ct)
    {
        // Config errors return the same empty-list shape as network errors, so callers can always
        // read the five lists.
        if (string.IsNullOrWhiteSpace(cfg.BaseUrl)) return new PollResult(false, "URL de la console VSPC manquante", new(), new(), new(), new(), new());
        if (string.IsNullOrWhiteSpace(cfg.ApiKey)) return new PollResult(false, "Clé API manquante", new(), new(), new(), new(), new());
        // Une société ≈ un client MSP. Chaque liste est demandée par pages de 500, toutes lues :
        // un MSP gérant des centaines de clients doit tout voir.
        var apiRoot = cfg.BaseUrl.TrimEnd('/') + "/api/v3";
        try
        {
            // A single client, and so a single key and TLS policy, serves every request of the
            // poll.
            using var http = MakeClient(cfg);

            // ---------- 1. Sociétés (clients MSP) ----------
            var companies = new List<VeeamCompany>();
            // Companies are required: a failure here aborts the poll with all lists empty.
            var (compOk, compErr, compDoc) = await GetJsonAsync(http, apiRoot + "/organizations/companies?limit=500", ct);
            if (!compOk) return new PollResult(false, compErr, new(), new(), new(), new(), new());
            // The document is disposed at the end of the block, which is safe because only strings
            // are copied out of it.
            using (compDoc)
            {
                foreach (var el in EnumerateData(compDoc!.RootElement))
                {
                    // The identifier falls back from instanceUid to organizationUid to id. Entries
                    // with none of these are dropped.
                    var uid = Str(el, "instanceUid") ?? Str(el, "organizationUid") ?? Str(el, "id");
                    if (!string.IsNullOrEmpty(uid))
                        companies.Add(new VeeamCompany { company_uid = uid, name = Str(el, "name") ?? Str(el, "organizationName") });
                }
            }

            // ---------- 2. Jobs ----------
            var jobs = new List<VeeamJob>();
            // Jobs are also required. A failure aborts the poll but keeps the companies already
            // read.
            var (jobsOk, jobsErr, jobsDoc) = await GetJsonAsync(http, apiRoot + "/infrastructure/backupServers/jobs?limit=500", ct);
            if (!jobsOk) return new PollResult(false, jobsErr, companies, new(), new(), new(), new());
            using (jobsDoc)
            {
                foreach (var el in EnumerateData(jobsDoc!.RootElement))
                {
                    var uid = Str(el, "instanceUid") ?? Str(el, "id");
                    if (string.IsNullOrEmpty(uid)) continue;
                    // el.Clone() is needed because el belongs to jobsDoc, which is disposed when
                    // the block ends. The clone keeps a standalone copy of the whole raw job for
                    // extra.
                    jobs.Add(new VeeamJob {
                        job_uid = uid, name = Str(el, "name"),
                        type = Str(el, "jobType") ?? Str(el, "type"),
                        company_uid = Str(el, "organizationUid") ?? Str(el, "mappedOrganizationUid") ?? Str(el, "companyUid"),
                        last_result = Str(el, "lastResult") ?? Str(el, "status") ?? Str(el, "result"),
                        last_run_at = Str(el, "lastRun") ?? Str(el, "lastEndTime") ?? Str(el, "lastRunTime"),
                        workloads = Int(el, "processedObjects") ?? Int(el, "objectsCount"),
                        extra = el.Clone()
                    });
                }
            }

            // diag : résultat de chaque chemin essayé, renvoyé avec la collecte
            var diag = new System.Text.StringBuilder();

            // ---------- 3. Dépôts de sauvegarde ----------
            // Le chemin des dépôts varie selon la version de la console : on les
            // essaie dans l'ordre et on garde le premier qui répond.
            var repos = new List<VeeamRepository>();
            // The paths are tried in order and the loop breaks after the first success, even if
            // that success holds zero items. If every path fails, repos stays empty, the attempts
            // are noted in diag, and the poll still succeeds.
            foreach (var reposPath in new[] {
                "/infrastructure/backupServers/repositories",
                "/infrastructure/repositories",
                "/infrastructure/backupInfrastructure/repositories" })
            {
                var (rpOk, rpErr, rpDoc) = await GetJsonAsync(http, apiRoot + reposPath + "?limit=500", ct);
                // Each attempt is written to diag as "ok" or the error text from GetJsonAsync.
                diag.Append($"repos[{reposPath}]={(rpOk ? "ok" : rpErr)}; ");
                if (!rpOk) continue;
                using (rpDoc)
                    foreach (var el in EnumerateData(rpDoc!.RootElement))
                    {
                        var uid = Str(el, "instanceUid") ?? Str(el, "id");
                        if (string.IsNullOrEmpty(uid)) continue;
                        repos.Add(new VeeamRepository {
                            repo_uid = uid, name = Str(el, "name"), type = Str(el, "type"),
                            capacity_bytes = Long(el, "capacity") ?? Long(el, "capacityBytes"),
                            free_bytes = Long(el, "freeSpace") ?? Long(el, "free"),
                            used_bytes = Long(el, "usedSpace") ?? Long(el, "used"),
                            backup_server_uid = Str(el, "backupServerUid") ?? Str(el, "managedServerUid"),
                            extra = el.Clone()
                        });
                    }
                // Reached only after a successful read, so the later fallback paths are skipped.
                break;
            }

            // ---------- 4. Workloads protégés ----------
            // On agrège trois catalogues (machines virtuelles, ordinateurs, partages
            // de fichiers) ; un chemin en échec est noté dans diag puis ignoré.
            var workloads = new List<VeeamWorkload>();
            // Each tuple pairs a catalogue path with the type label used when an element carries
            // neither "type" nor "platform".
            var wlPaths = new[] {
                ("/protectedWorkloads/virtualMachines", "VirtualMachine"),
                ("/protectedWorkloads/computers", "Computer"),
                ("/protectedWorkloads/fileShares", "FileShare")
            };
            foreach (var (wlPath, wlType) in wlPaths)
            {
                // Unlike companies and jobs, a failed catalogue only adds to diag and is skipped;
                // the others are still read.
                var (wlOk, wlErr, wlDoc) = await GetJsonAsync(http, apiRoot + wlPath + "?limit=500", ct);
                diag.Append($"wl[{wlType}]={(wlOk ? "ok" : wlErr)}; ");
                if (!wlOk) continue;
                using (wlDoc)
                foreach (var el in EnumerateData(wlDoc!.RootElement))
                {
                    var uid = Str(el, "instanceUid") ?? Str(el, "id");
                    if (string.IsNullOrEmpty(uid)) continue;
                    // A name falls back across name, displayName, vmName and computerName, since
                    // the three catalogues label their items differently.
                    workloads.Add(new VeeamWorkload {
                        workload_uid = uid,
                        name = Str(el, "name") ?? Str(el, "displayName") ?? Str(el, "vmName") ?? Str(el, "computerName"),
                        type = Str(el, "type") ?? Str(el, "platform") ?? wlType,
                        company_uid = Str(el, "organizationUid") ?? Str(el, "companyUid"),
                        // isProtected absent → true
                        is_protected = Bool(el, "isProtected") ?? true,
                        latest_restore_point = Str(el, "latestRestorePointDate") ?? Str(el, "lastRestorePointDate") ?? Str(el, "latestRestorePoint"),
                        restore_point_count = Int(el, "restorePointsCount") ?? Int(el, "restorePoints"),
                        size_bytes = Long(el, "totalRestorePointSize") ?? Long(el, "sourceSize") ?? Long(el, "provisionedSize") ?? Long(el, "size"),
                        extra = el.Clone()
                    });
                }
            }

            // ---------- 5. Serveurs de backup (avec version) ----------
            var servers = new List<VeeamServer>();
            // Servers are optional. A failure is recorded in diag and the list stays empty.
            var (srvOk, srvErr, srvDoc) = await GetJsonAsync(http, apiRoot + "/infrastructure/backupServers?limit=500", ct);
            diag.Append($"servers={(srvOk ? "ok" : srvErr)}; ");
            // The using applies only when srvOk is true, and that is also the only case in which
            // srvDoc is non-null.
            if (srvOk) using (srvDoc)
            {
                foreach (var el in EnumerateData(srvDoc!.RootElement))
                {
                    var uid = Str(el, "instanceUid") ?? Str(el, "id");
                    if (string.IsNullOrEmpty(uid)) continue;
                    servers.Add(new VeeamServer {
                        server_uid = uid, name = Str(el, "name"),
                        version = Str(el, "version") ?? Str(el, "buildVersion"),
                        status = Str(el, "status"),
                        company_uid = Str(el, "organizationUid") ?? Str(el, "companyUid"),
                        extra = el.Clone()
                    });
                }
            }

            // One summary line gives the counts plus the per-path diag, which helps explain empty
            // lists in an otherwise successful poll.
            _log.LogInformation("[veeam] {C} société(s), {J} job(s), {R} dépôt(s), {W} workload(s), {S} serveur(s) — {D}",
                companies.Count, jobs.Count, repos.Count, workloads.Count, servers.Count, diag.ToString());
            // Diag is filled only on this success path; failure results leave it null.
            return new PollResult(true, null, companies, jobs, repos, workloads, servers, diag.ToString());
        }
        catch (TaskCanceledException)
        {
            // Any timeout aborts the whole poll and discards the lists already read.
            return new PollResult(false, "Délai dépassé (console VSPC injoignable ?)", new(), new(), new(), new(), new());
        }
        catch (HttpRequestException ex)
        {
            return new PollResult(false, "Connexion impossible : " + ex.Message, new(), new(), new(), new(), new());
        }
        catch (Exception ex) { return new PollResult(false, ex.Message, new(), new(), new(), new(), new()); }
    }

    /// <summary>
    /// Returns the parsed document, or an error for 401/403, any other failure status, or a body
    /// that is not JSON. When paging info shows more items remain, it recurses with a growing
    /// offset and returns every page merged into one document.
    /// </summary>
    private static async Task<(bool ok, string? error, JsonDocument? doc)> GetJsonAsync(HttpClient http, string url, CancellationToken ct, int offset = 0)
    {
        // The offset is added with "&", so the url must already carry a query string; every caller
        // passes "?limit=500".
        using var resp = await http.GetAsync(offset == 0 ? url : $"{url}&offset={offset}", ct);
        // Auth failures are reported without reading the body, as a key refusal naming the /api/v3
        // path.
        if (resp.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            return (false, $"Clé API refusée (HTTP {(int)resp.StatusCode}) sur {Path(url)}", null);
        var txt = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
            return (false, $"HTTP {(int)resp.StatusCode} sur {Path(url)} : {Trunc(txt, 160)}", null);
        JsonDocument doc;
        try { doc = JsonDocument.Parse(txt); }
        catch (Exception ex) { return (false, "Réponse non-JSON sur " + Path(url) + " : " + ex.Message, null); }
        // Une page tient au plus « limit » éléments : les suivantes sont lues tant que
        // meta.pagingInfo.total n'est pas atteint, et rendues en une seule liste {"data":[...]}.
        int lus = offset + EnumerateData(doc.RootElement).Count();
        // Paging stops on an empty page (lus equals offset), on a non-object root, or when
        // meta.pagingInfo.total is missing or not greater than lus. For example, with total 1200
        // and pages of 500: offset 0 gives lus=500 and recurses; offset 500 gives lus=1000 and
        // recurses; offset 1000 gives lus=1200 and stops.
        if (lus == offset || doc.RootElement.ValueKind != JsonValueKind.Object
            || !(doc.RootElement.TryGetProperty("meta", out var meta) && meta.TryGetProperty("pagingInfo", out var pages)
                 && pages.TryGetProperty("total", out var total) && total.ValueKind == JsonValueKind.Number && total.GetInt64() > lus))
            return (true, null, doc);
        // The recursive call returns the merged document of all later pages, so each level
        // concatenates just two documents.
        var (suiteOk, suiteErr, suite) = await GetJsonAsync(http, url, ct, lus);
        // Both source documents are disposed after the merge, once their elements have been copied
        // out as raw-text nodes.
        using (doc) using (suite)
        {
            // A failure on any later page fails the whole list, and the pages already read are
            // discarded.
            if (!suiteOk) return (false, suiteErr, null);
            var data = new JsonArray(EnumerateData(doc.RootElement).Concat(EnumerateData(suite!.RootElement))
                .Select(e => JsonNode.Parse(e.GetRawText())).ToArray());
            // The merged document holds only "data"; meta, including paging info, is dropped, and
            // EnumerateData reads it like a single page.
            return (true, null, JsonDocument.Parse(new JsonObject { ["data"] = data }.ToJsonString()));
        }
    }

    /// <summary>Éléments d'une page {"data":[...]} ou d'un tableau nu ;
    /// toute autre forme ne donne aucun élément.</summary>
    private static IEnumerable<JsonElement> EnumerateData(JsonElement root)
    {
        // An object with a "data" array yields that array; a bare array yields itself; any other
        // shape yields nothing, so callers then find zero items.
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
            return data.EnumerateArray();
        if (root.ValueKind == JsonValueKind.Array) return root.EnumerateArray();
        return Array.Empty<JsonElement>();
    }
    /// <summary>
    /// Shortens a URL for messages to the part from "/api/v3" onward, so
    /// "…/api/v3/infrastructure/backupServers?limit=500" becomes
    /// "/api/v3/infrastructure/backupServers?limit=500". URLs without that part are returned whole.
    /// </summary>
    private static string Path(string url) { var i = url.IndexOf("/api/v3", StringComparison.Ordinal); return i < 0 ? url : url[i..]; }
    /// <summary>
    /// Null or empty input gives "". When n exceeds the length, the whole string comes back.
    /// </summary>
    private static string Trunc(string s, int n) => string.IsNullOrEmpty(s) ? "" : s[..Math.Min(n, s.Length)];
    /// <summary>
    /// Only JSON strings count. A number or null under the key gives null, which lets the ??
    /// fallback chains move on to the next property name.
    /// </summary>
    private static string? Str(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    /// <summary>
    /// Gives null for numbers that do not fit an Int32, fractions included, so the fallback chain
    /// tries the next key.
    /// </summary>
    private static int? Int(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : null;
    private static long? Long(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var i) ? i : null;
    /// <summary>
    /// Only true/false tokens count; strings such as "true" give null.
    /// </summary>
    private static bool? Bool(JsonElement e, string k) => e.TryGetProperty(k, out var v) && (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False) ? v.GetBoolean() : null;

    /// <summary>
    /// Builds a new client per call; the caller disposes it, and with it the handler. Cookies are
    /// off, the timeout is 25 seconds, the Bearer token is the given key or else ApiKey, and the
    /// client asks for JSON.
    /// </summary>
    private static HttpClient MakeClient(VeeamConfig cfg, string? key = null)
    {
        var handler = new HttpClientHandler { UseCookies = false };
        // With VerifyTls false, the callback accepts every server certificate, including
        // self-signed ones.
        if (!cfg.VerifyTls)
            handler.ServerCertificateCustomValidationCallback = (_, _, _, _) => true;
        var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(25) };
        http.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", key ?? cfg.ApiKey);
        http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        return http;
    }

    // ---------- DTO résultat ----------
    public sealed class VeeamCompany { public string? company_uid { get; set; } public string? name { get; set; } }
    /// <summary>
    /// Property names are snake_case as written. Each field holds the first value found among its
    /// fallback keys, and extra holds the cloned raw job.
    /// </summary>
    public sealed class VeeamJob
    {
        public string? job_uid { get; set; }
        public string? name { get; set; }
        public string? type { get; set; }
        public string? company_uid { get; set; }
        public string? last_result { get; set; }
        public string? last_run_at { get; set; }
        /// <summary>
        /// Filled from processedObjects, or objectsCount when that is absent.
        /// </summary>
        public int? workloads { get; set; }
        public JsonElement? extra { get; set; }
    }
    /// <summary>
    /// Byte counts come from capacity/freeSpace/usedSpace or their short alternatives, and stay
    /// null when neither key holds an Int64.
    /// </summary>
    public sealed class VeeamRepository
    {
        public string? repo_uid { get; set; }
        public string? name { get; set; }
        public string? type { get; set; }
        public long? capacity_bytes { get; set; }
        public long? free_bytes { get; set; }
        public long? used_bytes { get; set; }
        public string? backup_server_uid { get; set; }
        public JsonElement? extra { get; set; }
    }
    /// <summary>
    /// The workload type is the catalogue label only when the element has neither "type" nor
    /// "platform".
    /// </summary>
    public sealed class VeeamWorkload
    {
        public string? workload_uid { get; set; }
        public string? name { get; set; }
        public string? type { get; set; }
        public string? company_uid { get; set; }
        /// <summary>
        /// Set to true when isProtected is absent or is not a boolean.
        /// </summary>
        public bool? is_protected { get; set; }
        public string? latest_restore_point { get; set; }
        public int? restore_point_count { get; set; }
        public long? size_bytes { get; set; }
        public JsonElement? extra { get; set; }
    }
    /// <summary>
    /// The version falls back to buildVersion, and extra keeps the full cloned server element.
    /// </summary>
    public sealed class VeeamServer
    {
        public string? server_uid { get; set; }
        public string? name { get; set; }
        public string? version { get; set; }
        public string? status { get; set; }
        public string? company_uid { get; set; }
        public JsonElement? extra { get; set; }
    }
    /// <summary>
    /// Failure results carry empty lists rather than nulls. On early aborts, the lists already read
    /// (such as companies) may be kept.
    /// </summary>
    public sealed record PollResult(bool Ok, string? Error,
        List<VeeamCompany> Companies, List<VeeamJob> Jobs, List<VeeamRepository> Repositories,
        List<VeeamWorkload> Workloads, List<VeeamServer> Servers, string? Diag = null);
}
