/*
 * Runs the program's entry point through Helpers.RunMain with command-line switches, then checks
 * the exit code and the file written. The probe test reuses one report path for three runs, so
 * each XElement.Load sees only the latest report.
 */
using System;
using System.IO;
using System.Xml.Linq;
using Xunit;

namespace Torsalix.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void Probe_reports_decoded_unavailable_and_error()
        {
            string folder = Helpers.TempFolder();
            string wav = Path.Combine(folder, "tone.wav"), report = Path.Combine(folder, "report.xml");
            // Helpers.Wav(2) supplies a tone file that the probe decodes when it is given as a
            // file URI with a timeout of 10.
            File.WriteAllBytes(wav, Helpers.Wav(2));

            Assert.Equal(0, Helpers.RunMain("--probe", new Uri(wav).AbsoluteUri, report, "10"));
            XElement probe = XElement.Load(report);
            Assert.Equal("decoded", (string)probe.Attribute("status"));
            Assert.True((long)probe.Attribute("frames") > 0);

            // A missing file exits with 2 and reports zero frames, while a decoded source exits
            // with 0.
            Assert.Equal(2, Helpers.RunMain("--probe", new Uri(Path.Combine(folder, "missing.wav")).AbsoluteUri, report, "5"));
            probe = XElement.Load(report);
            Assert.Equal("unavailable", (string)probe.Attribute("status"));
            Assert.Equal(0, (long)probe.Attribute("frames"));

            // A timeout that is not a number fails before the engine starts, and is reported.
            Assert.Equal(2, Helpers.RunMain("--probe", new Uri(wav).AbsoluteUri, report, "soon"));
            Assert.Equal("error", (string)XElement.Load(report).Attribute("status"));
        }

        [Fact]
        public void Self_test_writes_pass()
        {
            string folder = Helpers.TempFolder();
            // The self-test writes self-test.txt into the folder it is given and exits with 0.
            Assert.Equal(0, Helpers.RunMain("--self-test", folder));
            Assert.StartsWith("PASS", File.ReadAllText(Path.Combine(folder, "self-test.txt")));
        }
    }
}
