/*
 * Computes a spectrum by copying the input, applying a Hann window and running an in-place radix-2
 * FFT over the real and imaginary arrays. It then writes n / 2 magnitudes, each divided by n. The
 * length must be a power of two for the bit reversal and the butterfly stages to line up. The
 * scratch arrays must be at least as long as the input, and the short overload allocates them for
 * each call.
 */
using System;

namespace EVDELOR
{
    public static class FFT
    {
        public static void Calculate(float[] buffer, float[] magnitudes)
        {
            // Compatibility overload
            float[] real = new float[buffer.Length];
            float[] imag = new float[buffer.Length];
            Calculate(buffer, magnitudes, real, imag);
        }

        public static void Calculate(float[] buffer, float[] magnitudes, float[] real, float[] imag)
        {
            int n = buffer.Length;

            // Zero the buffers
            Array.Clear(real, 0, n);
            Array.Clear(imag, 0, n);

            // Prepare Data
            Array.Copy(buffer, real, n);

            // Apply Hann Window
            for (int i = 0; i < n; i++)
            {
                // The Hann weight is 0 at both ends and 1 in the middle, which reduces leakage
                // from cutting the signal into blocks.
                real[i] *= 0.5f * (1 - (float)Math.Cos(2 * Math.PI * i / (n - 1)));
            }

            // Cooley-Tukey radix-2: bit-reversal permutation
            int bits = (int)Math.Log(n, 2);
            // A 2048-sample buffer gives 11 bits, and swapping only when j > i exchanges each pair
            // once.
            for (int i = 0; i < n; i++)
            {
                int j = ReverseBits(i, bits);
                if (j > i)
                {
                    float t = real[i]; real[i] = real[j]; real[j] = t;
                    t = imag[i]; imag[i] = imag[j]; imag[j] = t;
                }
            }

            // Each stage doubles the butterfly span (2, 4, ... n), and the twiddle angle is
            // -2πj/len.
            for (int len = 2; len <= n; len <<= 1)
            {
                int half = len >> 1;
                for (int i = 0; i < n; i += len)
                {
                    for (int j = 0; j < half; j++)
                    {
                        float ang = -2 * (float)Math.PI * j / len;
                        float cos = (float)Math.Cos(ang);
                        float sin = (float)Math.Sin(ang);

                        int idx1 = i + j;
                        int idx2 = i + j + half;

                        float tRe = real[idx2] * cos - imag[idx2] * sin;
                        float tIm = real[idx2] * sin + imag[idx2] * cos;

                        real[idx2] = real[idx1] - tRe;
                        imag[idx2] = imag[idx1] - tIm;

                        real[idx1] += tRe;
                        imag[idx1] += tIm;
                    }
                }
            }

            // Magnitudes
            for (int i = 0; i < n / 2; i++)
            {
                // Dividing by n scales a full-scale sine at a bin centre to about 0.25, with the
                // Hann window halving the plain A/2.
                magnitudes[i] = (float)Math.Sqrt(real[i] * real[i] + imag[i] * imag[i]) / n;
            }
        }

        private static int ReverseBits(int n, int bits)
        {
            int rev = 0;
            for (int i = 0; i < bits; i++)
            {
                // For example, ReverseBits(1, 3) builds 001 into 100 and returns 4.
                rev = (rev << 1) | (n & 1);
                n >>= 1;
            }
            return rev;
        }
    }
}
