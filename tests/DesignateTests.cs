/*
 * Checks designation by LeftControl+Q and by the AStr button. Each press on an open chest adds one
 * reference slot until a further press turns autostore off, and the designated chest's uid is
 * written to the known-chests file. The key does nothing while chat, console, a text field or a
 * pin has focus, or while the mod is disabled. A chest owned by another player is refused, and the
 * button's label, placement and visibility follow the chest's state.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace AutoStore.Tests
{
    public class DesignateTests
    {
        [Fact]
        public void CtrlQStepsFromOffUpToTheTopRowWidthThenOffAndEnrollsTheChest()
        {
            var host = new Host();
            // c1 is 3 wide, so its four presses give 1, 2 and 3 slots, then off. c2 is 10 wide,
            // yet its ninth press, coming after 8, turns it off.
            string output = host.Run(new[] { "chest c1 0 0 1 3 2", "open c1" },
                Enumerable.Repeat("key LeftControl+Q", 4), new[] { "print chest c1", "close", "chest c2 0 0 1 10 2", "open c2" },
                Enumerable.Repeat("key LeftControl+Q", 9));

            Assert.Contains("with 1 reference slot(s) - c1\n> key LeftControl+Q\n[Info   : AutoStore] Autostore enabled "
                + "with 2 reference slot(s) - c1\n> key LeftControl+Q\n[Info   : AutoStore] Autostore enabled "
                + "with 3 reference slot(s) - c1\n> key LeftControl+Q\n[Info   : AutoStore] Autostore disabled - c1", output);
            Assert.Contains("with 8 reference slot(s) - c2\n> key LeftControl+Q\n[Info   : AutoStore] Autostore disabled - c2", output);
            // After switching off, the chest still reports 3 slots, and the uid read here must
            // match the line in the known-chests file.
            string uid = Regex.Match(output, "c1 owner 1: autostore_enabled=False autostore_slots=3 autostore_uid=(\\d+)").Groups[1].Value;
            Assert.Contains("1 " + uid + "\n", host.File("dornetec.autostore.known.v2.txt"));
        }

        [Fact]
        public void DesignationIsIgnoredWhileTypingOrWithTheModOff()
        {
            string output = new Host().Run("chest c1 0 0 1", "open c1",
                "focus chat", "key LeftControl+Q", "focus console", "key LeftControl+Q", "focus text", "key LeftControl+Q",
                "focus pin", "key LeftControl+Q", "focus none", "set General Enabled false", "key LeftControl+Q",
                "set General Enabled true", "key LeftControl+Q");

            // Only the press made after Enabled is set back to true counts; the focused and
            // disabled presses are all ignored.
            Assert.Equal(1, Host.Count(output, "Autostore enabled"));
            Assert.Contains("Enabled true\n> key LeftControl+Q\n[Info   : AutoStore] Chest enrolled", output);
        }

        [Fact]
        public void ChestOwnedByAnotherPlayerIsRefused()
        {
            string output = new Host().Run("chest c1 0 0 1", "open c1", "owner c1 2", "key LeftControl+Q", "click");

            // Both the key and the button click give the refusal, hence a count of 2.
            Assert.Equal(2, Host.Count(output, "[Center] Chest unavailable - try again in a moment"));
            Assert.DoesNotContain("Autostore enabled", output);
        }

        [Fact]
        public void AStrButtonIsPlacedBelowStackAllShowsTheCountAndCyclesOnClick()
        {
            // The first listing shows AStr:OFF; two clicks step the count to 2 as two key presses
            // would.
            string output = new Host().Run("chest c1 0 0 1", "open c1", "print buttons", "click", "click", "print buttons",
                "set General Enabled false", "print buttons");

            Assert.Contains("button AutostoreToggle \"AStr:OFF\" at (300, -71.5) size (62, 30) pivot (0, 0.5) shown", output);
            Assert.Contains("Autostore enabled with 2 reference slot(s) - c1", output);
            Assert.Contains("button AutostoreToggle \"AStr:2\"", output);
            // Turning the mod off hides the button but leaves its label and place as they were.
            Assert.EndsWith("button AutostoreToggle \"AStr:2\" at (300, -71.5) size (62, 30) pivot (0, 0.5) hidden\n", output);
        }
    }
}
