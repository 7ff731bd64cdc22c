/*
 * Checks that reference slot filters are kept in the chest's autostore_ref_N records and not in
 * its items, and that records past the slot count are dropped only when the chest is closed.
 */
using Xunit;

namespace AutoStore.Tests
{
    public class ReferenceSlotTests
    {
        [Fact]
        public void AnEmptiedReferenceSlotKeepsItsFilter()
        {
            // The Wood taken out of (1,0) goes to the bag. After the rest it is stored back into
            // that emptied slot, because the slot's filter remains.
            string output = new Host().Run(Host.SetUp("c1", 1, 5, "Resin", "Wood"),
                new[] { "take c1 1 0", "give Resin 5" }, Host.Rested, new[] { "wait 1", "print chest c1" });

            Assert.Contains("autostore_ref_0=$item_resin autostore_ref_1=$item_wood\n  (0,0) Resin x6\n  (1,0) Wood x1\n", output);
        }

        [Fact]
        public void LoweringTheCountAndClosingForgetsTheRecordsPastIt()
        {
            // After the two designate presses the count reads 1, but ref_1 stays while the window
            // is open and is dropped on close.
            string output = new Host().Run(Host.SetUp("c1", 1, 2, "Resin", "Wood"),
                new[] { "take c1 1 0", "open c1", "key LeftControl+Q", "key LeftControl+Q", "print chest c1", "close", "print chest c1" });

            Assert.Contains("autostore_slots=1 autostore_uid=", output);
            Assert.Contains("autostore_ref_0=$item_resin autostore_ref_1=$item_wood\n  (0,0) Resin x1\n> close", output);
            Assert.EndsWith("autostore_ref_0=$item_resin\n  (0,0) Resin x1\n", output);
        }
    }
}
