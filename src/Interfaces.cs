/*
 * Declares an offset-paged asynchronous station search contract, a theme enumeration, and
 * platform-invoke bindings to libvlc plus one kernel32 function. The bindings follow the libvlc
 * handle model: an instance from libvlc_new creates players and media, media is attached to a
 * player before play, and each handle goes back through its matching release function.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Torsalix {
    /// <summary>Asynchronously pages through online stations.</summary>
    internal interface IStationDirectory : IDisposable {
        /// <summary>
        /// The offset selects where in the results of the same query the returned page starts, so
        /// callers page forward by advancing it.
        /// </summary>
        Task<StationPage> SearchAsync(StationQuery query, int offset, CancellationToken cancellation);
    }

    /// <summary>
    /// Every libvlc import uses the Cdecl convention, and libvlc.dll is loaded only when one of
    /// them is first called.
    /// </summary>
    internal static class Native {
        const string Vlc = "libvlc.dll";
        /// <summary>
        /// Adds a folder to the DLL search path, so it must run before the first libvlc call to
        /// affect where libvlc.dll is found; with SetLastError, a false result can be explained
        /// through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] public static extern bool SetDllDirectory(string path);
        /// <summary>
        /// argc should match the length of argv, whose entries are marshaled as ANSI strings; a
        /// zero result means no instance was created.
        /// </summary>
        [DllImport(Vlc, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr libvlc_new(int argc, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string[] argv);
        [DllImport(Vlc, CallingConvention = CallingConvention.Cdecl)] public static extern void libvlc_release(IntPtr instance);
        [DllImport(Vlc, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr libvlc_media_player_new(IntPtr instance);
        [DllImport(Vlc, CallingConvention = CallingConvention.Cdecl)] public static extern void libvlc_media_player_release(IntPtr player);
        /// <summary>
        /// The location arrives as raw bytes and marshaling adds no terminator, so the array must
        /// end with a zero byte.
        /// </summary>
        [DllImport(Vlc, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr libvlc_media_new_location(IntPtr instance, byte[] location);
        [DllImport(Vlc, CallingConvention = CallingConvention.Cdecl)] public static extern void libvlc_media_add_option(IntPtr media, [MarshalAs(UnmanagedType.LPStr)] string option);
        [DllImport(Vlc, CallingConvention = CallingConvention.Cdecl)] public static extern void libvlc_media_release(IntPtr media);
        [DllImport(Vlc, CallingConvention = CallingConvention.Cdecl)] public static extern void libvlc_media_player_set_media(IntPtr player, IntPtr media);
        [DllImport(Vlc, CallingConvention = CallingConvention.Cdecl)] public static extern int libvlc_media_player_play(IntPtr player);
        [DllImport(Vlc, CallingConvention = CallingConvention.Cdecl)] public static extern void libvlc_media_player_stop(IntPtr player);
        [DllImport(Vlc, CallingConvention = CallingConvention.Cdecl)] public static extern void libvlc_media_player_set_pause(IntPtr player, int paused);
        [DllImport(Vlc, CallingConvention = CallingConvention.Cdecl)] public static extern int libvlc_media_player_get_state(IntPtr player);
        /// <summary>
        /// The delegates must stay referenced by managed code while the player may invoke them, or
        /// the garbage collector can reclaim them; drain is a raw pointer, so IntPtr.Zero can be
        /// passed.
        /// </summary>
        [DllImport(Vlc, CallingConvention = CallingConvention.Cdecl)] public static extern void libvlc_audio_set_callbacks(IntPtr player, PlayCallback play, TimedCallback pause, TimedCallback resume, TimedCallback flush, IntPtr drain, IntPtr opaque);
        [DllImport(Vlc, CallingConvention = CallingConvention.Cdecl)] public static extern void libvlc_audio_set_format(IntPtr player, [MarshalAs(UnmanagedType.LPStr)] string format, uint rate, uint channels);
        [DllImport(Vlc, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr libvlc_audio_equalizer_new();
        [DllImport(Vlc, CallingConvention = CallingConvention.Cdecl)] public static extern void libvlc_audio_equalizer_release(IntPtr equalizer);
        [DllImport(Vlc, CallingConvention = CallingConvention.Cdecl)] public static extern uint libvlc_audio_equalizer_get_band_count();
        [DllImport(Vlc, CallingConvention = CallingConvention.Cdecl)] public static extern float libvlc_audio_equalizer_get_band_frequency(uint band);
        [DllImport(Vlc, CallingConvention = CallingConvention.Cdecl)] public static extern int libvlc_audio_equalizer_set_preamp(IntPtr equalizer, float gain);
        /// <summary>
        /// Valid band indexes run from zero to one less than libvlc_audio_equalizer_get_band_count;
        /// a nonzero result signals failure.
        /// </summary>
        [DllImport(Vlc, CallingConvention = CallingConvention.Cdecl)] public static extern int libvlc_audio_equalizer_set_amp_at_index(IntPtr equalizer, float gain, uint band);
        [DllImport(Vlc, CallingConvention = CallingConvention.Cdecl)] public static extern int libvlc_media_player_set_equalizer(IntPtr player, IntPtr equalizer);
        /// <summary>
        /// A non-zero result is a string the caller owns and releases with libvlc_free.
        /// </summary>
        [DllImport(Vlc, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr libvlc_media_get_meta(IntPtr media, int meta);
        [DllImport(Vlc, CallingConvention = CallingConvention.Cdecl)] public static extern void libvlc_free(IntPtr pointer);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void PlayCallback(IntPtr opaque, IntPtr samples, uint count, long pts);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void TimedCallback(IntPtr opaque, long pts);
    }

    /// <summary>Visual tints offered by the player.</summary>
    internal enum PlayerTheme { Gray, Purple, Blue }
}
