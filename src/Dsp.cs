/*
 * Sample-level math for the output. Spectrum turns a block of mono samples into 24 log-spaced
 * levels for display. AudioFade applies a smooth gain envelope to interleaved 16-bit stereo audio.
 * AudioFade is shared between the feeding thread and the threads that start ramps, so each of its
 * members locks the same object.
 */
using System;

namespace Torsalix
{
    internal static class Spectrum
    {
        /// <summary>
        /// Applies a Hann window, then an in-place radix-2 FFT (bit-reversal reordering, then
        /// butterflies whose twiddle factor is advanced by complex multiplication), then takes the
        /// peak magnitude in each band. The length must be a power of two and at least 2, since the
        /// window divides by n-1.
        /// </summary>
        public static float[] Bands(float[] signal)
        {
            int n = signal.Length;
            double[] real = new double[n];
            double[] imaginary = new double[n];
            for (int i = 0; i < n; i++)
                real[i] = signal[i] * (0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (n - 1)));
            for (int i = 1, j = 0; i < n; i++)
            {
                int bit = n >> 1;
                for (; (j & bit) != 0; bit >>= 1) j ^= bit;
                j ^= bit;
                if (i < j)
                {
                    double swap = real[i];
                    real[i] = real[j];
                    real[j] = swap;
                }
            }
            for (int length = 2; length <= n; length <<= 1)
            {
                double angle = -2 * Math.PI / length;
                double stepR = Math.Cos(angle), stepI = Math.Sin(angle);
                for (int start = 0; start < n; start += length)
                {
                    double currentR = 1, currentI = 0;
                    for (int k = 0; k < length / 2; k++)
                    {
                        int even = start + k, odd = even + length / 2;
                        double valueR = real[odd] * currentR - imaginary[odd] * currentI;
                        double valueI = real[odd] * currentI + imaginary[odd] * currentR;
                        real[odd] = real[even] - valueR;
                        imaginary[odd] = imaginary[even] - valueI;
                        real[even] += valueR;
                        imaginary[even] += valueI;
                        double next = currentR * stepR - currentI * stepI;
                        currentI = currentR * stepI + currentI * stepR;
                        currentR = next;
                    }
                }
            }
            float[] result = new float[24];
            for (int band = 0; band < 24; band++)
            {
                // Band edges grow geometrically from bin 1 toward bin 200: band b covers bins
                // 200^(b/24) up to 200^((b+1)/24), so band 12 starts at bin 14 (200^0.5 ≈ 14.1);
                // the Max calls give each low band at least one bin.
                int low = Math.Max(1, (int)Math.Pow(200, band / 24.0));
                int high = Math.Max(low + 1, (int)Math.Pow(200, (band + 1) / 24.0));
                double peak = 0;
                for (int i = low; i < high && i < n / 2; i++)
                    peak = Math.Max(peak, Math.Sqrt(
                        real[i] * real[i] + imaginary[i] * imaginary[i]) / (n * 0.25));
                // Converts the peak to dB and maps −64..0 dB onto 0..1, clamped; a peak of 0.1 is
                // −20 dB, giving (−20+64)/64 ≈ 0.69.
                result[band] = (float)Math.Max(
                    0, Math.Min(1, (20 * Math.Log10(Math.Max(peak, 0.000001)) + 64) / 64.0));
            }
            return result;
        }
    }

    internal sealed class AudioFade
    {
        private readonly object gate = new object();
        private double level = 1, start = 1, target = 1;
        private int position, length;

        /// <summary>
        /// True only after a ramp has finished at level zero.
        /// </summary>
        public bool Silent { get { lock (gate) return length == 0 && level == 0; } }

        public void Reset(double value)
        {
            lock (gate)
            {
                level = start = target = value;
                position = length = 0;
            }
        }

        public void Ramp(double value, int milliseconds)
        {
            lock (gate)
            {
                // Starting from the current level lets a ramp begun mid-fade continue without a
                // jump; the length is in frames at 44100 Hz, so 350 ms gives 15435 frames.
                start = level;
                target = value;
                position = 0;
                length = Math.Max(1, 44100 * milliseconds / 1000);
            }
        }

        /// <summary>
        /// Scales each stereo pair by level times volumeGain and advances the ramp one frame per
        /// pair along the smoothstep curve p²(3−2p), so halfway (p = 0.5) is half the distance. The
        /// return value is judged before processing, so a buffer in which the fade reaches zero
        /// still counts as audible; pcm must have an even length.
        /// </summary>
        public bool Process(short[] pcm, float volumeGain)
        {
            bool audible;
            lock (gate)
            {
                audible = length != 0 || level != 0;
                for (int i = 0; i < pcm.Length; i += 2)
                {
                    double gain = level * volumeGain;
                    pcm[i] = (short)(pcm[i] * gain);
                    pcm[i + 1] = (short)(pcm[i + 1] * gain);
                    if (length == 0) continue;
                    position++;
                    double progress = Math.Min(1, (double)position / length);
                    level = start + (target - start) * progress * progress * (3 - 2 * progress);
                    if (position >= length)
                    {
                        level = target;
                        length = 0;
                    }
                }
            }
            return audible;
        }
    }
}
