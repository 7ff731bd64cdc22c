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

            Assert.Contains("AutoStore v0.4.6 loaded - reach 2 m around and 4 m up or down, limit unlimited.", output);
            Assert.Contains("(1 chest(s) loaded)", output);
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
                Assert.Contains(line + "\n", settings);
            }
        }
    }
}
