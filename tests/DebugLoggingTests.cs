/*
 * Scripts the plug-in through Host commands and checks what DebugLogging adds: each reason line
 * the store loop logs, the reserve and stack-limit reasons, and the grid, slot and layout dump
 * printed when a chest is opened.
 */
using Xunit;

namespace AutoStore.Tests
{
    public class DebugLoggingTests
    {
        [Fact]
        public void TheLoopLogsEachReasonOnceWhenItChanges()
        {
            // Each change of scene is followed by a wait, so the loop runs several times on every
            // state; the Wood given at (0,0) lies on the first row, which gives the hotbar reason.
            string output = new Host().Run(new[]
            {
                "set Debug DebugLogging true", "chest high 0 4.3 1", "wait 2", "chest c1 0 0 1", "wait 2",
                "data c1 autostore_enabled true", "wait 2", "open c1", "close", "wait 2",
            }, Host.Rested, new[] { "wait 2", "give Wood 5 0 0", "data c1 autostore_ref_0 $item_wood", "wait 2" });

            foreach (string reason in new[]
            {
                "no chest within 2 m around you and 4 m up or down - one sits 1 m away but 4.3 m up, raise VerticalRange to reach it (1 chest(s) loaded)",
                "1 chest(s) in range, none set up - press LeftControl + Q with the chest open",
                "1 autostore chest(s) in range, but you have never opened them on this machine - open one once (enrollment rule, SPEC.md §1)",
                "1 chest(s) already served - walk 4 m away to start the 5 s countdown (it then runs even if you come back)",
                "chest is set up but has no filter - put an item in (0,0) to (1,0)",
                "1 stack(s) of Wood skipped, they are on the hotbar (first row) - move them one row down, or set IgnoreHotbar to false",
            })
            {
                // Counting whole lines, prefix to newline, shows a reason is logged once while its
                // state holds, not once per pass of the loop.
                Assert.Equal(1, Host.Count(output, "[loop] " + reason + "\n"));
            }
        }

        [Fact]
        public void TheLoopExplainsTheReserveAndTheStackLimit()
        {
            // Five Wood stays under the reserve of 10, so the loop keeps it; clearing the reserve
            // and setting StackLimit to 1 then makes the limit the reason instead.
            string output = new Host().Run(new[] { "set Debug DebugLogging true", "set Filters KeepInInventory Wood:10" },
                Host.SetUp("c1", 1, 5, "Wood"), new[] { "give Wood 5" }, Host.Rested,
                new[] { "wait 1", "set Filters KeepInInventory", "set General StackLimit 1", "wait 1" });

            Assert.Contains("[loop] keeping your Wood: reserve of 10 not exceeded (KeepInInventory)\n", output);
            Assert.Contains("[loop] stack limit reached for Wood (1)\n", output);
        }

        [Fact]
        public void OpeningAChestLogsItsReferenceSlotsAndLayoutOnlyWithDebugLogging()
        {
            string output = new Host().Run(Host.SetUp("c1", 1, 5, "Wood"),
                new[] { "open c1", "close", "set Debug DebugLogging true", "open c1" });

            // A count of 1 shows the first open, made before DebugLogging is on, prints no dump.
            Assert.Equal(1, Host.Count(output, "Chest \"c1\""));
            Assert.Contains("[Info   : AutoStore] Chest \"c1\" - grid 5x2, 1 item(s), alt=False\n"
                + "[Info   : AutoStore]   slot (0,0): $item_wood x1/50 - quality 1, variant 0\n"
                + "[Info   : AutoStore]   layout: (0,0)=$item_woodx1\n", output);
            // Nothing before the setting is switched on may carry the [loop] prefix.
            Assert.DoesNotContain("[loop]", output.Substring(0, output.IndexOf("DebugLogging true")));
        }
    }
}
