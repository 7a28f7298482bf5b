/*
 * Checks that settings written by Preferences.Save come back unchanged from Preferences.Load. It
 * also checks that Load clamps out-of-range values, stops reading at an unreadable element and
 * gives defaults for a missing file. Each test works on a path under Helpers.TempFolder.
 */
using System.IO;
using Xunit;

namespace Torsalix.Tests
{
    public class PreferencesTests
    {
        [Fact]
        public void Save_and_load_keep_every_setting()
        {
            string path = Path.Combine(Helpers.TempFolder(), "Torsalix.settings.xml");
            // The first save creates the file, the second replaces it.
            new Preferences { Volume = 31 }.Save(path);
            // Every setting differs from the first save, including a negative X, so a value left
            // over from the first write or a lost sign would fail the comparison.
            new Preferences { Volume = 30, Cache = 3000, Compact = true, AlwaysOnTop = true, Loudness = true, Theme = PlayerTheme.Blue, Scale = 1.25, LastSource = "http://a.test/live", X = -20, Y = 40 }.Save(path);
            Preferences loaded = Preferences.Load(path);
            // Two object arrays check all ten settings in one assertion, and the boxed types must
            // match exactly, such as double for Scale.
            Assert.Equal(new object[] { 30, 3000, true, true, true, PlayerTheme.Blue, 1.25, "http://a.test/live", -20, 40 },
                new object[] { loaded.Volume, loaded.Cache, loaded.Compact, loaded.AlwaysOnTop, loaded.Loudness, loaded.Theme, loaded.Scale, loaded.LastSource, loaded.X, loaded.Y });
        }

        [Fact]
        public void Load_clamps_values_and_keeps_defaults_after_a_bad_element()
        {
            string path = Path.Combine(Helpers.TempFolder(), "Torsalix.settings.xml");
            // Volume 150 becomes 100, Cache 10 becomes 300, the unusable Theme 7 gives Gray and
            // Scale 3 becomes 2.0. X is absent and keeps int.MinValue.
            File.WriteAllText(path, "<Torsalix><Volume>150</Volume><Cache>10</Cache><Theme>7</Theme><Scale>3</Scale></Torsalix>");
            Preferences loaded = Preferences.Load(path);
            Assert.Equal(100, loaded.Volume);
            Assert.Equal(300, loaded.Cache);
            Assert.Equal(PlayerTheme.Gray, loaded.Theme);
            Assert.Equal(2.0, loaded.Scale);
            Assert.Equal(int.MinValue, loaded.X);

            // Compact is not a boolean: Volume before it is still read, but AlwaysOnTop after it
            // stays false.
            File.WriteAllText(path, "<Torsalix><Volume>20</Volume><Compact>maybe</Compact><AlwaysOnTop>true</AlwaysOnTop></Torsalix>");
            loaded = Preferences.Load(path);
            Assert.Equal(20, loaded.Volume);
            Assert.False(loaded.AlwaysOnTop);
            Assert.Equal(65, Preferences.Load(Path.Combine(Helpers.TempFolder(), "none.xml")).Volume);
        }
    }
}
