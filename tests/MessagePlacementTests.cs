/*
 * Checks where the top-left message sits. Before any time passes it is at (20, -20); after a short
 * wait it sits MessageOffsetY lower, read live from the setting.
 */
using Xunit;

namespace AutoStore.Tests
{
    public class MessagePlacementTests
    {
        [Fact]
        public void TheTopLeftMessageSitsMessageOffsetYBelowItsRestAndFollowsTheSetting()
        {
            string output = new Host().Run("print message", "wait 0.1", "print message", "set Feedback MessageOffsetY 80", "print message",
                "set Feedback MessageOffsetY 0", "print message");

            Assert.StartsWith("> print message\nmessage at (20, -20)", output.Substring(output.IndexOf('>')));
            // With the default offset of 50, -20 - 50 gives -70. An offset of 80 gives -100, and 0
            // brings it back to -20.
            Assert.Contains("> wait 0.1\n> print message\nmessage at (20, -70)", output);
            Assert.Contains("MessageOffsetY 80\n> print message\nmessage at (20, -100)", output);
            Assert.Contains("MessageOffsetY 0\n> print message\nmessage at (20, -20)", output);
        }
    }
}
