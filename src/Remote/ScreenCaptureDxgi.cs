using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Rectangle = System.Drawing.Rectangle;

namespace SyteVex.Remote;

/// <summary>
/// Capture Windows via l’API Desktop Duplication (DXGI), sans dépendance FFmpeg.
/// Les outputs attachés au bureau sont énumérés sur TOUS les adaptateurs. Le
/// premier output qui accepte la duplication est retenu.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class ScreenCaptureDxgi : IDisposable
{
    private ID3D11Device? _device;
    private ID3D11DeviceContext? _context;
    private IDXGIOutputDuplication? _duplication;
    private ID3D11Texture2D? _stagingTexture;
    private Bitmap? _persistentFrame;
    private bool _disposed;

    /// <summary>
    /// Mode de la dernière trame rendue : pointeur, skip, dirty:n%, nochange ou full.
    /// </summary>
    public static string LastFrameMode = "agent-neuf";

    /// <summary>
    /// Diagnostic de la dernière tentative d’init DXGI : OK ou KO, suivi de la
    /// liste des outputs énumérés.
    /// </summary>
    public static string LastInitDiag = "jamais-tente";
    // 12.x d’abord, puis 11.x.
    private static readonly FeatureLevel[] FeatureLevels =
    {
        FeatureLevel.Level_12_2, FeatureLevel.Level_12_1, FeatureLevel.Level_12_0,
        FeatureLevel.Level_11_1, FeatureLevel.Level_11_0
    };

    public int Width => _outputWidth;
    public int Height => _outputHeight;
    internal Bitmap? PersistentFrame => _persistentFrame;

    /// <summary>
    /// Vrai dès qu’une trame (image bureau ou mise à jour du pointeur) a été reçue.
    /// </summary>
    public bool EverDelivered { get; private set; }
    /// <summary>
    /// Nombre de captures successives terminées en timeout sans aucune trame.
    /// </summary>
    public int SkipStreak { get; private set; }
    private int _outputWidth;
    private int _outputHeight;
    private long _lastFullTick;
    private const int FullRefreshMs = 2000;

    public ScreenCaptureDxgi(int monitorIndex = 0)
    {
        // En cas d’échec, libère ce qui a déjà été créé avant de relancer l’exception.
        try
        {
            InitializeInternal(monitorIndex);
        }
        catch
        {
            // The constructor does not complete, so Dispose will never be called. Anything already
            // built must be freed here.
            DisposeInternal();
            throw;
        }
    }

    private void InitializeInternal(int monitorIndex)
    {
        var diag = new List<string>();
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        // Tous les adaptateurs, TOUS leurs outputs : pas que DxgiAdapter 0.
        var adapters = new List<IDXGIAdapter1>();
        var attached = new List<(IDXGIAdapter1 a, string an, IDXGIOutput o, OutputDescription d)>();
        try
        {
            for (uint gi = 0; ; gi++)
            {
                var r = factory.EnumAdapters1(gi, out var ad);
                // Enumeration stops at the first failure, which is how the end of the list is
                // detected.
                if (r.Failure || ad == null)
                    break;
                adapters.Add(ad);
                string anm; try { anm = ad.Description1.Description; } catch { anm = $"adapter#{gi}"; }
                for (uint i = 0; ; i++)
                {
                    r = ad.EnumOutputs(i, out var o);
                    if (r.Failure || o == null)
                        break;
                    var d = o.Description;
                    var c = d.DesktopCoordinates;
                    bool att = d.AttachedToDesktop;
                    diag.Add($"[{anm} / {d.DeviceName} att={att} {c.Right - c.Left}x{c.Bottom - c.Top}@{c.Left},{c.Top}]");
                    if (att)
                        attached.Add((ad, anm, o, d));       // propriété conservée
                    else
                        try { o.Dispose(); } catch { }
                }
            }
            if (attached.Count == 0)
            {
                LastInitDiag = "KO aucun-output-attache :: " + string.Join(" ", diag);
                throw new InvalidOperationException("Aucun output attaché au bureau (session sans affichage ?)");
            }
            // The output placed at desktop origin (0,0) is tried first. Among the other outputs,
            // no particular order is set.
            attached.Sort((a, b) => OrdreOutput(a.d).CompareTo(OrdreOutput(b.d)));
            Exception? derniere = null;
            foreach (var (ad, an, o, d) in attached)
            {
                try
                {
                    if (TryInitOutput(ad, o, d))
                    {
                        LastInitDiag = $"OK via '{an}' / {d.DeviceName} ({_outputWidth}x{_outputHeight}) :: " + string.Join(" ", diag);
                        return;
                    }
                }
                catch (Exception exAdapter)
                {
                    // Essai suivant : un DuplicateOutput refusé sur CET output
                    // n’empêche pas d’essayer les autres.
                    derniere = exAdapter;
                    diag.Add($"→essai {d.DeviceName}: {exAdapter.Message}");
                    // Resets whatever a failed attempt built, so the next output starts from null
                    // fields.
                    DisposeInternal();
                }
            }
            LastInitDiag = "KO dup-impossible :: " + string.Join(" ", diag);
            throw new InvalidOperationException(
                $"DuplicateOutput impossible sur {attached.Count} output(s). Dernier: {derniere?.Message}");
        }
        finally
        {
            // Adapters and outputs are needed only during init. They are released whether init
            // succeeds or fails.
            foreach (var (_, _, o, _) in attached)
                try { o.Dispose(); } catch { }
            foreach (var a in adapters)
                try { a.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Construit device + duplication + staging pour UN output (adaptateur + output
    /// déjà instanciés par l’appelant). Retourne faux si l’output est inutilisable
    /// (dimensions <= 0). Lève si la création du device ou DuplicateOutput échoue.
    /// </summary>
    private bool TryInitOutput(IDXGIAdapter1 adapter, IDXGIOutput output, OutputDescription desc)
    {
        // Size comes from desktop coordinates. For example, Left=1920 and Right=3840 give a width
        // of 1920.
        _outputWidth = desc.DesktopCoordinates.Right - desc.DesktopCoordinates.Left;
        _outputHeight = desc.DesktopCoordinates.Bottom - desc.DesktopCoordinates.Top;
        if (_outputWidth <= 0 || _outputHeight <= 0)
            return false;

        // Adaptateur explicite : DriverType.Unknown obligatoire.
        var res = D3D11.D3D11CreateDevice(
            adapter,
            DriverType.Unknown,
            DeviceCreationFlags.BgraSupport,
            FeatureLevels,
            out var device,
            out _,
            out var context);
        // A null device or context is treated as a failure even when the result code reports
        // success.
        if (res.Failure || device == null || context == null)
            throw new InvalidOperationException($"D3D11CreateDevice(adapter) failed: {res}");
        _device = device;
        _context = context;

        var output1 = output.QueryInterface<IDXGIOutput1>();
        try
        {
            _duplication = output1.DuplicateOutput(_device);

            // Texture staging avec format exact du bureau, en mémoire CPU
            var stagingDesc = new Texture2DDescription
            {
                Width = (uint)_outputWidth,
                Height = (uint)_outputHeight,
                Format = Format.B8G8R8A8_UNorm,
                Usage = ResourceUsage.Staging,
                CPUAccessFlags = CpuAccessFlags.Read,
                BindFlags = BindFlags.None,
                MipLevels = 1,
                ArraySize = 1,
                SampleDescription = new Vortice.DXGI.SampleDescription(1, 0),
            };
            // The staging texture matches the output's size, so the full copy with CopyResource is
            // valid.
            _stagingTexture = _device.CreateTexture2D(stagingDesc);
            Console.Out.WriteLine($"[capture] DXGI OK via '{desc.DeviceName}' ({_outputWidth}x{_outputHeight})");
            return true;
        }
        finally
        {
            // Le QI output1 n’appartient qu’à cette init : libéré même en succès.
            output1?.Dispose();
        }
    }

    /// <param name="timeoutMs">Attente max du prochain frame bureau.</param>
    public Bitmap? CaptureFrame(int timeoutMs = 50)
    {
        long debut = Stopwatch.GetTimestamp();
        long EcouleMs() => (Stopwatch.GetTimestamp() - debut) * 1000 / Stopwatch.Frequency;
        int budget = Math.Max(0, timeoutMs);
        bool pointeurSeul = false;
        OutduplFrameInfo fi;
        IDXGIResource? res;
        SharpGen.Runtime.Result r;
        while (true)
        {
            // This is the part of the budget still left, floored at 0. With timeoutMs = 50 and 30
            // ms already spent, it waits 20 ms. Once the budget is used up, it polls with 0.
            uint attente = (uint)Math.Max(0L, budget - EcouleMs());
            r = _duplication!.AcquireNextFrame(attente, out fi, out res);
            // Only pointer-only updates (AccumulatedFrames == 0) are skipped here. Before the
            // first bitmap exists, even a pointer-only frame leaves the loop so that a full image
            // gets built.
            if (r.Failure || res == null || fi.AccumulatedFrames != 0 || _persistentFrame == null)
                break;

            // Mise à jour du pointeur seul : l’image précédente reste valable.
            _duplication.ReleaseFrame();
            res.Dispose();
            EverDelivered = true;
            SkipStreak = 0;
            pointeurSeul = true;
            // Pointer-only updates keep arriving while the cursor moves. Returning once the budget
            // is spent keeps the call within timeoutMs.
            if (EcouleMs() >= budget)
            {
                LastFrameMode = "pointeur";
                return _persistentFrame;
            }
        }

        // On a timeout, the previous bitmap is returned unchanged. Before the first frame it is
        // null. SkipStreak counts only timeouts that saw no pointer update at all.
        if (r.Code == Vortice.DXGI.ResultCode.WaitTimeout.Code)
        {
            LastFrameMode = pointeurSeul ? "pointeur" : "skip";
            if (!pointeurSeul)
                SkipStreak++;
            return _persistentFrame;
        }
        if (r.Failure || res == null)
            throw new InvalidOperationException($"AcquireNextFrame failed: {r}");

        EverDelivered = true;
        SkipStreak = 0;
        try
        {
            using (var texture = res.QueryInterface<ID3D11Texture2D>())
            {
                if (_persistentFrame == null)
                {
                    _persistentFrame = new Bitmap(_outputWidth, _outputHeight, PixelFormat.Format32bppArgb);
                }

                // Rafraîchissement complet au moins toutes les FullRefreshMs ; sinon
                // seule la zone modifiée est recopiée.
                long now = Environment.TickCount64;
                // _lastFullTick is 0 until the first full copy, which forces a full image first.
                // After that, a full copy happens whenever 2000 ms have passed since the last one.
                bool fullRefresh = _lastFullTick == 0 || now - _lastFullTick >= FullRefreshMs;
                // A null from TryGetDirtyBounds means the change information is missing. In that
                // case the code falls through to the full copy.
                Rectangle? dirty = fullRefresh ? null : TryGetDirtyBounds(fi);
                long total = (long)_outputWidth * _outputHeight;

                // The region path is used only when the changed area covers at most 60% of the
                // screen. At 1920x1080 that is 2,073,600 * 6 / 10 = 1,244,160 pixels. Larger
                // changes take the full copy.
                if (dirty is Rectangle zone
                    && zone.Width > 0 && zone.Height > 0
                    && (long)zone.Width * zone.Height <= total * 6 / 10)
                {
                    // Only the changed box goes into the staging texture, at the same coordinates.
                    // The rest of the staging texture keeps older content, which is never read
                    // back.
                    _context!.CopySubresourceRegion(_stagingTexture!, 0, (uint)zone.Left, (uint)zone.Top, 0, texture, 0,
                        new Box(zone.Left, zone.Top, 0, zone.Right, zone.Bottom, 1));
                    var mapped = _context.Map(_stagingTexture!, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
                    try
                    {
                        // ReadWrite keeps the pixels outside the zone intact in the persistent
                        // bitmap.
                        UpdateBitmapRegion(_persistentFrame, mapped, zone, ImageLockMode.ReadWrite);
                    }
                    finally
                    {
                        _context.Unmap(_stagingTexture!, 0);
                    }
                    // This is an integer percentage of the screen. For example, 960x540 on
                    // 1920x1080 gives 518,400 * 100 / 2,073,600 = 25.
                    LastFrameMode = $"dirty:{(int)(100L * zone.Width * zone.Height / total)}%";
                    return _persistentFrame;
                }

                // An empty rectangle means the metadata reported no change, so nothing is copied.
                if (dirty is Rectangle vide && (vide.Width <= 0 || vide.Height <= 0))
                {
                    LastFrameMode = "nochange";
                    return _persistentFrame;
                }

                _context!.CopyResource(_stagingTexture!, texture);
                var full = _context.Map(_stagingTexture!, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
                try
                {
                    // WriteOnly is enough here, because every pixel is overwritten.
                    UpdateBitmapRegion(_persistentFrame, full, new Rectangle(0, 0, _outputWidth, _outputHeight), ImageLockMode.WriteOnly);
                }
                finally
                {
                    _context.Unmap(_stagingTexture!, 0);
                }
                // Only a full copy restarts the refresh timer. Region updates do not.
                _lastFullTick = now;
                LastFrameMode = "full";
                return _persistentFrame;
            }
        }
        finally
        {
            // Every frame that got this far was acquired successfully, so it is always released,
            // even when a copy throws. The next AcquireNextFrame depends on this release.
            _duplication.ReleaseFrame();
            res.Dispose();
        }
    }

    /// <summary>
    /// Union des dirty rects et des destinations des move rects de la trame, bornée
    /// à l’output. Rectangle vide si rien n’a changé ; null si l’information manque
    /// ou ne peut être lue.
    /// </summary>
    private Rectangle? TryGetDirtyBounds(OutduplFrameInfo frameInfo)
    {
        try
        {
            uint taille = frameInfo.TotalMetadataBufferSize;
            if (taille == 0)
                return null;

            int tailleDirty = Marshal.SizeOf<Vortice.RawRect>();
            int tailleMove = Marshal.SizeOf<OutduplMoveRect>();

            // Array sizes come from the metadata byte count. The extra slot keeps the array
            // non-empty when the size is smaller than one element.
            var dirtyRects = new Vortice.RawRect[(int)(taille / (uint)tailleDirty) + 1];
            _duplication!.GetFrameDirtyRects(taille, dirtyRects, out uint requisDirty);
            // The number of rectangles comes from the bytes actually written, not from the array
            // length.
            int nDirty = (int)(requisDirty / (uint)tailleDirty);

            var moveRects = new OutduplMoveRect[(int)(taille / (uint)tailleMove) + 1];
            _duplication.GetFrameMoveRects(taille, moveRects, out uint requisMove);
            int nMove = (int)(requisMove / (uint)tailleMove);

            if (nDirty == 0 && nMove == 0)
                return Rectangle.Empty;

            int minX = int.MaxValue;
            int minY = int.MaxValue;
            int maxX = int.MinValue;
            int maxY = int.MinValue;
            void Accumuler(int left, int top, int right, int bottom)
            {
                if (left < minX) minX = left;
                if (top < minY) minY = top;
                if (right > maxX) maxX = right;
                if (bottom > maxY) maxY = bottom;
            }

            for (int i = 0; i < nDirty; i++)
            {
                var rc = dirtyRects[i];
                Accumuler(rc.Left, rc.Top, rc.Right, rc.Bottom);
            }
            for (int i = 0; i < nMove; i++)
            {
                // A move changes only its destination. Its source stays unchanged in the previous
                // image.
                var rc = moveRects[i].DestinationRect;
                Accumuler(rc.Left, rc.Top, rc.Right, rc.Bottom);
            }

            // The union is clipped to the output. An inverted or out-of-bounds result then counts
            // as "no change".
            minX = Math.Max(0, minX);
            minY = Math.Max(0, minY);
            maxX = Math.Min(_outputWidth, maxX);
            maxY = Math.Min(_outputHeight, maxY);
            if (maxX <= minX || maxY <= minY)
                return Rectangle.Empty;

            return new Rectangle(minX, minY, maxX - minX, maxY - minY);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Recopie les lignes de <paramref name="rect"/> de la texture mappée vers le bitmap.
    /// </summary>
    private static unsafe void UpdateBitmapRegion(Bitmap bmp, MappedSubresource mapped, Rectangle rect, ImageLockMode lockMode)
    {
        // The whole bitmap is locked so that row y sits at Scan0 + y * Stride, matching the
        // texture's layout.
        var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), lockMode, PixelFormat.Format32bppArgb);
        try
        {
            byte* src = (byte*)mapped.DataPointer.ToPointer();
            byte* dst = (byte*)data.Scan0.ToPointer();
            // The texture's RowPitch and the bitmap's Stride can differ, so each row is addressed
            // separately. Each pixel is 4 bytes (BGRA/ARGB).
            int srcPitch = (int)mapped.RowPitch;
            int dstStride = data.Stride;
            int octetsLigne = rect.Width * 4;
            long decalage = rect.Left * 4L;
            for (int y = rect.Top; y < rect.Bottom; y++)
            {
                Buffer.MemoryCopy(
                    src + (long)y * srcPitch + decalage,
                    dst + (long)y * dstStride + decalage,
                    octetsLigne,
                    octetsLigne);
            }
        }
        finally
        {
            bmp.UnlockBits(data);
        }
    }

    public void Dispose()
    {
        // The second call does nothing.
        if (_disposed) return;
        _disposed = true;
        DisposeInternal();
    }

    /// <summary>
    /// Libère device + duplication + staging + bitmap. Idempotent : chaque champ est
    /// remis à null pour qu’une deuxième passe soit un no-op sans double-free.
    /// </summary>
    private void DisposeInternal()
    {
        try { _persistentFrame?.Dispose(); } catch { }
        try { _stagingTexture?.Dispose(); } catch { }
        try { _duplication?.Dispose(); } catch { }
        try { _context?.Dispose(); } catch { }
        try { _device?.Dispose(); } catch { }
        // Fields are set to null after disposal, so a later pass does not dispose the same objects
        // again.
        _persistentFrame = null;
        _stagingTexture = null;
        _duplication = null;
        _context = null;
        _device = null;
    }

    /// <summary>
    /// Ordre de choix des outputs attachés : celui placé à l’origine (0,0) du bureau
    /// étendu en tête, les autres ensuite.
    /// </summary>
    internal static int OrdreOutput(OutputDescription d) =>
        d.DesktopCoordinates.Left == 0 && d.DesktopCoordinates.Top == 0 ? 0 : 1;
}
