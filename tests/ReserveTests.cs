/*
 * Checks how KeepInInventory is parsed. Entries match by prefab, by $item token or by shown name,
 * and all sets a reserve for every item. Bad entries are logged once and ignored.
 */
using Xunit;

namespace AutoStore.Tests
{
    public class ReserveTests
    {
        [Fact]
        public void KeepInInventoryKeepsTheReserveByPrefabShownNameOrTokenAndNamesBadEntriesOnce()
        {
            // Traced: Wood keeps 20 of 30 and Stone keeps 10. ArrowWood keeps 3. Resin falls back
            // to all:5, because its entry has no count. Coins:0 overrides all:5, so all 30 Coins
            // go.
            string output = new Host().Run(
                new[] { "set Filters KeepInInventory Wood:20, $item_stone:10, wood arrow:3, all:5, Coins:0, Bogus:3, Resin, Stone:x" },
                Host.SetUp("c1", 1, 8, "Wood", "Stone", "ArrowWood", "Resin", "Coins"),
                new[] { "give Wood 30", "give Stone 30", "give ArrowWood 30", "give Resin 30", "give Coins 30" }, Host.Rested,
                new[] { "wait 1", "print bag" });

            Assert.Equal(1, Host.Count(output, "KeepInInventory: ignoring Bogus:3, Resin, Stone:x."));
            Assert.Contains("[TopLeft] Stored: / Wood x10 / Stone x20 / Wood arrow x27 / Resin x25 / Coins x30", output);
            Assert.EndsWith("> print bag\n  (0,1) Wood x20\n  (1,1) Stone x10\n  (2,1) ArrowWood x3\n  (3,1) Resin x5\n", output);
        }
    }
}
