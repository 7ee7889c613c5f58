using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using SIPSorcery.Net;
using SyteVex.Remote.Encoders;

namespace SyteVex.Remote;

// Messages des canaux de données : un objet JSON par message, « type » en donne la forme.
//
// Navigateur → poste (canal « input », et aussi « control ») :
//   {"type":"touche","code":"KeyA","key":"a","bas":true,"ctrl":false,"alt":false,"altgr":false}
//       code et key : ceux du KeyboardEvent ; bas : appui (true) ou relâché (false)
//   {"type":"souris","action":"deplacer"|"appui"|"relache"|"molette","x":0.5,"y":0.25,"bouton":0,"delta":120}
//       x, y : position dans l'image, en fraction de sa largeur et de sa hauteur (0..1) ;
//       bouton : celui du MouseEvent (0 gauche, 1 milieu, 2 droit) ;
//       delta : molette en unités Windows (120 par cran, positif en s'éloignant de l'utilisateur)
//   {"type":"presse_papiers","texte":"..."}   texte que le technicien met dans le presse-papiers du poste
//   {"type":"image_cle"}                      un décodeur qui rejoint : image-clé (h264) ou écran complet (tuiles)
//
// Poste → navigateur (canal « control ») :
//   {"type":"ecran","moteur":"h264"|"tuiles","largeur":1920,"hauteur":1080}
//       au début de chaque capture ; en h264 les images passent par la piste vidéo
//   {"type":"tuile","x":0,"y":0,"largeur":256,"hauteur":256,"png":"<base64>"}   pixels d'une zone de l'image
//   {"type":"deplacement","x":0,"y":160,"largeur":640,"hauteur":300,"versX":0,"versY":100}
//       défilement : la zone de l'image affichée est recopiée en (versX, versY), avant les tuiles qui suivent

/// <summary>
/// Pixels et entrées d'une session de prise en main : la capture de l'écran dans le moteur que
/// choisit <see cref="CapaciteVideo"/>, les frappes et la souris du technicien, le presse-papiers,
/// la fenêtre de premier plan, le bureau sécurisé et les fichiers, notés dans le journal d'activité.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class SeanceMedia : IAsyncDisposable
{
    private const int ImagesParSeconde = 30;
    private const int PasMs = 1000 / ImagesParSeconde;
    // Tant que le navigateur signale des pertes, la cadence tombe à 10 images par seconde.
    private const int PasPerteMs = 100;
    private const int DebitKbps = 4000;
    // Capture impossible ou perdue (bureau sécurisé, changement de résolution) : nouvel essai.
    private const int ReessaiMs = 2000;

    private readonly ILogger _log;
    private readonly string _id;
    private readonly WebRtcPeer _pair;
    private readonly SessionActivityLog _activite;
    private readonly Action _injectionRefusee;
    private readonly CancellationTokenSource _fin = new();
    private readonly TaskCompletionSource<RTCDataChannel> _canal = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly SessionFileWatcher _fichiers;
    private Task _capture = Task.CompletedTask, _surveillance = Task.CompletedTask;
    private double _perte;
    private int _cleDemandee, _refus, _echecsEnvoi;
    private volatile bool _securise;

    public SeanceMedia(ILogger log, string sessionId, WebRtcPeer pair, SessionActivityLog activite, Action injectionRefusee)
    {
        _log = log;
        _id = sessionId;
        _pair = pair;
        _activite = activite;
        _injectionRefusee = injectionRefusee;
        _fichiers = new SessionFileWatcher(activite, log);
    }

    /// <summary>Lance la capture, la surveillance du poste et celle des fichiers, pour la vie de la session.</summary>
    public void Demarrer()
    {
        _pair.DataChannelOpened += canal => _canal.TrySetResult(canal);
        _pair.TextMessageReceived += Recu;
        _pair.PerteRapportee += perte => Volatile.Write(ref _perte, perte);
        // Le parcours des racines peut être long : Dispose peut survenir pendant Start, qui le gère.
        _ = Task.Run(() => _fichiers.Start(SessionFileWatcher.ResolveRoots()));
        _capture = Task.Factory.StartNew(Capturer, TaskCreationOptions.LongRunning);
        _surveillance = SurveillerAsync(_fin.Token);
    }

    public async ValueTask DisposeAsync()
    {
        _fin.Cancel();
        try { await Task.WhenAll(_capture, _surveillance); }
        catch (Exception ex) { _log.LogDebug(ex, "[remote] Fin de la capture de la session {Id}", _id); }
        _fichiers.Dispose();
    }

    // ── Capture ──

    /// <summary>
    /// L'écran est ouvert dès le début de la session ; aucune image ne sort avant l'ouverture du
    /// canal de données. Une capture impossible ou perdue est signalée, puis réessayée.
    /// </summary>
    private void Capturer()
    {
        var ct = _fin.Token;
        bool signalee = false;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var ecran = new ScreenCaptureDxgi();
                signalee = false;
                var canal = _canal.Task.WaitAsync(ct).GetAwaiter().GetResult();
                Diffuser(ecran, canal, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception ex)
            {
                if (!signalee)
                {
                    signalee = true;
                    _log.LogWarning("[remote] Capture impossible pour la session {Id} : {Msg} — nouvel essai toutes les {S} s",
                        _id, ex.Message, ReessaiMs / 1000);
                    RemoteLog.Write(_id, $"capture impossible : {ex.Message} ({ScreenCaptureDxgi.LastInitDiag})");
                }
                ct.WaitHandle.WaitOne(ReessaiMs);
            }
        }
    }

    /// <summary>L'encodeur H.264, ou null quand aucun ne se construit : la capture passe alors aux tuiles.</summary>
    private IFrameEncoder? EncodeurH264(int w, int h)
    {
        try { return FrameEncoderFactory.Create(w, h, DebitKbps, ImagesParSeconde, _log); }
        catch (Exception ex)
        {
            _log.LogWarning("[remote] H.264 indisponible pour la session {Id} : {Msg} — moteur tuiles", _id, ex.Message);
            return null;
        }
    }

    private void Diffuser(ScreenCaptureDxgi ecran, RTCDataChannel canal, CancellationToken ct)
    {
        int w = ecran.Width, h = ecran.Height;
        var moteur = CapaciteVideo.MoteurRecommande;
        using var encodeur = moteur == "h264" ? EncodeurH264(w, h) : null;
        if (encodeur is null) moteur = "tuiles";
        var tuiles = encodeur is null ? new MoteurTuiles(w, h) : null;
        Envoyer(canal, Json(new { type = "ecran", moteur, largeur = tuiles?.Largeur ?? w, hauteur = tuiles?.Hauteur ?? h }));
        RemoteLog.Write(_id, $"capture {moteur} {w}x{h}{(encodeur is null ? "" : $" ({encodeur.Name})")}");
        // Le navigateur arrive : la première image est complète.
        Volatile.Write(ref _cleDemandee, 1);
        var bgra = new byte[w * h * 4];
        long precedente = 0, images = 0, debutCapture = Stopwatch.GetTimestamp();
        try
        {
            while (!ct.IsCancellationRequested)
            {
                long debut = Stopwatch.GetTimestamp();
                var image = ecran.CaptureFrame();
                if (image is not null)
                {
                    Copier(image, bgra);
                    bool cle = Interlocked.Exchange(ref _cleDemandee, 0) == 1;
                    if (encodeur is not null)
                    {
                        var nal = encodeur.EncodeBgra(bgra, cle);
                        if (nal.Length > 0)
                        {
                            // Durée RTP (90 kHz) : le temps écoulé depuis l'image précédente.
                            long maintenant = Stopwatch.GetTimestamp();
                            _pair.SendH264Frame(nal, precedente == 0 ? 90_000 / ImagesParSeconde
                                : (uint)((maintenant - precedente) * 90_000 / Stopwatch.Frequency));
                            precedente = maintenant;
                        }
                    }
                    else
                        foreach (var m in tuiles!.Image(bgra, cle)) Envoyer(canal, m);
                    images++;
                }
                int pas = Volatile.Read(ref _perte) > 0 ? PasPerteMs : PasMs;
                var reste = pas - (int)Stopwatch.GetElapsedTime(debut).TotalMilliseconds;
                if (reste > 0) ct.WaitHandle.WaitOne(reste);
            }
        }
        finally
        {
            var duree = Stopwatch.GetElapsedTime(debutCapture);
            RemoteLog.Write(_id, $"capture arrêtée : {images} images en {duree.TotalSeconds:0} s, dernier mode {ScreenCaptureDxgi.LastFrameMode}");
        }
    }

    /// <summary>Le bitmap de la capture (32 bits, lignes de largeur × 4 octets) en BGRA.</summary>
    private static void Copier(Bitmap image, byte[] bgra)
    {
        var d = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try { Marshal.Copy(d.Scan0, bgra, 0, bgra.Length); }
        finally { image.UnlockBits(d); }
    }

    private void Envoyer(RTCDataChannel canal, string message)
    {
        try { canal.send(message); }
        catch (Exception ex)
        {
            // Premier échec et tous les 100 ensuite.
            if (_echecsEnvoi++ % 100 == 0)
                _log.LogWarning("[remote] Envoi sur le canal « control » en échec ({N}e) : {Msg}", _echecsEnvoi, ex.Message);
        }
    }

    private static string Json(object message) => JsonSerializer.Serialize(message);

    /// <summary>
    /// Moteur « tuiles » : l'écran, réduit au-delà de <see cref="LargeurMax"/>, est comparé au miroir
    /// de ce qu'affiche le navigateur ; un défilement part en déplacement, le reste en tuiles PNG.
    /// </summary>
    internal sealed class MoteurTuiles
    {
        private const int LargeurMax = 1920;
        private const int ZonesMax = 24;
        private const int Cote = TuilesV2.Bloc * 4;
        private readonly int _ecranL, _ecranH;
        private readonly byte[]? _reduite;
        private byte[]? _miroir;
        private readonly List<Rectangle> _zones = new();

        public int Largeur { get; }
        public int Hauteur { get; }

        public MoteurTuiles(int largeurEcran, int hauteurEcran)
        {
            (_ecranL, _ecranH) = (largeurEcran, hauteurEcran);
            (Largeur, Hauteur) = largeurEcran > LargeurMax
                ? (LargeurMax, Math.Max(1, hauteurEcran * LargeurMax / largeurEcran)) : (largeurEcran, hauteurEcran);
            if (Largeur != largeurEcran) _reduite = new byte[Largeur * Hauteur * 4];
        }

        /// <summary>Messages qui amènent l'image du navigateur à cet écran ; <paramref name="complete"/> : tout l'écran.</summary>
        public List<string> Image(byte[] ecran, bool complete)
        {
            var neuf = ecran;
            if (_reduite is not null)
            {
                ReductionRapide.Reduire(ecran, _ecranL, _ecranH, _ecranL * 4, Largeur, Hauteur, _reduite);
                neuf = _reduite;
            }
            var messages = new List<string>();
            bool entier = _miroir is null || complete || !TuilesV2.ZonesChangees(_miroir, neuf, Largeur, Hauteur, _zones, ZonesMax);
            if (!entier && _zones.Count > 0)
            {
                if (TuilesV2.DetecterDefilement(_miroir!, neuf, Largeur, Hauteur, _zones.MaxBy(z => z.Width * z.Height),
                        out var source, out var vers))
                {
                    messages.Add(Json(new { type = "deplacement", x = source.X, y = source.Y, largeur = source.Width,
                        hauteur = source.Height, versX = vers.X, versY = vers.Y }));
                    TuilesV2.AppliquerDeplacement(_miroir!, Largeur, source, vers);
                    // Ne reste à envoyer que ce qui diffère encore après la recopie.
                    entier = !TuilesV2.ZonesChangees(_miroir!, neuf, Largeur, Hauteur, _zones, ZonesMax);
                }
                TuilesV2.Fusionner(_zones, ZonesMax);
            }
            if (entier)
            {
                _miroir ??= new byte[neuf.Length];
                messages.Clear();
                _zones.Clear();
                _zones.Add(new Rectangle(0, 0, Largeur, Hauteur));
            }
            foreach (var z in _zones)
            {
                for (int y = z.Top; y < z.Bottom; y += Cote)
                    for (int x = z.Left; x < z.Right; x += Cote)
                    {
                        var t = Rectangle.FromLTRB(x, y, Math.Min(x + Cote, z.Right), Math.Min(y + Cote, z.Bottom));
                        messages.Add(Json(new { type = "tuile", x, y, largeur = t.Width, hauteur = t.Height,
                            png = Convert.ToBase64String(TuilesV2.Png(neuf, Largeur, t)) }));
                    }
                for (int y = z.Top; y < z.Bottom; y++)
                    Buffer.BlockCopy(neuf, (y * Largeur + z.X) * 4, _miroir!, (y * Largeur + z.X) * 4, z.Width * 4);
            }
            return messages;
        }
    }

    // ── Entrées du technicien ──

    private void Recu(string brut)
    {
        try
        {
            using var doc = JsonDocument.Parse(brut);
            var m = doc.RootElement;
            switch (CommandExecutor.Texte(m, "type"))
            {
                case "touche": Touche(m); break;
                case "souris": Souris(m); break;
                case "presse_papiers": PressePapiers(CommandExecutor.Texte(m, "texte")); break;
                case "image_cle": Volatile.Write(ref _cleDemandee, 1); break;
            }
        }
        catch (Exception ex) { _log.LogDebug(ex, "[remote] Message illisible sur la session {Id}", _id); }
    }

    private void Touche(JsonElement m)
    {
        var code = CommandExecutor.Texte(m, "code") ?? "";
        var key = CommandExecutor.Texte(m, "key") ?? "";
        bool bas = CommandExecutor.Booleen(m, "bas");
        var entrees = EntreesTouche(code, key, bas);
        if (entrees.Length == 0 || !Injecter(entrees) || !bas) return;
        _activite.OnKey(code, key, CommandExecutor.Booleen(m, "ctrl"), CommandExecutor.Booleen(m, "alt"),
            CommandExecutor.Booleen(m, "altgr"), _securise);
    }

    // Touches nommées (KeyboardEvent.code) : touche virtuelle Windows, touche étendue ou non.
    private static readonly Dictionary<string, (ushort Vk, bool Etendue)> Nommees = new()
    {
        ["Enter"] = (0x0D, false), ["NumpadEnter"] = (0x0D, true), ["Backspace"] = (0x08, false), ["Tab"] = (0x09, false),
        ["Escape"] = (0x1B, false), ["Space"] = (0x20, false), ["PageUp"] = (0x21, true), ["PageDown"] = (0x22, true),
        ["End"] = (0x23, true), ["Home"] = (0x24, true), ["ArrowLeft"] = (0x25, true), ["ArrowUp"] = (0x26, true),
        ["ArrowRight"] = (0x27, true), ["ArrowDown"] = (0x28, true), ["PrintScreen"] = (0x2C, true), ["Insert"] = (0x2D, true),
        ["Delete"] = (0x2E, true), ["MetaLeft"] = (0x5B, true), ["MetaRight"] = (0x5C, true), ["ContextMenu"] = (0x5D, true),
        ["CapsLock"] = (0x14, false), ["NumLock"] = (0x90, true), ["ShiftLeft"] = (0xA0, false), ["ShiftRight"] = (0xA1, false),
        ["ControlLeft"] = (0xA2, false), ["ControlRight"] = (0xA3, true), ["AltLeft"] = (0xA4, false), ["AltRight"] = (0xA5, true),
    };

    /// <summary>
    /// Touches nommées et F1–F24 par leur touche virtuelle ; les lettres par la touche virtuelle de
    /// leur libellé (les raccourcis restent justes quelle que soit la disposition du clavier) ; tout
    /// autre caractère tel quel (Unicode). Rien pour une touche morte ou inconnue.
    /// </summary>
    private static INPUT[] EntreesTouche(string code, string key, bool bas)
    {
        uint haut = bas ? 0 : KEYEVENTF_KEYUP;
        static INPUT Clavier(ushort vk, ushort scan, uint drapeaux) =>
            new() { type = INPUT_KEYBOARD, u = new() { ki = new() { wVk = vk, wScan = scan, dwFlags = drapeaux } } };
        if (Nommees.TryGetValue(code, out var n))
            return [Clavier(n.Vk, 0, haut | (n.Etendue ? KEYEVENTF_EXTENDEDKEY : 0))];
        if (code.Length is 2 or 3 && code[0] == 'F' && int.TryParse(code[1..], out var f) && f is >= 1 and <= 24)
            return [Clavier((ushort)(0x6F + f), 0, haut)];
        if (key.Length == 1 && char.IsAsciiLetter(key[0]))
            return [Clavier(char.ToUpperInvariant(key[0]), 0, haut)];
        if (!(key.Length == 1 && !char.IsControl(key[0]) || key.Length == 2 && char.IsSurrogatePair(key, 0))) return [];
        return key.Select(c => Clavier(0, c, haut | KEYEVENTF_UNICODE)).ToArray();
    }

    private void Souris(JsonElement m)
    {
        int bouton = m.TryGetProperty("bouton", out var b) && b.TryGetInt32(out var nb) ? nb : 0;
        uint? action = CommandExecutor.Texte(m, "action") switch
        {
            "deplacer" => 0,
            "molette" => MOUSEEVENTF_WHEEL,
            "appui" => bouton switch { 0 => 0x0002u, 1 => 0x0020u, 2 => 0x0008u, _ => null },
            "relache" => bouton switch { 0 => 0x0004u, 1 => 0x0040u, 2 => 0x0010u, _ => null },
            _ => null,
        };
        if (action is not { } drapeaux) return;
        static int Coord(JsonElement m, string nom) =>
            (int)(Math.Clamp(m.TryGetProperty(nom, out var v) && v.TryGetDouble(out var d) ? d : 0, 0, 1) * 65535);
        int delta = m.TryGetProperty("delta", out var dl) && dl.TryGetInt32(out var nd) ? nd : 0;
        Injecter([new INPUT
        {
            type = INPUT_MOUSE,
            u = new()
            {
                mi = new()
                {
                    // Coordonnées absolues 0..65535 de l'écran principal, celui que la capture retient.
                    dx = Coord(m, "x"), dy = Coord(m, "y"),
                    mouseData = drapeaux == MOUSEEVENTF_WHEEL ? unchecked((uint)delta) : 0,
                    dwFlags = drapeaux | MOUSEEVENTF_MOVE | MOUSEEVENTF_ABSOLUTE,
                },
            },
        }]);
    }

    /// <summary>Injecte les entrées ; un refus (bureau inaccessible, hors Windows) est compté.</summary>
    private bool Injecter(INPUT[] entrees)
    {
        string? motif;
        try
        {
            if (SendInput((uint)entrees.Length, entrees, Marshal.SizeOf<INPUT>()) == entrees.Length)
            {
                _activite.MarkInput();
                return true;
            }
            motif = $"erreur Windows {Marshal.GetLastWin32Error()}";
        }
        catch (Exception ex) { motif = ex.Message; }
        _injectionRefusee();
        // Premier refus et tous les 100 ensuite.
        if (_refus++ % 100 == 0)
            _log.LogWarning("[remote] Injection refusée ({N}e) pour la session {Id} : {Motif}", _refus, _id, motif);
        return false;
    }

    private void PressePapiers(string? texte)
    {
        if (string.IsNullOrEmpty(texte)) return;
        try
        {
            if (!OpenClipboard(0)) throw new InvalidOperationException($"OpenClipboard : erreur {Marshal.GetLastWin32Error()}");
            try
            {
                EmptyClipboard();
                var bloc = GlobalAlloc(GMEM_MOVEABLE, (nuint)((texte.Length + 1) * 2));
                var p = bloc == 0 ? 0 : GlobalLock(bloc);
                if (p == 0)
                {
                    if (bloc != 0) GlobalFree(bloc);
                    throw new InvalidOperationException($"GlobalAlloc : erreur {Marshal.GetLastWin32Error()}");
                }
                Marshal.Copy((texte + '\0').ToCharArray(), 0, p, texte.Length + 1);
                GlobalUnlock(bloc);
                // Accepté, le bloc appartient au presse-papiers ; refusé, il reste à libérer.
                if (SetClipboardData(CF_UNICODETEXT, bloc) == 0)
                {
                    GlobalFree(bloc);
                    throw new InvalidOperationException($"SetClipboardData : erreur {Marshal.GetLastWin32Error()}");
                }
            }
            finally { CloseClipboard(); }
            _activite.OnClipboard(texte);
        }
        catch (Exception ex) { _log.LogWarning("[remote] Presse-papiers du poste non écrit pour la session {Id} : {Msg}", _id, ex.Message); }
    }

    // ── Ce que voit la session : bureau sécurisé et fenêtre de premier plan ──

    private async Task SurveillerAsync(CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows()) return;
        using var minuterie = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            do
            {
                try
                {
                    if (BureauSecurise() is { } securise && securise != _securise)
                    {
                        _securise = securise;
                        _activite.OnSecureModeChanged(securise);
                        RemoteLog.Write(_id, securise ? "bureau sécurisé affiché" : "retour au bureau de l'utilisateur");
                    }
                    var (titre, processus) = PremierPlan();
                    _activite.OnForeground(titre, processus);
                }
                catch (Exception ex) { _log.LogDebug(ex, "[remote] Surveillance du poste pour la session {Id}", _id); }
            }
            while (await minuterie.WaitForNextTickAsync(ct));
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Le bureau qui reçoit les entrées est-il Winlogon (UAC, verrouillage, Ctrl+Alt+Suppr) ? Null si illisible.</summary>
    private static bool? BureauSecurise()
    {
        var bureau = OpenInputDesktop(0, false, DESKTOP_READOBJECTS);
        if (bureau == 0) return null;
        try
        {
            var nom = new char[256];
            if (!GetUserObjectInformationW(bureau, UOI_NAME, nom, nom.Length * 2, out _)) return null;
            return string.Equals(new string(nom).TrimEnd('\0'), "Winlogon", StringComparison.OrdinalIgnoreCase);
        }
        finally { CloseDesktop(bureau); }
    }

    private static (string Titre, string Processus) PremierPlan()
    {
        var fenetre = GetForegroundWindow();
        if (fenetre == 0) return ("(none)", "");
        var titre = new char[GetWindowTextLengthW(fenetre) + 1];
        var n = GetWindowTextW(fenetre, titre, titre.Length);
        GetWindowThreadProcessId(fenetre, out var pid);
        string processus;
        try { using var p = Process.GetProcessById((int)pid); processus = p.ProcessName; }
        catch { processus = ""; }
        return (new string(titre, 0, n), processus);
    }

    // ── API Windows ──

    private const uint INPUT_MOUSE = 0, INPUT_KEYBOARD = 1;
    private const uint KEYEVENTF_EXTENDEDKEY = 0x1, KEYEVENTF_KEYUP = 0x2, KEYEVENTF_UNICODE = 0x4;
    private const uint MOUSEEVENTF_MOVE = 0x1, MOUSEEVENTF_WHEEL = 0x800, MOUSEEVENTF_ABSOLUTE = 0x8000;
    private const uint DESKTOP_READOBJECTS = 0x1, GMEM_MOVEABLE = 0x2, CF_UNICODETEXT = 13;
    private const int UOI_NAME = 2;

    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT { public int dx, dy; public uint mouseData, dwFlags, time; public nint dwExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public nint dwExtraInfo; }

    [StructLayout(LayoutKind.Explicit)]
    private struct ENTREE { [FieldOffset(0)] public MOUSEINPUT mi; [FieldOffset(0)] public KEYBDINPUT ki; }

    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT { public uint type; public ENTREE u; }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);
    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextW(nint hWnd, char[] texte, int max);
    [DllImport("user32.dll")]
    private static extern int GetWindowTextLengthW(nint hWnd);
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint pid);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint OpenInputDesktop(uint flags, bool heriter, uint acces);
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetUserObjectInformationW(nint objet, int index, char[] info, int longueur, out int requis);
    [DllImport("user32.dll")]
    private static extern bool CloseDesktop(nint bureau);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(nint proprietaire);
    [DllImport("user32.dll")]
    private static extern bool EmptyClipboard();
    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetClipboardData(uint format, nint donnees);
    [DllImport("user32.dll")]
    private static extern bool CloseClipboard();
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GlobalAlloc(uint drapeaux, nuint octets);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GlobalLock(nint bloc);
    [DllImport("kernel32.dll")]
    private static extern bool GlobalUnlock(nint bloc);
    [DllImport("kernel32.dll")]
    private static extern nint GlobalFree(nint bloc);
}
