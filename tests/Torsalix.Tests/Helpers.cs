using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The window tests share one X display and the process-wide Skin, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torsalix.Tests
{
    internal static class Helpers
    {
        public static int RunMain(params string[] args)
        {
            return (int)typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
        }

        /// <summary>Calls a non-public instance method, such as a control's On… event raiser.</summary>
        public static object Call(object target, string name, params object[] args)
        {
            return target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
        }

        /// <summary>
        /// A key going down and coming up as Mono's message loop hands each on: to the popup that
        /// the control is on, then to the control's PreProcessMessage, then, unless one of them
        /// took it, to its WndProc.
        /// </summary>
        public static void Press(Control control, Keys key)
        {
            foreach (int type in new[] { 0x100, 0x101 })
            {
                Message message = Message.Create(control.Handle, type, (IntPtr)key, IntPtr.Zero);
                Control popup = control;
                while (popup != null && !(popup is ToolStripDropDown)) popup = popup.Parent;
                if (popup != null && popup.PreProcessMessage(ref message)) continue;
                if (!control.PreProcessMessage(ref message)) Call(control, "WndProc", message);
            }
        }

        public static string TempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "torsalix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>16-bit stereo 44.1 kHz PCM, a 440 Hz tone.</summary>
        public static byte[] Wav(double seconds)
        {
            int frames = (int)(44100 * seconds);
            var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF")); writer.Write(36 + frames * 4);
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); writer.Write(16); writer.Write((short)1); writer.Write((short)2);
                writer.Write(44100); writer.Write(44100 * 4); writer.Write((short)4); writer.Write((short)16);
                writer.Write(Encoding.ASCII.GetBytes("data")); writer.Write(frames * 4);
                for (int i = 0; i < frames; i++) { short sample = (short)(12000 * Math.Sin(2 * Math.PI * 440 * i / 44100.0)); writer.Write(sample); writer.Write(sample); }
            }
            return stream.ToArray();
        }

        /// <summary>Runs the window messages until done holds or the time is up.</summary>
        public static bool Pump(Func<bool> done, int milliseconds = 10000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!done() && DateTime.UtcNow < end) { Application.DoEvents(); Thread.Sleep(15); }
            return done();
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Starts the Radio Browser stand-in from stubs/ on a free port and gives its address.</summary>
        public static string StartDirectory(int port)
        {
            new Thread(() => RadioBrowser.Program.Main(new[] { port.ToString() })) { IsBackground = true }.Start();
            Assert.True(Pump(() => { try { using (new TcpClient("127.0.0.1", port)) return true; } catch (SocketException) { return false; } }));
            return "http://127.0.0.1:" + port;
        }
    }

    /// <summary>Answers every request with one body and keeps the last request's address.</summary>
    internal sealed class FixedServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly string Address;
        public volatile string LastRequest;

        public FixedServer(string contentType, byte[] body)
        {
            Address = "http://127.0.0.1:" + Helpers.FreePort();
            listener.Prefixes.Add(Address + "/");
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = listener.GetContext();
                        LastRequest = context.Request.Url.PathAndQuery;
                        context.Response.ContentType = contentType;
                        context.Response.ContentLength64 = body.Length;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() { listener.Close(); }
    }
}
