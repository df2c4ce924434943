/*
 * Computes the forward discrete Fourier transform of a complex sequence and always returns a new
 * array, leaving the input untouched. Power-of-two lengths are copied and transformed in place by
 * an iterative radix-2 routine. Every other length of two or more goes through Bluestein's chirp
 * method, which turns the transform into a convolution. That convolution is padded to a power of
 * two and evaluated with three radix-2 passes: two forward and one inverse.
 */
using System.Numerics;

namespace EDFStudio.Core.Analysis;

internal static class Fft
{
    public static Complex[] Forward(Complex[] input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var length = input.Length;
        // A sequence of zero or one sample is its own transform, so it is only copied.
        if (length <= 1) return (Complex[])input.Clone();
        if (IsPowerOfTwo(length))
        {
            var output = (Complex[])input.Clone();
            Radix2InPlace(output, inverse: false);
            return output;
        }
        return Bluestein(input);
    }

    /// <summary>
    /// Doubles from 1 until it reaches value; for example, 5 gives 8 and anything below 1 gives 1.
    /// </summary>
    public static int NextPowerOfTwo(int value)
    {
        if (value < 1) return 1;
        var result = 1;
        while (result < value) result <<= 1;
        return result;
    }
    /// <summary>
    /// Clearing the lowest set bit leaves zero only when exactly one bit is set: 8 &amp; 7 is 0,
    /// but 6 &amp; 5 is 4.
    /// </summary>
    public static bool IsPowerOfTwo(int value) => value > 0 && (value & (value - 1)) == 0;

    private static void Radix2InPlace(Complex[] a, bool inverse)
    {
        var n = a.Length;
        // Keeps j equal to i with its bits reversed by doing a reverse-carry increment. With n =
        // 8, i = 1 gives j = 4 and i = 3 gives j = 6. Swapping only when i < j exchanges each pair
        // once.
        for (int i = 1, j = 0; i < n; i++)
        {
            var bit = n >> 1;
            for (; (j & bit) != 0; j ^= bit, bit >>= 1) { }
            j ^= bit;
            if (i < j) (a[i], a[j]) = (a[j], a[i]);
        }
        for (var length = 2; length <= n; length <<= 1)
        {
            // The twiddle step is a negative angle for the forward transform and a positive one
            // for the inverse.
            var angle = (inverse ? 2d : -2d) * Math.PI / length;
            var wlen = new Complex(Math.Cos(angle), Math.Sin(angle));
            for (var start = 0; start < n; start += length)
            {
                var w = Complex.One;
                for (var i = 0; i < length / 2; i++)
                {
                    var u = a[start + i];
                    var v = a[start + i + length / 2] * w;
                    a[start + i] = u + v;
                    a[start + i + length / 2] = u - v;
                    w *= wlen;
                }
            }
        }
        // Scaling by 1/n makes an inverse pass undo a forward pass.
        if (inverse) for (var i = 0; i < n; i++) a[i] /= n;
    }

    private static Complex[] Bluestein(Complex[] input)
    {
        var n = input.Length;
        // A linear convolution of two length-n sequences needs 2n-1 points to avoid circular
        // wrap-around; for example, n = 5 needs 9 points, padded to 16.
        var size = NextPowerOfTwo(2 * n - 1);
        var chirp = new Complex[n];
        for (var i = 0; i < n; i++)
        {
            // i² is reduced mod 2n because the chirp has period 2n in i². This keeps angles small,
            // and the long type prevents i*i from overflowing.
            var mod = (long)i * i % (2L * n);
            var angle = -Math.PI * mod / n;
            chirp[i] = new(Math.Cos(angle), Math.Sin(angle));
        }
        var x = new Complex[size];
        for (var i = 0; i < n; i++) x[i] = input[i] * chirp[i];
        var y = new Complex[size];
        y[0] = Complex.Conjugate(chirp[0]);
        // The conjugate chirp is mirrored into the tail so the circular convolution sees the
        // negative lags.
        for (var i = 1; i < n; i++) { var value = Complex.Conjugate(chirp[i]); y[i] = value; y[size - i] = value; }
        Radix2InPlace(x, false); Radix2InPlace(y, false);
        for (var i = 0; i < size; i++) x[i] *= y[i];
        Radix2InPlace(x, true);
        var output = new Complex[n];
        // The post-multiplication completes the identity jk = (j² + k² - (k-j)²)/2 that the chirp
        // factors rely on.
        for (var i = 0; i < n; i++) output[i] = x[i] * chirp[i];
        return output;
    }
}
