/*
 * Plays a network audio stream through LibVLC with video turned off, taking the decoded samples
 * back through callbacks instead of letting LibVLC open its own output. It applies a fade and a
 * volume gain, then writes the samples to a WaveSink. Play, Stop, Pause, SetLoudness, NowPlaying
 * and Dispose take one shared lock. The sample callback runs on LibVLC's thread and talks to them
 * only through the volatile interrupt and pausedOutput flags and the shared AudioFade.
 * LoudnessPreset builds a fixed equalizer and attaches it to the player, or detaches it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace Torsalix
{
    internal sealed class AudioEngine : IDisposable
    {
        /// <summary>
        /// Compared with State, the LibVLC player state, to tell whether a stream is currently
        /// playing.
        /// </summary>
        private const int Playing = 3;
        private readonly WaveSink output;
        private IntPtr instance;
        private IntPtr player;
        private IntPtr media;
        private readonly Native.PlayCallback playCallback;
        private readonly Native.TimedCallback pauseCallback;
        private readonly Native.TimedCallback resumeCallback;
        private readonly Native.TimedCallback flushCallback;
        /// <summary>
        /// Raised before stopping or switching media, so sample callbacks still arriving from the
        /// old stream are dropped instead of written to the sink.
        /// </summary>
        private volatile bool interrupt;
        /// <summary>
        /// Set by Pause and by LibVLC's pause and resume callbacks; while it is true, the sample
        /// callback stops waiting for the sink to drain and discards its buffer.
        /// </summary>
        private volatile bool pausedOutput;
        private readonly object gate = new object();
        public volatile bool Muted;
        /// <summary>
        /// Percentage; Samples divides it by 100, so 65 gives a gain of 0.65 on top of the fade
        /// level.
        /// </summary>
        public volatile int Volume = 65;
        /// <summary>
        /// Frames handled since the last Play; Play takes a non-zero value as proof that audio is
        /// flowing before it tries a fade-out.
        /// </summary>
        public long SampleFrames;
        /// <summary>
        /// Message of the last exception caught in the sample callback, cleared by Play; exceptions
        /// there are caught so they never propagate back into native code.
        /// </summary>
        public string LastError = "";
        private readonly AudioFade fade = new AudioFade();

        public AudioEngine(string runtime)
        {
            // Must run before the first native call, so the LibVLC libraries load from the runtime
            // folder, and the plugin path points at its plugins subfolder.
            Native.SetDllDirectory(runtime);
            Environment.SetEnvironmentVariable("VLC_PLUGIN_PATH", Path.Combine(runtime, "plugins"));
            // These arguments keep LibVLC from reading user configuration, showing video, titles
            // or overlays, or caching plugin lists.
            string[] args = {
                "--ignore-config", "--no-video", "--no-video-title-show", "--no-osd",
                "--no-stats", "--no-media-library", "--no-plugins-cache", "--quiet"
            };
            instance = Native.libvlc_new(args.Length, args);
            if (instance == IntPtr.Zero) throw new Exception("Αδυναμία εκκίνησης της μηχανής VLC.");
            player = Native.libvlc_media_player_new(instance);
            if (player == IntPtr.Zero) throw new Exception("Αδυναμία δημιουργίας του audio player.");
            output = new WaveSink();
            // The delegates are kept in fields so the garbage collector cannot reclaim them while
            // native code holds their function pointers.
            playCallback = Samples;
            pauseCallback = (p, t) => { pausedOutput = true; output.Pause(); };
            resumeCallback = (p, t) => { pausedOutput = false; output.Resume(); };
            flushCallback = (p, t) => { output.Reset(); };
            // Registering callbacks replaces LibVLC's own audio output; set_format then fixes the
            // samples as native-endian 16-bit stereo at 44100 Hz, the same layout WaveSink opens
            // the device with.
            Native.libvlc_audio_set_callbacks(player, playCallback, pauseCallback, resumeCallback, flushCallback,
                IntPtr.Zero, IntPtr.Zero);
            Native.libvlc_audio_set_format(player, "S16N", 44100, 2);
        }

        /// <summary>
        /// Runs on LibVLC's thread. count is in frames, so the buffer holds count*2 interleaved
        /// shorts; empty calls and more than 441000 frames (ten seconds at 44100 Hz) are ignored.
        /// </summary>
        private void Samples(IntPtr opaque, IntPtr samples, uint count, long pts)
        {
            try
            {
                if (interrupt || count == 0 || count > 441000) return;
                short[] pcm = new short[checked((int)count * 2)];
                System.Runtime.InteropServices.Marshal.Copy(samples, pcm, 0, pcm.Length);
                // Back-pressure: the decoder thread sleeps in 4 ms steps while more than 44100
                // bytes are queued, which is 11025 four-byte frames or a quarter second, so the
                // sink never runs far ahead of real time.
                while (!interrupt && !pausedOutput && output.PendingBytes > 44100)
                    Thread.Sleep(4);
                // Checked again after the wait, because a switch, stop or pause may have happened
                // while sleeping.
                if (interrupt || pausedOutput) return;
                // Process returns false once the fade has settled at silence, so silent buffers
                // are not queued; the frames are still counted below.
                if (fade.Process(pcm, Muted ? 0 : Volume / 100f))
                    output.Write(pcm);
                Interlocked.Add(ref SampleFrames, count);
            }
            catch (Exception ex) { LastError = ex.Message; }
        }

        /// <summary>
        /// With fadeTransition and audio flowing, first ramps the current stream down over 350 ms,
        /// waiting up to 1 s for silence and up to 1.4 s in total for queued audio to drain. It
        /// then stops, replaces the media and starts with a 450 ms ramp up from zero. cancelled is
        /// polled between steps; if it fires during the fade, the level ramps back to full over 120
        /// ms so the old stream is not left silent.
        /// </summary>
        public void Play(string source, int cacheMs, bool fadeTransition = false,
                         Func<bool> cancelled = null)
        {
            lock (gate)
            {
                if (cancelled != null && cancelled()) return;
                if (fadeTransition && !interrupt && !pausedOutput && State == Playing && Interlocked.Read(ref SampleFrames) > 0)
                {
                    fade.Ramp(0, 350);
                    var fadeWait = Stopwatch.StartNew();
                    while (!fade.Silent && fadeWait.ElapsedMilliseconds < 1000 && State == Playing)
                    {
                        if (cancelled != null && cancelled()) { fade.Ramp(1, 120); return; }
                        Thread.Sleep(5);
                    }
                    // Let the previous stream's own (muted) audio drain too, so
                    // that its native callbacks cannot land after the switch.
                    while (fade.Silent && output.PendingBytes > 0 && fadeWait.ElapsedMilliseconds < 1400)
                    {
                        if (cancelled != null && cancelled()) { fade.Ramp(1, 120); return; }
                        Thread.Sleep(5);
                    }
                }
                if (cancelled != null && cancelled()) { fade.Ramp(1, 120); return; }
                // Raised before the stop and lowered only after the new media, counter and fade
                // are in place, so no stale samples slip in between.
                interrupt = true;
                Native.libvlc_media_player_stop(player);
                output.Reset();
                if (cancelled != null && cancelled()) return;
                if (media != IntPtr.Zero) Native.libvlc_media_release(media);
                // LibVLC takes the location as NUL-terminated UTF-8 bytes.
                byte[] bytes = Encoding.UTF8.GetBytes(source + '\0');
                media = Native.libvlc_media_new_location(instance, bytes);
                if (media == IntPtr.Zero) throw new Exception("Μη έγκυρη διεύθυνση σταθμού.");
                // Per-media options: network buffer size in milliseconds, reconnect on HTTP drop,
                // no video.
                Native.libvlc_media_add_option(media, ":network-caching=" + cacheMs);
                Native.libvlc_media_add_option(media, ":http-reconnect");
                Native.libvlc_media_add_option(media, ":no-video");
                Native.libvlc_media_player_set_media(player, media);
                LastError = "";
                // Cleared before playback so the frame count, and with it Play's test for flowing
                // audio, covers only the new stream.
                Interlocked.Exchange(ref SampleFrames, 0);
                // A fading switch starts at level 0 and ramps to 1; otherwise the level starts at
                // full.
                fade.Reset(fadeTransition ? 0 : 1);
                if (fadeTransition) fade.Ramp(1, 450);
                interrupt = false;
                pausedOutput = false;
                // If cancelled here, the media is set but never started, and interrupt stays
                // raised so no samples get written.
                if (cancelled != null && cancelled()) { interrupt = true; return; }
                if (Native.libvlc_media_player_play(player) < 0)
                    throw new Exception("Δεν ήταν δυνατή η σύνδεση στον σταθμό.");
            }
        }

        /// <summary>
        /// interrupt is raised before taking the lock, so a callback sleeping in its drain wait
        /// exits instead of holding up the native stop.
        /// </summary>
        public void Stop()
        {
            interrupt = true;
            lock (gate)
            {
                if (player != IntPtr.Zero) Native.libvlc_media_player_stop(player);
                output.Reset();
            }
        }

        public void Pause(bool paused)
        {
            // The flag goes first so the callback drops samples at once; LibVLC's pause callback
            // then also pauses the device.
            pausedOutput = paused;
            lock (gate)
                if (player != IntPtr.Zero)
                    Native.libvlc_media_player_set_pause(player, paused ? 1 : 0);
        }

        public void SetLoudness(bool enabled)
        {
            lock (gate)
            {
                if (player == IntPtr.Zero) throw new ObjectDisposedException("AudioEngine");
                // Throws once Dispose has released the player.
                LoudnessPreset.Apply(player, enabled);
            }
        }

        /// <summary>
        /// Reports 0 once the player has been released.
        /// </summary>
        public int State { get { return player == IntPtr.Zero ? 0 : Native.libvlc_media_player_get_state(player); } }

        public string NowPlaying
        {
            get
            {
                // TryEnter makes the getter return an empty string instead of blocking while Play
                // holds the lock through a fade or connection.
                if (!Monitor.TryEnter(gate)) return "";
                try
                {
                    if (media == IntPtr.Zero) return "";
                    IntPtr value = Native.libvlc_media_get_meta(media, 12); // Now playing
                    if (value == IntPtr.Zero) return "";
                    try
                    {
                        int length = 0;
                        while (length < 8192 && System.Runtime.InteropServices.Marshal.ReadByte(value, length) != 0) length++;
                        byte[] data = new byte[length];
                        System.Runtime.InteropServices.Marshal.Copy(value, data, 0, length);
                        return Encoding.UTF8.GetString(data);
                    }
                    finally { Native.libvlc_free(value); }
                }
                finally { Monitor.Exit(gate); }
            }
        }

        /// <summary>
        /// Recent output samples for display; all zeros when nothing was written lately.
        /// </summary>
        public float[] Signal() { return output.Signal(); }

        /// <summary>
        /// Releases the player, then the media, the sink and finally the instance; KeepAlive after
        /// the releases keeps the callback delegates alive until the player that could call them is
        /// gone.
        /// </summary>
        public void Dispose()
        {
            interrupt = true;
            lock (gate)
            {
                if (player != IntPtr.Zero)
                {
                    Native.libvlc_media_player_stop(player);
                    Native.libvlc_media_player_release(player);
                    player = IntPtr.Zero;
                }
                if (media != IntPtr.Zero) { Native.libvlc_media_release(media); media = IntPtr.Zero; }
                output.Dispose();
                if (instance != IntPtr.Zero) { Native.libvlc_release(instance); instance = IntPtr.Zero; }
            }
            GC.KeepAlive(playCallback);
            GC.KeepAlive(pauseCallback);
            GC.KeepAlive(resumeCallback);
            GC.KeepAlive(flushCallback);
        }
    }

    internal static class LoudnessPreset
    {
        /// <summary>
        /// Gains in dB, one per band from lowest to highest frequency: lows and highs are raised,
        /// the middle lowered.
        /// </summary>
        private static readonly float[] Gains = { 3f, 3f, 2f, 0f, -1.5f, -2f, -1f, 1f, 2.5f, 3f };

        /// <summary>
        /// Enabled builds an equalizer with a +9 dB preamp and the fixed gains, requiring LibVLC to
        /// report exactly as many bands as Gains holds; disabled passes a zero pointer to detach
        /// any equalizer. The equalizer object is released in finally on every path.
        /// </summary>
        public static void Apply(IntPtr player, bool enabled)
        {
            IntPtr equalizer = IntPtr.Zero;
            try
            {
                if (enabled)
                {
                    equalizer = Native.libvlc_audio_equalizer_new();
                    if (equalizer == IntPtr.Zero ||
                        Native.libvlc_audio_equalizer_get_band_count() != Gains.Length)
                        throw new Exception("Δεν ήταν δυνατή η δημιουργία του Loudness.");
                    if (Native.libvlc_audio_equalizer_set_preamp(equalizer, 9f) != 0)
                        throw new Exception("Δεν ήταν δυνατή η ρύθμιση του Loudness.");
                    for (uint band = 0; band < Gains.Length; band++)
                        if (Native.libvlc_audio_equalizer_set_amp_at_index(
                            equalizer, Gains[band], band) != 0)
                            throw new Exception("Δεν ήταν δυνατή η ρύθμιση του Loudness.");
                }
                if (Native.libvlc_media_player_set_equalizer(player, equalizer) != 0)
                    throw new Exception("Δεν ήταν δυνατή η εφαρμογή του Loudness.");
            }
            finally
            {
                if (equalizer != IntPtr.Zero) Native.libvlc_audio_equalizer_release(equalizer);
            }
        }
    }
}
