using System.Buffers.Binary;
using System.Drawing;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace SyteVex.Remote;

/// <summary>
/// Détection des zones modifiées entre deux trames BGRA (stride = largeur × 4),
/// détection de défilement et écriture de blocs PNG.
/// </summary>
internal static class TuilesV2
{
    public const int Bloc = 64;
    private const int Bande = 64;
    private const int VotesMin = 4;
    private const int LignesMin = 48;

    /// <summary>
    /// Lookup table for the reflected CRC-32 polynomial 0xEDB88320, the checksum PNG chunks use. It
    /// is built once per process.
    /// </summary>
    private static readonly uint[] TableCrc = ConstruireTableCrc();

    /// <summary>
    /// Compare les trames par tuiles de 64 px, regroupe les tuiles changées
    /// contiguës en bandes et prolonge verticalement celles de même couverture.
    /// Si plus de <paramref name="max"/> zones sont nécessaires, la liste est
    /// vidée et false est renvoyé.
    /// </summary>
    public static bool ZonesChangees(byte[] a, byte[] b, int w, int h,
        List<Rectangle> sortie, int max)
    {
        sortie.Clear();
        int stride = w * 4, tw = (w + Bloc - 1) / Bloc, th = (h + Bloc - 1) / Bloc;
        var mask = new bool[tw];
        List<(int X, int XFin, int Index)> courante = [], precedente = [];
        for (int ty = 0; ty < th; ty++)
        {
            int y0 = ty * Bloc, y1 = Math.Min(h, y0 + Bloc);
            Array.Clear(mask);
            int reste = tw;
            // Scanning of the tile row stops once every tile is already known to differ.
            for (int y = y0; y < y1 && reste > 0; y++)
            {
                int rowOff = y * stride;
                for (int tx = 0; tx < tw; tx++)
                {
                    if (mask[tx]) continue;
                    // The last column can be narrower: with w = 100, tile 1 covers 36 px, which is
                    // 144 bytes.
                    int x0 = tx * Bloc, lb = (Math.Min(w, x0 + Bloc) - x0) * 4;
                    int off = rowOff + x0 * 4;
                    if (!a.AsSpan(off, lb).SequenceEqual(b.AsSpan(off, lb)))
                    {
                        mask[tx] = true;
                        reste--;
                    }
                }
            }
            courante.Clear();
            int tx2 = 0;
            while (tx2 < tw)
            {
                if (!mask[tx2]) { tx2++; continue; }
                int sx0 = tx2;
                while (tx2 < tw && mask[tx2]) tx2++;
                int xd = sx0 * Bloc, xf = Math.Min(w, tx2 * Bloc);
                int index = -1;
                foreach (var p in precedente)
                    if (p.X == xd && p.XFin == xf) { index = p.Index; break; }
                if (index >= 0)
                {
                    var zp = sortie[index];
                    sortie[index] = new Rectangle(zp.X, zp.Y, zp.Width, y1 - zp.Y);
                }
                else
                {
                    // Once the limit is reached, the list is emptied so the caller never sees a
                    // partial result.
                    if (sortie.Count >= max) { sortie.Clear(); return false; }
                    index = sortie.Count;
                    sortie.Add(new Rectangle(xd, y0, xf - xd, y1 - y0));
                }
                courante.Add((xd, xf, index));
            }
            (courante, precedente) = (precedente, courante);
        }

        // Réduit ensuite chaque zone grossière autour des pixels réellement
        // différents. Un soulignement ou un curseur reste ainsi un petit rect.
        for (int i = sortie.Count - 1; i >= 0; i--)
        {
            // The loop runs backwards, so RemoveAt does not shift the indices still to be visited.
            var fin = Resserrer(a, b, w, sortie[i]);
            if (fin.IsEmpty) sortie.RemoveAt(i);
            else sortie[i] = fin;
        }
        return true;
    }

    /// <summary>
    /// Réduit une zone aux pixels réellement changés ; renvoie
    /// <see cref="Rectangle.Empty"/> si rien n'a changé.
    /// </summary>
    public static Rectangle Resserrer(byte[] a, byte[] b, int w, Rectangle z)
    {
        int stride = w * 4, lb = z.Width * 4;
        int yDeb = -1, yFin = -1;
        for (int y = z.Top; y < z.Bottom; y++)
        {
            int off = y * stride + z.X * 4;
            if (!a.AsSpan(off, lb).SequenceEqual(b.AsSpan(off, lb))) { yDeb = y; break; }
        }
        if (yDeb < 0) return Rectangle.Empty;
        for (int y = z.Bottom - 1; y >= yDeb; y--)
        {
            int off = y * stride + z.X * 4;
            if (!a.AsSpan(off, lb).SequenceEqual(b.AsSpan(off, lb))) { yFin = y; break; }
        }

        // Sentinels start outside the zone, so the first differing pixel on each side replaces
        // them.
        int xGauche = z.Right, xDroite = z.X - 1;
        for (int y = yDeb; y <= yFin; y++)
        {
            // Each row is read as one uint per BGRA pixel, so x indexes pixels directly.
            var rowA = MemoryMarshal.Cast<byte, uint>(a.AsSpan(y * stride, stride));
            var rowB = MemoryMarshal.Cast<byte, uint>(b.AsSpan(y * stride, stride));
            for (int x = z.X; x < xGauche; x++)
            {
                if (rowA[x] != rowB[x]) { xGauche = x; break; }
            }
            for (int x = z.Right - 1; x > xDroite; x--)
            {
                if (rowA[x] != rowB[x]) { xDroite = x; break; }
            }
            // Once both edges reach the zone border, no later row can widen the result.
            if (xGauche == z.X && xDroite == z.Right - 1) break;
        }
        if (xDroite < xGauche) return z;
        return new Rectangle(xGauche, yDeb, xDroite - xGauche + 1, yFin - yDeb + 1);
    }

    /// <summary>
    /// Fusionne les zones qui se chevauchent ; au-delà de <paramref name="max"/>
    /// zones, les remplace par leur union.
    /// </summary>
    public static void Fusionner(List<Rectangle> zones, int max)
    {
        bool fusionne = true;
        while (fusionne && zones.Count > 1)
        {
            fusionne = false;
            // The scan restarts after every merge, because the union may now overlap a zone that
            // was already checked.
            for (int i = 0; i < zones.Count && !fusionne; i++)
                for (int j = i + 1; j < zones.Count; j++)
                    if (zones[i].IntersectsWith(zones[j]))
                    {
                        zones[i] = Rectangle.Union(zones[i], zones[j]);
                        zones.RemoveAt(j);
                        fusionne = true;
                        break;
                    }
        }
        // If too many zones remain, they collapse into one bounding rectangle that covers them
        // all.
        if (zones.Count > max)
        {
            var all = zones[0];
            for (int i = 1; i < zones.Count; i++) all = Rectangle.Union(all, zones[i]);
            zones.Clear();
            zones.Add(all);
        }
    }

    /// <summary>
    /// Détecte un défilement vertical dans la zone : chaque bande de 64 px est
    /// hachée (FNV) ligne par ligne, les décalages votent, puis la plus longue
    /// plage de lignes identiques après décalage donne la copie source → destination.
    /// </summary>
    public static bool DetecterDefilement(byte[] ancien, byte[] neuf, int w, int h,
        Rectangle zone, out Rectangle source, out Point destination)
    {
        source = Rectangle.Empty; destination = Point.Empty;
        // Below 96 rows or 128 px of width there is too little material for a reliable vote.
        if (zone.Height < Bande * 3 / 2 || zone.Width < Bande * 2) return false;
        int stride = w * 4;
        var anchors = new List<int>();
        for (int tx = 0; tx + Bande <= zone.Width; tx += Bande) anchors.Add(zone.X + tx);
        var candidats = new int?[anchors.Count];
        var hashA = new ulong[zone.Height];
        var premier = new Dictionary<ulong, int>(zone.Height);
        var votes = new Dictionary<int, int>();
        for (int a = 0; a < anchors.Count; a++)
        {
            int x = anchors[a];
            premier.Clear();
            for (int y = 0; y < zone.Height; y++)
            {
                var ha = HacherLigne(ancien, (zone.Y + y) * stride + x * 4, Bande * 4);
                hashA[y] = ha;
                // A hash seen on more than one old line is stored as -1, so an ambiguous line
                // never gives a vote.
                premier[ha] = premier.ContainsKey(ha) ? -1 : y;
            }
            votes.Clear();
            int testes = 0;
            // Only every other new line is hashed, which halves the cost; the exact row check
            // later confirms the shift.
            for (int y = 0; y < zone.Height; y += 2)
            {
                var hb = HacherLigne(neuf, (zone.Y + y) * stride + x * 4, Bande * 4);
                // Un hachage dupliqué est ambigu pour un scroll de contenu.
                if (hb == hashA[y] || !premier.TryGetValue(hb, out int yA) || yA < 0) continue;
                // A positive d means the new line y matches old line y + d, so content moved up by
                // d rows.
                int d = yA - y;
                if (d == 0) continue;
                votes[d] = votes.TryGetValue(d, out int n) ? n + 1 : 1;
                testes++;
            }
            int delta = 0, vote = 0;
            foreach (var (d, n) in votes) if (n > vote) { vote = n; delta = d; }
            // Au moins 60 % des lignes testées doivent voter le même décalage.
            if (vote >= VotesMin && vote * 10 >= testes * 6) candidats[a] = delta;
        }
        // La plus longue suite d'ancres voisines de même décalage gagne ;
        // à égalité, la première.
        int meilleurA = -1, finA = -1, debut = 0;
        // Running to anchors.Count inclusive closes the last run of anchors without a separate
        // check after the loop.
        for (int a = 1; a <= anchors.Count; a++)
        {
            if (a < anchors.Count && candidats[a] is not null && candidats[a] == candidats[debut])
                continue;
            if (candidats[debut] is not null && a - debut > finA - meilleurA) { meilleurA = debut; finA = a; }
            debut = a;
        }
        // At least two neighbouring anchors (128 px wide) must share the shift; a single 64 px
        // column is not accepted.
        if (meilleurA < 0 || finA - meilleurA < 2) return false;
        var delta0 = candidats[meilleurA]!.Value;
        int xr = zone.X + meilleurA * Bande;
        int widthRect = (finA - meilleurA) * Bande * 4;
        int y0 = -1, yLen = 0, courant = -1;
        // The extra pass at y == Bottom forces bouge to false, so a run that reaches the bottom
        // edge is still recorded.
        for (int y = zone.Top; y <= zone.Bottom; y++)
        {
            bool bouge = y < zone.Bottom && y + delta0 >= 0 && y + delta0 < h &&
                neuf.AsSpan(y * stride + xr * 4, widthRect).SequenceEqual(
                    ancien.AsSpan((y + delta0) * stride + xr * 4, widthRect));
            if (bouge) { if (courant < 0) courant = y; continue; }
            if (courant >= 0 && y - courant > yLen) { yLen = y - courant; y0 = courant; }
            courant = -1;
        }
        if (yLen < LignesMin) return false;
        // The source starts delta0 rows away from the destination, in the old frame; the width is
        // converted back from bytes to pixels.
        source = new Rectangle(xr, y0 + delta0, widthRect / 4, yLen);
        destination = new Point(xr, y0);
        return true;
    }

    private static ulong HacherLigne(byte[] buf, int offset, int longueur)
    {
        // A band is 256 bytes, a multiple of 8, so the row is hashed as whole 64-bit words with
        // nothing left over.
        var mots = MemoryMarshal.Cast<byte, ulong>(buf.AsSpan(offset, longueur));
        ulong h = 14695981039346656037;
        foreach (ulong m in mots) { h ^= m; h *= 1099511628211; }
        return h;
    }

    /// <summary>Applique le déplacement source → destination sur le miroir BGRA.</summary>
    public static void AppliquerDeplacement(byte[] bgra, int w, Rectangle source, Point destination)
    {
        int stride = w * 4, widthRect = source.Width * 4;
        int xSrc = source.X * 4, xDest = destination.X * 4;
        // When moving up, rows are copied top to bottom; otherwise bottom to top. This way an
        // overlapping source row is read before it is overwritten.
        if (destination.Y < source.Y)
        {
            for (int y = 0; y < source.Height; y++)
                Buffer.BlockCopy(bgra, (source.Y + y) * stride + xSrc, bgra,
                    (destination.Y + y) * stride + xDest, widthRect);
        }
        else
        {
            for (int y = source.Height - 1; y >= 0; y--)
                Buffer.BlockCopy(bgra, (source.Y + y) * stride + xSrc, bgra,
                    (destination.Y + y) * stride + xDest, widthRect);
        }
    }

    /// <summary>
    /// Image PNG (RVB 8 bits, chaque ligne filtrée « Sub », zlib) de la zone <paramref name="z"/>
    /// d'une trame BGRA de largeur <paramref name="w"/>.
    /// </summary>
    public static byte[] Png(byte[] bgra, int w, Rectangle z)
    {
        using var png = new MemoryStream();
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        Span<byte> entete = stackalloc byte[13];
        BinaryPrimitives.WriteInt32BigEndian(entete, z.Width);
        BinaryPrimitives.WriteInt32BigEndian(entete[4..], z.Height);
        entete[8] = 8; // 8 bits par canal
        entete[9] = 2; // RVB ; compression, filtrage et entrelacement : 0
        EcrireBloc(png, "IHDR"u8, entete);
        using var donnees = new MemoryStream();
        using (var zlib = new ZLibStream(donnees, CompressionLevel.Fastest, leaveOpen: true))
        {
            var ligne = new byte[1 + z.Width * 3];
            ligne[0] = 1; // filtre Sub : chaque octet moins celui du pixel de gauche
            for (int y = z.Top; y < z.Bottom; y++)
            {
                for (int x = 0, o = (y * w + z.X) * 4, d = 1; x < z.Width; x++, o += 4, d += 3)
                {
                    ligne[d] = bgra[o + 2];
                    ligne[d + 1] = bgra[o + 1];
                    ligne[d + 2] = bgra[o];
                }
                // De droite à gauche, pour soustraire la valeur d'origine du pixel voisin.
                for (int i = ligne.Length - 1; i > 3; i--) ligne[i] -= ligne[i - 3];
                zlib.Write(ligne);
            }
        }
        EcrireBloc(png, "IDAT"u8, donnees.GetBuffer().AsSpan(0, (int)donnees.Length));
        EcrireBloc(png, "IEND"u8, default);
        return png.ToArray();
    }

    private static void EcrireBloc(Stream s, ReadOnlySpan<byte> type, ReadOnlySpan<byte> donnees)
    {
        Span<byte> taille = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(taille, donnees.Length);
        s.Write(taille);
        s.Write(type);
        s.Write(donnees);
        // The CRC covers the chunk type and data but not the length field. It starts from all ones
        // and is inverted at the end.
        uint crc = Crc32(uint.MaxValue, type);
        crc = Crc32(crc, donnees) ^ uint.MaxValue;
        BinaryPrimitives.WriteUInt32BigEndian(taille, crc);
        s.Write(taille);
    }

    private static uint[] ConstruireTableCrc()
    {
        var t = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            for (int k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            t[n] = c;
        }
        return t;
    }

    private static uint Crc32(uint crc, ReadOnlySpan<byte> donnees)
    {
        foreach (byte v in donnees)
            crc = TableCrc[(crc ^ v) & 0xFF] ^ (crc >> 8);
        return crc;
    }
}
