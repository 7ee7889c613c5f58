using System.Buffers.Binary;
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using SyteVex.Remote;

namespace SyteVex.Tests;

public class PixelsTests
{
    /// <summary>
    /// Builds a BGRA frame of random pixels. The same seed always gives the same bytes, so a test
    /// can rebuild any frame it needs.
    /// </summary>
    private static byte[] Bruit(int w, int h, int graine)
    {
        var b = new byte[w * h * 4];
        new Random(graine).NextBytes(b);
        // Alpha is forced to 255 because Afficher always writes 255 there. Random alpha would make
        // the byte-for-byte comparisons fail.
        for (int i = 3; i < b.Length; i += 4) b[i] = 255;
        return b;
    }

    /// <summary>
    /// Colours are given as blue, green, red because buffers are BGRA. There is no bounds check, so
    /// the rectangle must fit inside the frame of width w.
    /// </summary>
    private static void Remplir(byte[] b, int w, int x0, int y0, int l, int h, byte bleu, byte vert, byte rouge)
    {
        for (int y = y0; y < y0 + h; y++)
            for (int x = x0; x < x0 + l; x++)
                (b[(y * w + x) * 4], b[(y * w + x) * 4 + 1], b[(y * w + x) * 4 + 2], b[(y * w + x) * 4 + 3]) = (bleu, vert, rouge, 255);
    }

    /// <summary>Ce que fait le navigateur : déplacements, puis tuiles PNG décodées dans l'image affichée. Rend l'aire des tuiles.</summary>
    private static int Afficher(byte[] image, int w, List<string> messages)
    {
        int aire = 0;
        foreach (var brut in messages)
        {
            var m = JsonDocument.Parse(brut).RootElement;
            int I(string n) => m.GetProperty(n).GetInt32();
            int x = I("x"), y = I("y"), l = I("largeur"), h = I("hauteur");
            if (m.GetProperty("type").GetString() == "deplacement")
            {
                // Reads come from a snapshot so that overlapping moves see the pixels from before
                // the move. Moving rows 70→40 would otherwise overwrite source rows before they
                // are read.
                var copie = (byte[])image.Clone();
                for (int r = 0; r < h; r++)
                    Buffer.BlockCopy(copie, ((y + r) * w + x) * 4, image, ((I("versY") + r) * w + I("versX")) * 4, l * 4);
                continue;
            }
            // The PNG holds RGB. The loop below writes it back reversed into BGRA.
            var (pl, ph, rvb) = LirePng(Convert.FromBase64String(m.GetProperty("png").GetString()!));
            // The tile size stated in the message must match the PNG header.
            Assert.Equal((l, h), (pl, ph));
            for (int r = 0; r < h; r++)
                for (int c = 0; c < l; c++)
                {
                    // s steps through 3-byte RGB rows that are l pixels wide, and d through 4-byte
                    // rows of the full image. For example, l=7, r=1, c=2 gives s=27.
                    int s = (r * l + c) * 3, d = ((y + r) * w + x + c) * 4;
                    (image[d], image[d + 1], image[d + 2], image[d + 3]) = (rvb[s + 2], rvb[s + 1], rvb[s], 255);
                }
            aire += l * h;
        }
        return aire;
    }

    /// <summary>Lecteur PNG minimal : blocs et leur CRC, IHDR RVB 8 bits, IDAT inflaté, filtres None/Sub/Up.</summary>
    private static (int, int, byte[]) LirePng(byte[] png)
    {
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, png[..8]);
        int p = 8, l = 0, h = 0;
        var idat = new MemoryStream();
        while (true)
        {
            // A chunk is a 4-byte big-endian length, a 4-byte type, n data bytes and a 4-byte CRC,
            // which is why p advances by 12 + n.
            int n = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(p));
            var type = System.Text.Encoding.ASCII.GetString(png, p + 4, 4);
            // The CRC-32 covers the type and data but not the length. It starts at all ones and is
            // inverted at the end.
            uint crc = 0xFFFFFFFF;
            foreach (var o in png.AsSpan(p + 4, n + 4))
            {
                crc ^= o;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            Assert.Equal(~crc, BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(p + 8 + n)));
            if (type == "IHDR")
            {
                (l, h) = (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(p + 8)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(p + 12)));
                // Requires bit depth 8, colour type 2 (RGB), and no interlace or other compression
                // or filter method. This is the only layout the reader decodes.
                Assert.Equal(new byte[] { 8, 2, 0, 0, 0 }, png[(p + 16)..(p + 21)]);
            }
            // IDAT chunks are concatenated before inflating, since one zlib stream may span
            // several of them.
            if (type == "IDAT") idat.Write(png, p + 8, n);
            p += 12 + n;
            if (type == "IEND") break;
        }
        // No bytes may follow IEND.
        Assert.Equal(png.Length, p);
        var brut = new MemoryStream();
        using (var z = new ZLibStream(new MemoryStream(idat.ToArray()), CompressionMode.Decompress)) z.CopyTo(brut);
        var b = brut.ToArray();
        int ligne = l * 3;
        // Each row carries one leading filter-type byte. For example, a width of 7 gives 22 bytes
        // per row.
        Assert.Equal(h * (ligne + 1), b.Length);
        var rvb = new byte[h * ligne];
        for (int y = 0; y < h; y++)
            for (int i = 0; i < ligne; i++)
            {
                // The left neighbour is one RGB pixel back (3 bytes). The first pixel of a row and
                // the whole first row use 0. Byte addition wraps modulo 256, as the filters
                // require.
                byte v = b[y * (ligne + 1) + 1 + i], gauche = i >= 3 ? rvb[y * ligne + i - 3] : (byte)0, dessus = y > 0 ? rvb[(y - 1) * ligne + i] : (byte)0;
                // Only None, Sub and Up are accepted. The encoder under test must not emit any
                // other filter.
                rvb[y * ligne + i] = b[y * (ligne + 1)] switch { 0 => v, 1 => (byte)(v + gauche), 2 => (byte)(v + dessus), var f => throw new InvalidDataException($"filtre {f}") };
            }
        return (l, h, rvb);
    }

    [Fact]
    public void Tuiles_suivent_les_changements_et_le_defilement()
    {
        const int W = 400, H = 300;
        var moteur = new SeanceMedia.MoteurTuiles(W, H);
        var affiche = new byte[W * H * 4];
        var a = Bruit(W, H, 1);
        // With no previous frame, the whole screen is sent, so the total tile area is W*H.
        Assert.Equal(W * H, Afficher(affiche, W, moteur.Image(a, false)));
        Assert.Equal(a, affiche);

        // Un petit changement : une seule tuile, resserrée aux pixels changés.
        var b = (byte[])a.Clone();
        Remplir(b, W, 10, 20, 7, 5, 0, 0, 255);
        var messages = moteur.Image(b, false);
        var t = JsonDocument.Parse(Assert.Single(messages)).RootElement;
        Assert.Equal((10, 20, 7, 5), (t.GetProperty("x").GetInt32(), t.GetProperty("y").GetInt32(), t.GetProperty("largeur").GetInt32(), t.GetProperty("hauteur").GetInt32()));
        Afficher(affiche, W, messages);
        Assert.Equal(b, affiche);

        // Défilement de 30 lignes dans la bande 40..260 : un déplacement, puis seulement le neuf.
        var c = (byte[])b.Clone();
        // Rows 70..259 move up to 40..229 and rows 230..259 get new noise, so the band 40..260
        // scrolls by 30 rows.
        Buffer.BlockCopy(b, 70 * W * 4, c, 40 * W * 4, 190 * W * 4);
        Buffer.BlockCopy(Bruit(W, 30, 2), 0, c, 230 * W * 4, 30 * W * 4);
        messages = moteur.Image(c, false);
        var d = JsonDocument.Parse(messages[0]).RootElement;
        Assert.Equal(("deplacement", 70, 40), (d.GetProperty("type").GetString(), d.GetProperty("y").GetInt32(), d.GetProperty("versY").GetInt32()));
        // The area must cover at least the 30 new rows and at most half the 220-row band. Moved
        // pixels must not be resent as tiles.
        Assert.InRange(Afficher(affiche, W, messages), 30 * W, 220 * W / 2);
        Assert.Equal(c, affiche);

        // Rien n'a changé : rien ne part ; image-clé demandée : tout l'écran.
        Assert.Empty(moteur.Image(c, false));
        // The keyframe flag forces a full screen even when nothing changed.
        Assert.Equal(W * H, Afficher(affiche, W, moteur.Image(c, true)));
    }

    [Fact]
    public void Ecran_large_reduit_et_trop_de_zones_renvoient_tout()
    {
        var moteur = new SeanceMedia.MoteurTuiles(2400, 100);
        // 2400 is scaled down to 1920, a factor of 1.25, so the height goes from 100 to 80.
        Assert.Equal((1920, 80), (moteur.Largeur, moteur.Hauteur));
        var ecran = new byte[2400 * 100 * 4];
        // The right half is white from column 1200, and 1200 / 1.25 = 960.
        Remplir(ecran, 2400, 1200, 0, 1200, 100, 255, 255, 255);
        var affiche = new byte[1920 * 80 * 4];
        Afficher(affiche, 1920, moteur.Image(ecran, false));
        // La réduction d'un facteur 1,25 garde la frontière nette : noir jusqu'à 959, blanc dès 960.
        for (int y = 0; y < 80; y += 79)
        {
            Assert.Equal(0, affiche[(y * 1920 + 959) * 4]);
            Assert.Equal(255, affiche[(y * 1920 + 960) * 4]);
        }

        // Un bloc sur deux change, décalé d'une rangée à l'autre (30 zones) : trop de zones, l'écran entier repart.
        for (int x = 0; x < 2400; x += 160)
        {
            Remplir(ecran, 2400, x, 0, 80, 80, 0, 0, 255);
            Remplir(ecran, 2400, x + 80, 80, 80, 20, 0, 0, 255);
        }
        Assert.Equal(1920 * 80, Afficher(affiche, 1920, moteur.Image(ecran, false)));
        // Column 32 lies inside the first red block, which maps from source 0..79 to 0..63. BGRA
        // (0, 0, 255) is red.
        Assert.Equal((0, 0, 255), (affiche[32 * 4], affiche[32 * 4 + 1], affiche[32 * 4 + 2]));
    }

    /// <summary>
    /// The argument is the count of refused injections, reported as injectionsRefusees.
    /// </summary>
    private static JsonElement Bilan(SessionActivityLog a, int refusees = 0) => JsonSerializer.SerializeToElement(a.Snapshot(refusees));

    private static void Taper(SessionActivityLog a, string touches, bool securise = false)
    {
        // A newline is sent as Enter, and any other character as "Key" plus the character.
        foreach (var k in touches) a.OnKey(k == '\n' ? "Enter" : "Key" + k, k == '\n' ? "Enter" : k.ToString(), false, false, false, securise);
    }

    [Fact]
    public void Journal_dactivite_compte_les_lignes_sans_le_bureau_securise()
    {
        var a = new SessionActivityLog();
        Taper(a, "ab\n\n");                                    // une ligne ; une ligne vide ne compte pas
        Taper(a, "x");
        a.OnKey("Backspace", "Backspace", false, false, false);
        Taper(a, "\n");                                        // effacée : vide
        a.OnKey("Digit0", "@", false, true, true);             // AltGr : un caractère, pas un raccourci
        a.OnKey("KeyC", "c", true, false, false);              // Ctrl clôt la ligne « @ »
        Taper(a, "z");
        a.OnSecureModeChanged(true);                           // la ligne en cours est abandonnée
        Taper(a, "mdp", securise: true);                       // une saisie sur le bureau sécurisé, sans contenu
        Taper(a, "pin", securise: true);
        a.OnSecureModeChanged(false);
        Taper(a, "q");                                         // en cours : comptée par le bilan
        Assert.Equal(4, Bilan(a).GetProperty("typedCount").GetInt32());
        // A second snapshot gives the same count, so taking one neither consumes nor recounts the
        // line still in progress.
        Assert.Equal(4, Bilan(a).GetProperty("typedCount").GetInt32());
        Assert.True(a.HasContent);
    }

    [Fact]
    public void Journal_dactivite_fenetre_dentree_doublons_et_plafonds()
    {
        var a = new SessionActivityLog();
        long t = Environment.TickCount64;
        Assert.False(a.NearTechInput(t, 3000));                // aucune entrée du technicien
        a.MarkInput();
        t = Environment.TickCount64;
        // The window runs up to 3000 ms after the mark but shorter before it: 900 ms earlier
        // passes and 1200 ms does not.
        Assert.True(a.NearTechInput(t + 2900, 3000));
        Assert.True(a.NearTechInput(t - 900, 3000));
        Assert.False(a.NearTechInput(t - 1200, 3000));
        Assert.False(a.NearTechInput(t + 3200, 3000));

        a.OnFileOp("create", "C:\\x\\a.txt", false);
        // Paths are compared case-insensitively.
        a.OnFileOp("create", "C:\\X\\A.TXT", false);           // seconde passe (shell + FS) : un seul
        a.OnFileOp("rename", "C:\\x\\b.txt", false, "C:\\x\\a.txt");
        a.OnFileOp("create", "", false);
        for (int i = 0; i < 100; i++) a.OnFileOp("delete", $"C:\\x\\{i}", true);
        a.OnForeground("Doc", "word");
        a.OnForeground("Doc", "word");
        a.OnForeground("(none)", "");
        a.OnForeground("Feuille", "excel");
        a.OnForeground("Doc", "word");
        for (int i = 0; i < 500; i++) a.OnForeground($"f{i}", "p");
        a.OnClipboard("  ");
        a.OnClipboard("texte");
        var b = Bilan(a, 3);
        var fichiers = b.GetProperty("files");
        // The file list is capped at 80. The rename at index 1 shows that the earliest entries are
        // kept.
        Assert.Equal(80, fichiers.GetArrayLength());
        Assert.Equal(("rename", "C:\\x\\a.txt"), (fichiers[1].GetProperty("op").GetString(), fichiers[1].GetProperty("oldName").GetString()));
        // A repeat of the same title is collapsed, and "(none)" is skipped. Returning to Doc after
        // Feuille is recorded again.
        Assert.Equal("Doc|Feuille|Doc", string.Join("|", b.GetProperty("apps").EnumerateArray().Take(3).Select(e => e.GetProperty("title").GetString())));
        // Applications are capped at 400.
        Assert.Equal(400, b.GetProperty("apps").GetArrayLength());
        // Whitespace-only clipboard content is not counted.
        Assert.Equal((1, 3), (b.GetProperty("clipboardCount").GetInt32(), b.GetProperty("injectionsRefusees").GetInt32()));
    }

    [Fact]
    public void CapaciteVideo_choisit_les_tuiles_sans_encodeur_materiel()
    {
        CapaciteVideo.Sonder(NullLogger.Instance);
        // Ici la sonde s'exécute et ne trouve aucun encodeur H.264 matériel.
        Assert.True(CapaciteVideo.SondeExecutee);
        Assert.False(CapaciteVideo.EncodeurMateriel);
        Assert.Equal("tuiles", CapaciteVideo.MoteurRecommande);
    }
}
