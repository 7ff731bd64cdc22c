/*
 * Checks that quit unloads the plug-in and removes its patches. Afterwards, opening an enabled
 * chest logs no tracking or enrollment line, and its window gets no toggle button.
 */
using Xunit;

namespace AutoStore.Tests
{
    public class UnloadTests
    {
        [Fact]
        public void QuitRemovesThePatchesSoTheGameRunsAsUnpatched()
        {
            string output = new Host().Run("set Debug DebugLogging true", "quit", "chest c1 0 0 1", "data c1 autostore_enabled true",
                "open c1", "print buttons", "close", "wait 2");

            Assert.Contains("quit: plug-in unloaded", output);
            Assert.DoesNotContain("Chest \"c1\"", output);
            Assert.DoesNotContain("Chest enrolled", output);
            Assert.DoesNotContain("button AutostoreToggle", output);
        }
    }
}
