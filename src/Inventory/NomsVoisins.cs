using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SyteVex.Inventory;

/// <summary>
/// Résout les noms d'hôte des appareils voisins trouvés par la découverte ARP, en
/// interrogeant chacun directement sur les deux protocoles de résolution locale :
/// d'abord NetBIOS (Node Status sur UDP 137 — les PC Windows, les NAS Synology),
/// puis mDNS (requête inverse sur UDP 5353 — Apple, Linux avec Avahi). Aucune
/// dépendance : deux paquets UDP écrits à la main.
///
/// On interroge l'appareil lui-même plutôt que de deviner, et tout résultat est validé :
/// uniquement sur un semblable du segment local (refus des adresses diffusées), et le
/// DNS est comparé (DNS inverse puis re-résolution) avant d'être retenu — ainsi le nom
/// d'échec des moteurs DNS (« serveur indisponible ») ne peut jamais apparaître comme
/// nom de machine.
///
/// Résultat mis en cache par couple adresse IP / adresse matérielle : un appareil déjà
/// résolu n'est pas interrogé de nouveau avant l'expiration de son entrée.
/// </summary>
public sealed class NomsVoisins
{
    // Délais d'attente des réponses, par protocole.
    private const int DelaiNetBiosMs = 600;
    /// <summary>
    /// mDNS gets the same short wait as NetBIOS because both protocols are tried one after the
    /// other for each device, so their delays add up per device.
    /// </summary>
    private const int DelaiMdnsMs = 600;
    private const int DelaiDnsMs = 2000;

    // Réponse trouvée : gardée un jour. Muet : un appareil éteint revient, et le
    // supervision retente sa résolution ; six heures suffisent.
    private static readonly long ValiditeNomMs = (long)TimeSpan.FromHours(24).TotalMilliseconds;
    private static readonly long ValiditeMuetMs = (long)TimeSpan.FromHours(6).TotalMilliseconds;
    private const int PauseEntreAppareilsMs = 400;
    private const int MaxCache = 4096;
    private const int MaxEnAttente = 1024;

    /// <summary>
    /// Nom is null for a device that stayed silent; the entry is still kept so that device is not
    /// queried again until Expire passes.
    /// </summary>
    private readonly record struct Entree(string? Nom, long Expire);

    private readonly ConcurrentDictionary<string, Entree> _cache = new();
    private readonly ConcurrentDictionary<string, byte> _enAttente = new();
    private readonly ConcurrentQueue<(string Ip, string Cle)> _file = new();
    /// <summary>
    /// This is 1 while a loop is draining the queue and 0 otherwise; it is only changed by
    /// CompareExchange or by the write in the finally block.
    /// </summary>
    private int _boucleActive;
    private int _nommes;
    private int _muets;

    public int Nommes => Volatile.Read(ref _nommes);
    public int Muets => Volatile.Read(ref _muets);
    public int EnAttente => _enAttente.Count;

    // Deux interfaces (Ethernet + Wi-Fi) exposent la même machine sous deux MAC : on
    // retient ce que l'entrée porte, pas de jugé de plus.
    private static string Cle(string ip, string mac) => ip + "|" + mac.ToUpperInvariant();

    /// <summary>Nom déjà résolu pour cet appareil, ou null.</summary>
    public string? NomConnu(string ip, string mac) => _cache.TryGetValue(Cle(ip, mac), out var e) ? e.Nom : null;

    /// <summary>
    /// Met l'appareil en file de résolution s'il ne l'est pas déjà. N'attend pas :
    /// la cartographie applique le premier nom revenu sur le prochain cycle.
    /// </summary>
    public void Demander(string ip, string mac)
    {
        if (!Interrogeable(ip, mac)) return;
        var cle = Cle(ip, mac);
        var maintenant = Environment.TickCount64;
        // A live entry, even a silent one, blocks a new query; only an expired entry lets the
        // device be queued again.
        if (_cache.TryGetValue(cle, out var existante) && existante.Expire > maintenant) return;
        if (_enAttente.Count >= MaxEnAttente) return; // file pleine : le prochain cycle reprendra

        // When the cache is full, only expired entries are removed; if all 4096 are still valid,
        // the request is dropped rather than evicting a live name.
        if (_cache.Count >= MaxCache)
        {
            foreach (var kv in _cache)
                if (kv.Value.Expire <= maintenant) _cache.TryRemove(kv.Key, out _);
            if (_cache.Count >= MaxCache) return;
        }

        // TryAdd on the pending set is what removes duplicates: two calls for the same key between
        // the checks above still queue the device only once.
        if (!_enAttente.TryAdd(cle, 0)) return;
        _file.Enqueue((ip, cle));
        LancerBoucle();
    }

    private void LancerBoucle()
    {
        // Only the caller that moves the flag from 0 to 1 starts a loop, so at most one loop
        // queries devices at any time.
        if (Interlocked.CompareExchange(ref _boucleActive, 1, 0) == 0)
            _ = Task.Run(BoucleAsync);
    }

    private async Task BoucleAsync()
    {
        try
        {
            while (_file.TryDequeue(out var item))
            {
                string? nom = null;
                // Any failure counts as silence: the device is cached with the six-hour validity
                // and is still removed from the pending set below.
                try { nom = await NommerAsync(IPAddress.Parse(item.Ip)).ConfigureAwait(false); } catch { /* sans objet */ }
                // The expiry is based on TickCount64, which is monotonic, so a change to the wall
                // clock neither extends nor shortens the cache entries.
                _cache[item.Cle] = new Entree(nom, Environment.TickCount64 + (nom != null ? ValiditeNomMs : ValiditeMuetMs));
                _enAttente.TryRemove(item.Cle, out _);
                if (nom != null) Interlocked.Increment(ref _nommes); else Interlocked.Increment(ref _muets);
                // The pause spaces out the packets: 1024 queued devices take at least about seven
                // minutes to go through.
                await Task.Delay(PauseEntreAppareilsMs).ConfigureAwait(false);
            }
        }
        finally
        {
            // Relâcher puis relancer si l'inventaire a empilé entre-temps, afin que le
            // dernier élément ajouté juste avant soit traité.
            Volatile.Write(ref _boucleActive, 0);
            // Without this check, an item enqueued after the last TryDequeue but before the flag
            // is released would wait until the next Demander call.
            if (!_file.IsEmpty) LancerBoucle();
        }
    }

    /// <summary>
    /// Appareil interrogeable : un semblable du segment local, pas une adresse diffusée.
    /// </summary>
    internal static bool Interrogeable(string ip, string mac)
    {
        if (!IPAddress.TryParse(ip, out var addr) || addr.AddressFamily != AddressFamily.InterNetwork) return false;
        var o = addr.GetAddressBytes();
        bool ok = o[0] == 10
                  || (o[0] == 172 && o[1] >= 16 && o[1] <= 31)
                  || (o[0] == 192 && o[1] == 168);
        // The check looks only at the last octet, so on a /24 network .0 and .255 are refused; on
        // wider networks these addresses can belong to real hosts and are refused too.
        if (!ok || o[3] == 0 || o[3] == 255) return false; // réseau, ou diffusée
        var hex = mac.Replace("-", "").Replace(":", "");
        if (hex.Length != 12) return false;
        // These are the all-zero address and the broadcast address ff:ff:ff:ff:ff:ff.
        if (hex.All(c => c == '0') || hex.All(c => c == 'f' || c == 'F')) return false; // zéros, broadcast
        // The low bit of the first octet is the group bit; for example 01:00:5E:… is odd, so it is
        // refused.
        return byte.TryParse(hex.AsSpan(0, 2), NumberStyles.HexNumber, null, out var premier)
               && (premier & 1) == 0; // premier octet pair : jamais multicast
    }

    /// <summary>NetBIOS d'abord, mDNS ensuite, DNS en dernier recours confirmé.</summary>
    public static async Task<string?> NommerAsync(IPAddress ip)
    {
        byte[] req = RequeteNetBios(out ushort id);
        // The response id must match the request id, so a late reply to an earlier query is not
        // taken as this device's name.
        var nom = Propre(LireNetBios(await EchangerAsync(ip, 137, req, DelaiNetBiosMs).ConfigureAwait(false), id));
        if (nom != null) return nom;

        req = RequeteMdns(ip, out id);
        nom = Propre(LireMdns(await EchangerAsync(ip, 5353, req, DelaiMdnsMs).ConfigureAwait(false), id));
        if (nom != null) return nom;

        return await DnsConfirmeAsync(ip).ConfigureAwait(false);
    }

    // `IPHostEntry.HostName` peut contenir n'importe quoi — le nom d'échec des moteurs
    // DNS (« serveur indisponible »), des chaînes recopiées d'une réponse. Chaque nom
    // est donc vérifié après réponse : il ne gagne que si sa résolution en retour
    // redonne l'adresse interrogée.
    private static async Task<string?> DnsConfirmeAsync(IPAddress ip)
    {
        try
        {
            var tache = Dns.GetHostEntryAsync(ip);
            // On a timeout, GetHostEntryAsync keeps running in the background; its result is
            // simply ignored.
            if (await Task.WhenAny(tache, Task.Delay(DelaiDnsMs)).ConfigureAwait(false) != tache || !tache.IsCompletedSuccessfully) return null; // aucune réponse : pas de nom de remplacement
            var entree = tache.Result;
            if (!entree.AddressList.Any(a => a.Equals(ip))) return null;
            var nom = entree.HostName;
            int point = nom.IndexOf('.');
            // Only the first label is kept: "pc12.corp.lan" becomes "pc12", the same form as the
            // NetBIOS and mDNS names.
            return Propre(point > 0 ? nom[..point] : nom);
        }
        catch { return null; }
    }

    /// <summary>
    /// Un échange UDP borné : réponse, ou null au bout du délai. `UdpClient.ReceiveAsync`
    /// n'accepte pas de délai — sans annulation, un appareil muet garderait un
    /// socket ouvert indéfiniment.
    /// </summary>
    private static async Task<byte[]?> EchangerAsync(IPAddress ip, int port, byte[] requete, int delaiMs)
    {
        try
        {
            using var udp = new UdpClient(AddressFamily.InterNetwork);
            // Connect lets the socket accept replies only from this address and port; datagrams
            // from elsewhere are discarded.
            udp.Connect(ip, port);
            await udp.SendAsync(requete, requete.Length).ConfigureAwait(false);
            using var cts = new CancellationTokenSource(delaiMs);
            var r = await udp.ReceiveAsync(cts.Token).ConfigureAwait(false);
            return r.Buffer;
        }
        catch { return null; }
    }

    // « CK » suivi de trente « A » : le nom-réseau NetBIOS « * » codé (chaque octet
    // devient deux lettres, fin remplie de zéros), 32 caractères — la requête de
    // l'état du nœud. L'appareil répond avec ses noms en clair.
    private static readonly byte[] NomEtoile = Encoding.ASCII.GetBytes("CKAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA");

    internal static byte[] RequeteNetBios(out ushort id)
    {
        // The id is never 0, because LireMdns also accepts 0 as a valid id.
        id = (ushort)Random.Shared.Next(1, 65535);
        // The packet is 50 bytes: a 12-byte header, 34 bytes for the encoded name (length byte, 32
        // characters, terminating zero), then a 2-byte type and a 2-byte class.
        var p = new byte[50];
        p[0] = (byte)(id >> 8);
        p[1] = (byte)id;
        p[5] = 0x01; // une question
        p[12] = 0x20; // longueur du nom codé
        Buffer.BlockCopy(NomEtoile, 0, p, 13, 32);
        p[47] = 0x21; // type NBSTAT
        p[49] = 0x01; // classe IN
        return p;
    }

    /// <summary>Premier nom d'hôte d'une réponse NBSTAT : unique, actif, non fonction.</summary>
    internal static string? LireNetBios(byte[]? r, ushort id)
    {
        // The id is compared before the counts are read, so any packet under 12 bytes or with a
        // foreign id is rejected.
        if (r == null || r.Length < 12 || ((r[0] << 8) | r[1]) != id) return null;
        int nbNoms = (r[4] << 8) | r[5];
        int nbRrs = (r[6] << 8) | r[7];
        if (nbRrs < 1) return null;
        int o = 12;
        for (int i = 0; i < nbNoms; i++) { o = SauterNom(r, o); if (o < 0) return null; o += 4; }
        o = SauterNom(r, o);
        // The 11 bytes are type(2), class(2), TTL(4), data length(2) and the name-count byte; they
        // must all fit before any of them is read.
        if (o < 0 || o + 11 > r.Length) return null;
        if (((r[o] << 8) | r[o + 1]) != 0x0021) return null;
        o += 10; // type + classe + ttl + longueur
        int nb = r[o++];
        string? reserve = null;
        // Each entry is 18 bytes: a 15-character name, a suffix byte and 2 flag bytes. A truncated
        // packet ends the loop instead of reading past its end.
        for (int i = 0; i < nb && o + 18 <= r.Length; i++, o += 18)
        {
            var nom = Encoding.Latin1.GetString(r, o, 15).TrimEnd(' ', '\0');
            // The high bit of the first flag byte marks a group name, such as a workgroup; those
            // names are not machine names.
            bool groupe = (r[o + 16] & 0x80) != 0;
            if (groupe || nom.Length == 0) continue;
            if (r[o + 15] == 0x00) return nom; // poste de travail : le nom recherché
            // 0x20 : serveur de partage — repli si aucun nom 0x00 n'existe.
            if (r[o + 15] == 0x20 && reserve == null) reserve = nom;
        }
        return reserve;
    }

    /// <summary>Requête de résolution inverse mDNS (UDP 5353) pour l'adresse IPv4.</summary>
    internal static byte[] RequeteMdns(IPAddress ip, out ushort id)
    {
        id = (ushort)Random.Shared.Next(1, 65535);
        var o = ip.GetAddressBytes();
        var p = new List<byte>(64)
        {
            (byte)(id >> 8), (byte)id,
            0x00, 0x00, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };
        foreach (var etiquette in new[] { o[3].ToString(), o[2].ToString(), o[1].ToString(), o[0].ToString(), "in-addr", "arpa" })
        {
            p.Add((byte)etiquette.Length);
            p.AddRange(Encoding.ASCII.GetBytes(etiquette));
        }
        p.Add(0x00);
        // In 0x8001, the high bit of the class asks for a unicast reply, so the answer comes back
        // to this socket and not to the multicast group.
        p.AddRange(new byte[] { 0x00, 0x0C, 0x80, 0x01 }); // PTR, classe IN + unicast-response
        return p.ToArray();
    }

    /// <summary>Nom d'une réponse mDNS : premier PTR rencontré.</summary>
    internal static string? LireMdns(byte[]? r, ushort id)
    {
        if (r == null || r.Length < 12) return null;
        int rid = (r[0] << 8) | r[1];
        if (rid != id && rid != 0) return null; // multi-diffusion : id souvent recopié, parfois 0
        int questions = (r[4] << 8) | r[5];
        // Answers, authority and additional records are scanned as one run, because some
        // responders put the PTR only in the additional records.
        int nbRrs = ((r[6] << 8) | r[7]) + ((r[8] << 8) | r[9]) + ((r[10] << 8) | r[11]);
        int o = 12;
        for (int i = 0; i < questions; i++) { o = SauterNom(r, o); if (o < 0) return null; o += 4; }
        for (int i = 0; i < nbRrs; i++)
        {
            o = SauterNom(r, o);
            if (o < 0 || o + 10 > r.Length) return null;
            int type = (r[o] << 8) | r[o + 1];
            int longueur = (r[o + 8] << 8) | r[o + 9];
            o += 10;
            if (o + longueur > r.Length) return null;
            // LireNom receives the whole packet so it can follow compression pointers that point
            // before the current record.
            if (type == 12) return LireNom(r, o); // PTR
            o += longueur;
        }
        return null;
    }

    /// <summary>Position juste après un nom (un pointeur de compression termine le nom).</summary>
    private static int SauterNom(byte[] r, int o)
    {
        while (o < r.Length)
        {
            int lg = r[o];
            if (lg == 0) return o + 1;
            if ((lg & 0xC0) == 0xC0)
            {
                // A pointer takes two bytes; if the second byte is past the end of the packet, the
                // name is treated as malformed.
                if (o + 2 > r.Length) return -1;
                return o + 2;
            }
            o += 1 + lg;
        }
        return -1;
    }

    private static string? LireNom(byte[] r, int o)
    {
        var bouts = new List<string>();
        int sauts = 0;
        while (o >= 0 && o < r.Length)
        {
            int lg = r[o];
            if (lg == 0) return string.Join('.', bouts);
            if ((lg & 0xC0) == 0xC0)
            {
                // The 16-jump limit stops pointer loops, such as a pointer that targets itself,
                // from running forever.
                if (o + 1 >= r.Length || ++sauts > 16) return null;
                o = ((lg & 0x3F) << 8) | r[o + 1];
            }
            else
            {
                if (o + 1 + lg > r.Length) return null;
                bouts.Add(Encoding.UTF8.GetString(r, o + 1, lg));
                o += 1 + lg;
            }
        }
        return null;
    }

    /// <summary>Nettoie un nom reçu : retire le suffixe .local, écarte les adresses.</summary>
    internal static string? Propre(string? brut)
    {
        if (string.IsNullOrWhiteSpace(brut)) return null;
        var nom = brut.Trim().TrimEnd('.');
        // nom[..^6] removes the 6 characters of ".local": "imac.local" becomes "imac".
        if (nom.EndsWith(".local", StringComparison.OrdinalIgnoreCase)) nom = nom[..^6];
        // Caractères de contrôle écartés.
        var sb = new StringBuilder(nom.Length);
        foreach (var c in nom)
            if (!char.IsControl(c)) sb.Append(c);
        nom = sb.ToString().Trim();
        // A name that parses as an IP address is refused, because some responders return the
        // address itself as the name.
        if (nom.Length == 0 || IPAddress.TryParse(nom, out _)) return null;
        // Names are cut to 63 characters, the length limit of a DNS label.
        return nom.Length <= 63 ? nom : nom[..63];
    }
}
