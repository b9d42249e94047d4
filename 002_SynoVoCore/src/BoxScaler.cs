/*
 * Shrinks a 4-byte-per-pixel image by area averaging. Build gives each axis, for every target
 * pixel, the first source pixel, how many source pixels its window touches and their weights in
 * 1/256 that sum to 256. Downscale then fills target rows in parallel. For each source row in the
 * vertical window it sums horizontal weight times pixel, scales that by the row's vertical weight,
 * and adds it to a per-thread int accumulator. It then divides by 65536 with rounding. The array
 * overload checks buffer sizes, pins both arrays and passes tight strides of width·4.
 */
using System.Runtime.InteropServices;

namespace SynoVo.Core;

/// <summary>
/// Zmniejsza obraz BGRA filtrem pudełkowym: każdy piksel docelowy to okno źródła
/// [j·skala, (j+1)·skala) na obu osiach, a każdy piksel źródła waży tyle, ile
/// okna nakrywa. Wagi osi są w /256, więc wynik dzieli się przez 65536 z zaokrągleniem.
/// </summary>
public static class BoxScaler
{
    /// <summary>Zestaw (startPozycja, wagi...) na oś wyliczony raz dla stałych wymiarów.</summary>
    private sealed class Axis(int[] start, int[] count, int[] weight, int taps)
    {
        /// <summary>
        /// Start and Count are indexed by target pixel; Weight is flat, with Taps slots per target
        /// pixel, and slots past Count stay 0.
        /// </summary>
        public int[] Start { get; } = start;
        public int[] Count { get; } = count;
        public int[] Weight { get; } = weight;
        public int Taps { get; } = taps;
    }

    public static unsafe void Downscale(byte[] source, int sourceWidth, int sourceHeight, byte[] target, int targetWidth, int targetHeight)
    {
        if (source.Length < sourceWidth * sourceHeight * 4 || target.Length < targetWidth * targetHeight * 4)
        {
            throw new ArgumentException("Bufor jest za mały.");
        }

        fixed (byte* pixels = source)
        fixed (byte* output = target)
        {
            Downscale(pixels, sourceWidth, sourceHeight, sourceWidth * 4,
                output, targetWidth, targetHeight, targetWidth * 4);
        }
    }

    public static unsafe void Downscale(byte* source, int sourceWidth, int sourceHeight, int sourceStride,
        byte* target, int targetWidth, int targetHeight, int targetStride)
    {
        // Requiring target ≤ source keeps the scale at least 1, which the Taps bound in Build
        // relies on.
        if (targetWidth <= 0 || targetHeight <= 0 || targetWidth > sourceWidth || targetHeight > sourceHeight)
        {
            throw new ArgumentException("Docelowy rozmiar musi być dodatni i nie większy od źródła.");
        }

        var horizontal = Build(sourceWidth, targetWidth);
        var vertical = Build(sourceHeight, targetHeight);
        IntPtr src = (IntPtr)source;
        IntPtr dst = (IntPtr)target;

        // Each worker thread gets one accumulator of targetWidth·4 ints and reuses it for every
        // row it handles; the final delegate has nothing to merge.
        Parallel.For(0, targetHeight,
            () => new int[targetWidth * 4],
            (y, _, acc) =>
            {
                // The reused accumulator still holds the previous row's sums.
                Array.Clear(acc);
                for (var t = 0; t < vertical.Count[y]; t++)
                {
                    var fy = vertical.Weight[(y * vertical.Taps) + t];
                    // A weight can round to 0 when a source pixel is touched only by a tiny sliver
                    // of the window.
                    if (fy == 0)
                    {
                        continue;
                    }

                    // Row offset is computed in 64-bit so large stride·row products do not wrap.
                    var row = (byte*)((IntPtr)src + ((long)(vertical.Start[y] + t) * sourceStride));
                    for (var x = 0; x < targetWidth; x++)
                    {
                        int r = 0, g = 0, b = 0, a = 0;
                        var firstTap = x * horizontal.Taps;
                        var pixel = row + (horizontal.Start[x] * 4);
                        for (var h = 0; h < horizontal.Count[x]; h++)
                        {
                            var fx = horizontal.Weight[firstTap + h];
                            r += pixel[0] * fx;
                            g += pixel[1] * fx;
                            b += pixel[2] * fx;
                            a += pixel[3] * fx;
                            pixel += 4;
                        }

                        var s = x * 4;
                        acc[s] += r * fy;
                        acc[s + 1] += g * fy;
                        acc[s + 2] += b * fy;
                        acc[s + 3] += a * fy;
                    }
                }

                var line = (byte*)(dst + ((long)y * targetStride));
                for (var i = 0; i < acc.Length; i++)
                {
                    // Adding 32768 before shifting by 16 rounds to nearest; a pure 255 pixel gives
                    // 255·256·256 = 16711680 and comes back as 255.
                    line[i] = (byte)((acc[i] + (1 << 15)) >> 16);
                }

                return acc;
            },
            _ => { });
    }

    /// <summary>Dla każdego piksela celu na osi: pierwszy piksel źródła, liczba pikseli
    /// okna i ich wagi w /256, sumujące się do 256 (reszta zaokrągleń trafia do
    /// najcięższego piksela).</summary>
    private static Axis Build(int source, int target)
    {
        var scale = (double)source / target;
        // At most ceil(scale)+1 source pixels can touch one window; scale 2.5 gives 4 slots.
        var taps = (int)Math.Ceiling(scale) + 1;
        var start = new int[target];
        var count = new int[target];
        var weight = new int[target * taps];

        for (var j = 0; j < target; j++)
        {
            var wleft = j * scale;
            // Clamping keeps the last window from reaching past the source edge.
            var wright = Math.Min(source, (j + 1) * scale);
            var first = (int)Math.Floor(wleft);
            var last = Math.Min(source - 1, (int)Math.Ceiling(wright) - 1);
            start[j] = first;
            count[j] = last - first + 1;

            var sum = 0;
            var heaviest = 0;
            for (var i = 0; i < count[j]; i++)
            {
                var index = first + i;
                var overlap = Math.Min(index + 1, wright) - Math.Max(index, wleft);
                // For source 5, target 2, window 0 is [0, 2.5): overlaps 1, 1, 0.5 give 102, 102,
                // 51, summing to 255.
                var part = (int)Math.Round(overlap / scale * 256);
                weight[(j * taps) + i] = part;
                sum += part;
                // Strict greater-than keeps the first of equal maxima.
                if (part > weight[(j * taps) + heaviest])
                {
                    heaviest = i;
                }
            }

            // In that example the missing 1 goes to pixel 0, giving 103, 102, 51.
            weight[(j * taps) + heaviest] += 256 - sum;
        }

        return new Axis(start, count, weight, taps);
    }
}
