/*
 * Downscales a BGRA image by area averaging in two separable passes. Each source row is first
 * reduced horizontally into a float buffer rented from the shared pool; the vertical pass then
 * blends those rows, rounds and clamps the results to bytes. Axe builds the coverage weights for
 * each axis, and two static fields cache them for as long as the source and target sizes match.
 * The vertical pass reads rows written by other threads, so it starts only after the horizontal
 * Parallel.For has returned.
 */
using System.Buffers;
using System.Runtime.CompilerServices;

namespace SyteVex.Remote;

/// <summary>
/// Réduction BGRA (24 bits + alpha) ; poids précalculés par axe, les passes en parallèle.
/// </summary>
internal static class ReductionRapide
{
    private static Axe? _axeH;
    private static Axe? _axeV;

    private static Axe ObtenirAxeH(int src, int dst)
    {
        var axe = Volatile.Read(ref _axeH);

        // Each axis keeps only one size pair, so a different size replaces the cached entry and
        // alternating sizes rebuild the weights on each call.
        if (axe is not null && axe.Src == src && axe.Dst == dst)
            return axe;

        axe = new Axe(src, dst);
        Volatile.Write(ref _axeH, axe);
        return axe;
    }

    private static Axe ObtenirAxeV(int src, int dst)
    {
        var axe = Volatile.Read(ref _axeV);

        if (axe is not null && axe.Src == src && axe.Dst == dst)
            return axe;

        axe = new Axe(src, dst);
        Volatile.Write(ref _axeV, axe);
        return axe;
    }

    /// <summary>Réduit une image BGRA (src) vers dstW×dstH.</summary>
    public static byte[] Reduire(byte[] src, int srcW, int srcH, int srcStride, int dstW, int dstH)
    {
        var sortie = new byte[dstW * dstH * 4];
        Reduire(src, srcW, srcH, srcStride, dstW, dstH, sortie);
        return sortie;
    }

    /// <summary>Réduit dans le tampon fourni (dstW*dstH*4 octets, stride compacte).</summary>
    public static void Reduire(
        byte[] src, int srcW, int srcH, int srcStride,
        int dstW, int dstH, byte[] sortie)
    {
        // The width must strictly shrink, while the height only has to be positive.
        if (dstW >= srcW || dstW <= 0 || dstH <= 0)
            throw new ArgumentException($"Réduction seulement : {srcW}×{srcH} → {dstW}×{dstH}");

        if (sortie.Length < dstW * dstH * 4)
            throw new ArgumentException("Tampon de sortie trop petit.");

        var axeH = ObtenirAxeH(srcW, dstW);
        var axeV = ObtenirAxeV(srcH, dstH);
        var pool = ArrayPool<float>.Shared;
        // For every source row, the intermediate buffer holds dstW pixels of four float channels;
        // the rented array may be longer, and only its first dstW*srcH*4 entries are used.
        var inter = pool.Rent(dstW * srcH * 4);

        try
        {
            Parallel.For(0, srcH, y =>
            {
                int sLigne = y * srcStride;
                int iLigne = y * dstW * 4;

                for (int x = 0; x < dstW; x++)
                {
                    var poids = axeH.Poids[x];
                    // Weights apply to consecutive source pixels starting at Debut[x], so p
                    // advances by one 4-byte pixel per weight.
                    int p = sLigne + axeH.Debut[x] * 4;
                    float b = 0, v = 0, r = 0, a = 0;

                    for (int i = 0; i < poids.Length; i++)
                    {
                        float w = poids[i];
                        b += src[p] * w;
                        v += src[p + 1] * w;
                        r += src[p + 2] * w;
                        a += src[p + 3] * w;
                        p += 4;
                    }

                    int d = iLigne + x * 4;
                    inter[d] = b;
                    inter[d + 1] = v;
                    inter[d + 2] = r;
                    inter[d + 3] = a;
                }
            });

            // Passe verticale : 4 canaux consécutifs.
            int largeurInter = dstW * 4;
            Parallel.For(0, dstH, y =>
            {
                var poids = axeV.Poids[y];
                int s0 = axeV.Debut[y];
                int iLigne = y * largeurInter;

                for (int x = 0; x < largeurInter; x++)
                {
                    float somme = 0;
                    for (int i = 0; i < poids.Length; i++)
                        somme += inter[(s0 + i) * largeurInter + x] * poids[i];

                    // Adding 0.5 before truncation rounds non-negative sums to the nearest
                    // integer, and the clamp catches float drift just outside 0..255.
                    int o = (int)(somme + 0.5f);
                    sortie[iLigne + x] = (byte)(o < 0 ? 0 : o > 255 ? 255 : o);
                }
            });
        }
        finally
        {
            pool.Return(inter);
        }
    }

    /// <summary>Axe de réduction : pour chaque sortie, plage source et poids de couverture.</summary>
    private sealed class Axe
    {
        public readonly int Src;
        public readonly int Dst;
        public readonly int[] Debut;
        public readonly float[][] Poids;

        public Axe(int src, int dst)
        {
            Src = src;
            Dst = dst;
            Debut = new int[dst];
            Poids = new float[dst][];

            double facteur = (double)src / dst;

            for (int x = 0; x < dst; x++)
            {
                double d0 = x * facteur;
                double d1 = (x + 1) * facteur;
                int s0 = (int)d0;
                // Example with src=5 and dst=2, so facteur is 2.5: output 0 spans 0..2.5, giving
                // s0=0 and s1=2 with raw weights 1, 1, 0.5, normalised to 0.4, 0.4, 0.2. Output 1
                // spans 2.5..5 and gives pixels 2..4 with weights 0.2, 0.4, 0.4.
                int s1 = Math.Min(src - 1, (int)Math.Ceiling(d1) - 1);
                Debut[x] = s0;

                int n = s1 - s0 + 1;
                var p = new float[n];
                double somme = 0;

                for (int i = 0; i < n; i++)
                {
                    // Each weight is the overlap of source pixel [s0+i, s0+i+1) with the span [d0,
                    // d1).
                    double a = Math.Max(d0, s0 + i);
                    double b = Math.Min(d1, s0 + i + 1);
                    p[i] = (float)Math.Max(0, b - a);
                    somme += p[i];
                }

                // Normalising makes each output's weights sum to 1; a zero total leaves all
                // weights at zero.
                float inv = somme > 0 ? (float)(1.0 / somme) : 0;
                for (int i = 0; i < n; i++)
                    p[i] *= inv;

                Poids[x] = p;
            }
        }
    }
}
