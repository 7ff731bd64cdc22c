/*
 * Drives store passes: items move from the bag into nearby enabled chests whose reference slots
 * match them. Storing then rests until the player has walked past the rearm range and RearmDelay
 * has passed. Further tests fix which chest and slot fill first and which bag items stay put.
 */
using Xunit;

namespace AutoStore.Tests
{
    public class StoreTests
    {
        [Fact]
        public void StoresOnApproachThenRestsUntilWalkedPastRearmDistanceAndTheDelay()
        {
            // With the defaults RearmDistance 4 and RearmDelay 5, going to 3.5 m for 6 s changes
            // nothing. At 4.5 m the player is past the range, but 4 s away plus 0.5 s stays under
            // 5 s, so storing comes only one second later.
            string output = new Host().Run(Host.SetUp("c1", 1, 5, "Wood"), new[] { "give Wood 30" }, Host.Rested, new[]
            {
                "wait 1", "print chest c1",
                "take c1 0 0", "wait 1", "move 3.5 0 0", "wait 6", "move 0 0 0", "wait 1", "print bag",
                "move 4.5 0 0", "wait 4", "move 0 0 0", "wait 0.5", "print bag", "wait 1", "print bag",
            });

            Assert.Contains("[TopLeft] Stored: / Wood x30", output);
            Assert.Contains("  (0,0) Wood x31", output);
            // Taken back, it stays in the bag within RearmDistance, and for RearmDelay after.
            Assert.Contains("> print bag\n  (0,1) Wood x31\n> move 4.5", output);
            Assert.Contains("> print bag\n  (0,1) Wood x31\n> wait 1\n[TopLeft] Stored: / Wood x31", output);
            Assert.Equal(1, Host.Count(output, "[TopLeft] Stored: / Wood x31"));
        }

        [Fact]
        public void RearmRangeIsHalfAMetrePastTheSearchRadius()
        {
            // With a 5 m radius the rearm range is 5.5 m, although RearmDistance is 3. Walking to
            // 5.4 m leaves the Wood in the bag; walking to 5.6 m rearms and stores it.
            string output = new Host().Run(new[] { "set General SearchRadius 5", "set General RearmDistance 3" },
                Host.SetUp("c1", 1, 5, "Wood"), new[]
                {
                    "give Wood 10", "move 5.4 0 1", "wait 6", "move 0 0 0", "wait 1", "print bag",
                    "move 5.6 0 1", "wait 6", "move 0 0 0", "wait 1",
                });

            Assert.Contains("> print bag\n  (0,1) Wood x10\n", output);
            Assert.Contains("[TopLeft] Stored: / Wood x10", output);
        }

        [Fact]
        public void FullerChestsFirstPartialStacksFirstAndNeverIntoAnotherItemsReferenceSlot()
        {
            string output = new Host().Run(Host.SetUp("c1", 1, 3, "Wood"), Host.SetUp("c2", 1.5f, 3, "Resin", "Wood"),
                new[] { "give Wood 45", "open c1", "put c1 Wood 45 2 1", "close", "give Wood 70" }, Host.Rested,
                new[] { "wait 1", "print chest c1", "print chest c2" });

            // c2 holds two stacks to c1's one, so it takes all 70, none of it in its Resin slot.
            Assert.Contains("chest c2 owner 1: autostore_enabled=True autostore_slots=2", output);
            // The Wood reference slot takes 49 to reach 50, the other 21 go to the empty slot
            // (2,0), and the Resin slot gets none.
            Assert.Contains("  (0,0) Resin x1\n  (1,0) Wood x50\n  (2,0) Wood x21\n", output);
            Assert.Contains("[TopLeft] Stored: / Wood x70", output);
        }

        [Fact]
        public void PartialStacksFillBeforeEmptySlots()
        {
            string output = new Host().Run(Host.SetUp("c1", 1, 3, "Wood"),
                new[] { "give Wood 45", "open c1", "put c1 Wood 45 2 1", "close", "give Wood 55" }, Host.Rested,
                new[] { "wait 1", "print chest c1" });

            // Partial stacks fill first: (0,0) takes 49 and (2,1) takes 5, leaving 1 for the empty
            // slot (1,0); 49 + 5 + 1 = 55.
            Assert.Contains("  (0,0) Wood x50\n  (1,0) Wood x1\n  (2,1) Wood x50\n", output);
        }

        [Fact]
        public void KeepsToStackLimitAndSkipsHotbarEquippedAndNonStackingItems()
        {
            // StackLimit 40 caps the chest's Wood. It already holds the one reference Wood, so 39
            // go in and 11 stay. The hotbar Wood, the equipped arrows and the non-stacking Club
            // are not stored.
            string output = new Host().Run(new[] { "set General StackLimit 40" },
                Host.SetUp("c1", 1, 5, "Wood", "ArrowWood", "Club"), new[]
                {
                    "give Wood 20 0 0", "give Wood 50", "give ArrowWood 30", "equip 1 1", "give Club 1",
                }, Host.Rested, new[] { "wait 1", "print bag" });

            Assert.Contains("[TopLeft] Stored: / Wood x39", output);
            Assert.Contains("  (0,0) Wood x20\n  (0,1) Wood x11\n  (1,1) ArrowWood x30 equipped\n  (2,1) Club x1\n", output);
        }

        [Fact]
        public void NothingMovesWhileAWindowIsOpen()
        {
            // c2 is a plain chest 2 m away. While its window is open no Wood moves, and within a
            // second of closing it goes to c1.
            string output = new Host().Run(Host.SetUp("c1", 1, 5, "Wood"), new[] { "chest c2 0 0 2", "give Wood 5" },
                Host.Rested, new[] { "open c2", "wait 2", "print bag", "close", "wait 1" });

            Assert.Contains("> print bag\n  (0,1) Wood x5\n> close\n> wait 1\n[TopLeft] Stored: / Wood x5", output);
        }
    }
}
