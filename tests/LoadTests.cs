/*
 * Starts the host on a fresh config folder and checks what loading does. Every setting is written
 * to dornetec.autostore.cfg with its default, a summary line reports the reach and the limit, and
 * the game patches take effect. Former *.valheim.autostore files are carried over only when a
 * single former settings file with the older plug-in's header exists and no current file is there.
 */
using System.IO;
using Xunit;

namespace AutoStore.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadWritesEverySettingLogsTheLineAndPatchesTheGame()
        {
            var host = new Host();
            // The AStr button comes from the window's UpdateContainer patch; the debug lines from
            // the chest tracking patch.
            string output = host.Run("set Debug DebugLogging true", "chest c1 0 0 9", "wait 1", "open c1", "print buttons");

            // The defaults give a 2 m radius, a 4 m vertical range and StackLimit 0, which is
            // shown as unlimited.
            Assert.Contains("AutoStore v0.4.6 loaded - reach 2 m around and 4 m up or down, limit unlimited.", output);
            Assert.Contains("(1 chest(s) loaded)", output);
            // c1 was never enabled, so the toggle button on its window reads OFF.
            Assert.Contains("button AutostoreToggle \"AStr:OFF\"", output);
            string settings = host.File("dornetec.autostore.cfg");
            foreach (string line in new[]
            {
                "Enabled = true", "SearchRadius = 2", "VerticalRange = 4", "CheckInterval = 0.5", "StackLimit = 0",
                "DesignateKey = Q + LeftControl", "ToggleKey = F6", "ShowMessages = true", "MessageOffsetY = 50",
                "IgnoreHotbar = true", "KeepInInventory = ", "RearmDistance = 4", "RearmDelay = 5",
                "HandshakeTimeout = 2", "RequestCooldown = 2", "DebugLogging = true",
            })
            {
                // Each line is matched with its newline, so "KeepInInventory = " matches only an
                // empty value and not the start of a longer one.
                Assert.Contains(line + "\n", settings);
            }
        }

        /// <summary>
        /// The header at the top of a settings file written by the older plug-in; a file with
        /// another plug-in's header is not carried over.
        /// </summary>
        private const string FormerHeader = "## Settings file was created by plugin Autostore v0.3.9\n";

        /// <summary>
        /// Takes alternating file names and contents and writes each file into the new host's
        /// config folder before any run.
        /// </summary>
        private static Host WithFiles(params string[] nameAndText)
        {
            var host = new Host();
            for (int i = 0; i < nameAndText.Length; i += 2)
            {
                File.WriteAllText(Path.Combine(host.ConfigFolder, nameAndText[i]), nameAndText[i + 1]);
            }
            return host;
        }

        [Fact]
        public void AFormerSettingsFileAndKnownListAreCarriedOverAndUsed()
        {
            // The known list records chest uid 777 in world 1, so the chest given that uid is
            // filled at once without being opened.
            Host host = WithFiles("old.valheim.autostore.cfg", FormerHeader + "[General]\nSearchRadius = 7\n",
                "old.valheim.autostore.known.v2.txt", "1 777\n");
            string output = host.Run("chest c1 0 0 6", "data c1 autostore_enabled true", "data c1 autostore_uid 777",
                "data c1 autostore_ref_0 $item_wood", "give Wood 10", "wait 1");

            Assert.Contains("loaded - reach 7 m around", output);
            // The carried-over value is also written into the current settings file.
            Assert.Contains("SearchRadius = 7\n", host.File("dornetec.autostore.cfg"));
            Assert.Contains("[TopLeft] Stored: / Wood x10", output);
        }

        [Fact]
        public void NothingIsCarriedOverFromSeveralCandidatesAnotherModsFileOrOverAnExistingFile()
        {
            // Three cases, each expected to fall back: two candidates leave the default 2 m, a
            // foreign header leaves the default, and an existing current file keeps its own 3 m.
            string several = WithFiles("a.valheim.autostore.cfg", FormerHeader + "[General]\nSearchRadius = 7\n",
                "b.valheim.autostore.cfg", FormerHeader + "[General]\nSearchRadius = 8\n").Run("wait 0.1");
            string foreign = WithFiles("a.valheim.autostore.cfg", "## Settings file was created by plugin Other v1\n"
                + "[General]\nSearchRadius = 7\n").Run("wait 0.1");
            string existing = WithFiles("a.valheim.autostore.cfg", FormerHeader + "[General]\nSearchRadius = 7\n",
                "dornetec.autostore.cfg", "[General]\nSearchRadius = 3\n").Run("wait 0.1");

            Assert.Contains("Several former *.valheim.autostore.cfg files, none carried over.", several);
            Assert.Contains("reach 2 m around", several);
            Assert.Contains("reach 2 m around", foreign);
            Assert.Contains("reach 3 m around", existing);
        }
    }
}
