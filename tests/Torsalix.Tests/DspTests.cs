/*
 * Tests two signal helpers on made-up input: Spectrum.Bands on 1024-sample sine tones and on
 * silence, and AudioFade's volume scaling, its ramp down to zero and what Process returns before
 * and after a reset.
 */
using System;
using System.Linq;
using Xunit;

namespace Torsalix.Tests
{
    public class DspTests
    {
        private static float[] Tone(double hertz)
        {
            // Gives 1024 samples at 44.1 kHz with a peak of 0.6; at 440 Hz that is about 10.2
            // cycles.
            return Enumerable.Range(0, 1024).Select(i => (float)(0.6 * Math.Sin(2 * Math.PI * hertz * i / 44100.0))).ToArray();
        }

        [Fact]
        public void Spectrum_places_a_tone_in_its_band_and_silence_nowhere()
        {
            float[] low = Spectrum.Bands(Tone(440)), high = Spectrum.Bands(Tone(5000));
            Assert.Equal(24, low.Length);
            // Of the 24 bands, a 440 Hz tone must peak in band 10 and a 5000 Hz tone in band 21.
            Assert.Equal(10, Array.IndexOf(low, low.Max()));
            Assert.Equal(21, Array.IndexOf(high, high.Max()));
            Assert.True(low.Max() >= 0.7f);
            Assert.All(Spectrum.Bands(new float[1024]), band => Assert.Equal(0f, band));
        }

        [Fact]
        public void Fade_scales_by_volume_and_ends_silent()
        {
            var fade = new AudioFade();
            // 2048 shorts are 1024 stereo frames, each sample at 10000.
            short[] block = Enumerable.Repeat((short)10000, 2048).ToArray();
            Assert.True(fade.Process(block, 0.5f));
            Assert.All(block, sample => Assert.Equal(5000, sample));

            // 10 ms is 441 frames, so the ramp ends at zero inside a 1024-frame block.
            fade.Ramp(0, 10);
            Assert.False(fade.Silent);
            block = Enumerable.Repeat((short)10000, 2048).ToArray();
            Assert.True(fade.Process(block, 1f));
            Assert.True(block[0] > 9000);
            Assert.Equal(0, block[2047]);
            Assert.True(fade.Silent);
            // Once the fade is silent, Process returns false, and Reset(1) makes it return true
            // again.
            Assert.False(fade.Process(Enumerable.Repeat((short)10000, 2048).ToArray(), 1f));

            fade.Reset(1);
            Assert.True(fade.Process(new short[2], 1f));
        }
    }
}
