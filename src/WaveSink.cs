/*
 * Plays 16-bit stereo PCM at 44100 Hz through the Windows waveOut API on the default device. Each
 * Write copies its samples to unmanaged memory, prepares and queues one header, and records the
 * block. Reap later frees blocks the driver has marked done, and PendingBytes reports what is
 * still queued so callers can pace themselves. All members share one lock, and a 1024-entry ring
 * of recent mono samples feeds Signal.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Torsalix
{
    internal sealed class WaveSink : IDisposable
    {
        /// <summary>
        /// Pack = 2 reproduces the packed WAVEFORMATEX layout the API expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        private struct WaveFormat
        {
            public ushort tag, channels;
            public uint rate, bytes;
            public ushort align, bits, size;
        }
        /// <summary>
        /// Mirrors WAVEHDR; bit 1 of flags is the driver's done marker checked in Reap.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WaveHeader
        {
            public IntPtr data;
            public uint length;
            public uint recorded;
            public UIntPtr user;
            public uint flags;
            public uint loops;
            public IntPtr next;
            public UIntPtr reserved;
        }
        [DllImport("winmm.dll")] private static extern uint waveOutOpen(
            out IntPtr handle, uint device, ref WaveFormat format, IntPtr callback, IntPtr user, uint flags);
        [DllImport("winmm.dll")] private static extern uint waveOutPrepareHeader(IntPtr handle, IntPtr header, uint size);
        [DllImport("winmm.dll")] private static extern uint waveOutUnprepareHeader(IntPtr handle, IntPtr header, uint size);
        [DllImport("winmm.dll")] private static extern uint waveOutWrite(IntPtr handle, IntPtr header, uint size);
        [DllImport("winmm.dll")] private static extern uint waveOutReset(IntPtr handle);
        [DllImport("winmm.dll")] private static extern uint waveOutPause(IntPtr handle);
        [DllImport("winmm.dll")] private static extern uint waveOutRestart(IntPtr handle);
        [DllImport("winmm.dll")] private static extern uint waveOutClose(IntPtr handle);

        private sealed class Block
        {
            public IntPtr Data, Header;
            public int Length;
        }
        private readonly object gate = new object();
        private readonly List<Block> blocks = new List<Block>();
        private IntPtr handle;
        private readonly float[] signal = new float[1024];
        private int signalIndex;
        private DateTime lastSignal;
        private readonly uint headerSize = (uint)Marshal.SizeOf(typeof(WaveHeader));

        public WaveSink()
        {
            WaveFormat format = new WaveFormat
            {
                tag = 1, channels = 2, rate = 44100, bits = 16
            };
            // Block alignment is 2 channels × 2 bytes, so the byte rate is 44100 × 4 = 176400 per
            // second.
            format.align = 4;
            format.bytes = 44100 * 4;
            // uint.MaxValue selects the wave mapper, which lets Windows pick the device; with no
            // callback, completed buffers are found by polling in Reap.
            uint status = waveOutOpen(out handle, uint.MaxValue, ref format, IntPtr.Zero, IntPtr.Zero, 0);
            if (status != 0) throw new Exception("Δεν βρέθηκε διαθέσιμη έξοδος ήχου (" + status + ").");
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not shift entries still to be visited. With all false,
        /// only blocks marked done are tried; with all true, as after waveOutReset, every block is.
        /// Memory is freed only once unprepare succeeds.
        /// </summary>
        private void Reap(bool all)
        {
            for (int index = blocks.Count - 1; index >= 0; index--)
            {
                Block block = blocks[index];
                WaveHeader header = (WaveHeader)Marshal.PtrToStructure(block.Header, typeof(WaveHeader));
                if (!all && (header.flags & 1) == 0) continue;
                // waveOutUnprepareHeader fails while the driver still owns the buffer.
                if (waveOutUnprepareHeader(handle, block.Header, headerSize) != 0) continue;
                Marshal.FreeHGlobal(block.Header);
                Marshal.FreeHGlobal(block.Data);
                blocks.RemoveAt(index);
            }
        }

        public int PendingBytes
        {
            get
            {
                lock (gate)
                {
                    Reap(false);
                    int total = 0;
                    foreach (Block block in blocks) total += block.Length;
                    return total;
                }
            }
        }

        public void Write(short[] pcm)
        {
            lock (gate)
            {
                if (handle == IntPtr.Zero) return;
                Reap(false);
                // Length in bytes, two per sample value.
                Block block = new Block { Length = pcm.Length * 2 };
                block.Data = Marshal.AllocHGlobal(block.Length);
                Marshal.Copy(pcm, 0, block.Data, pcm.Length);
                block.Header = Marshal.AllocHGlobal((int)headerSize);
                WaveHeader header = new WaveHeader { data = block.Data, length = (uint)block.Length };
                Marshal.StructureToPtr(header, block.Header, false);
                uint prepared = waveOutPrepareHeader(handle, block.Header, headerSize);
                // Write is attempted only after a successful prepare; status holds whichever call
                // failed.
                uint status = prepared == 0 ? waveOutWrite(handle, block.Header, headerSize) : prepared;
                if (status != 0)
                {
                    // On failure, the header is unprepared if needed and both allocations are
                    // freed before throwing, so the block never enters the list.
                    if (prepared == 0) waveOutUnprepareHeader(handle, block.Header, headerSize);
                    Marshal.FreeHGlobal(block.Header);
                    Marshal.FreeHGlobal(block.Data);
                    throw new Exception("Σφάλμα εξόδου ήχου: " + status);
                }
                blocks.Add(block);
                for (int i = 0; i < pcm.Length; i += 2)
                {
                    // Sums the two channels, each divided by 65536, into one value in −1..1; both
                    // channels at 16384 give 0.5.
                    signal[signalIndex] = (pcm[i] + pcm[i + 1]) / 65536.0f;
                    signalIndex = (signalIndex + 1) % signal.Length;
                }
                lastSignal = DateTime.UtcNow;
            }
        }

        public float[] Signal()
        {
            lock (gate)
            {
                float[] result = new float[signal.Length];
                // Returns zeros unless something was written in the last 500 ms; otherwise returns
                // the ring oldest first, starting at signalIndex, the next slot to be overwritten.
                if ((DateTime.UtcNow - lastSignal).TotalMilliseconds < 500)
                    for (int i = 0; i < signal.Length; i++) result[i] = signal[(signalIndex + i) % signal.Length];
                return result;
            }
        }

        public void Pause()
        {
            lock (gate) if (handle != IntPtr.Zero) waveOutPause(handle);
        }

        public void Resume()
        {
            lock (gate) if (handle != IntPtr.Zero) waveOutRestart(handle);
        }

        public void Reset()
        {
            lock (gate)
            {
                // waveOutReset hands every queued buffer back, so Reap(true) can then free them
                // all; the display ring is cleared as well.
                if (handle != IntPtr.Zero) { waveOutReset(handle); Reap(true); }
                Array.Clear(signal, 0, signal.Length);
            }
        }

        public void Dispose()
        {
            lock (gate)
            {
                // Reset runs first so no queued blocks remain when the device closes; the zeroed
                // handle then makes Write, Pause and Resume do nothing.
                Reset();
                if (handle != IntPtr.Zero)
                {
                    waveOutClose(handle);
                    handle = IntPtr.Zero;
                }
            }
        }
    }
}
