/*
 * Checks the F6 toggle: it flips Enabled and saves it. A start with Enabled off shows one reminder
 * shortly after load, and the key is ignored while a text input or the map has focus.
 */
using Xunit;

namespace AutoStore.Tests
{
    public class ToggleTests
    {
        [Fact]
        public void F6FlipsEnabledSavesItAndTheNextStartBeginsOffWithOneReminder()
        {
            var host = new Host();
            string first = host.Run("key F6");
            // The reminder is absent at 3.8 s and shown by 4.2 s; it does not come again during
            // the 8 s wait. The final F6 turns storing back on and saves it.
            string second = host.Run(new[] { "wait 3.8", "print bag", "wait 0.4", "print bag", "wait 8", "key F6" });

            Assert.Contains("> key F6\n[Center] AutoStore off\n", first);
            Assert.Contains("> print bag\n> wait 0.4\n[Center] AutoStore is off. Press F6 to turn it on.\n", second);
            Assert.Equal(1, Host.Count(second, "[Center] AutoStore is off."));
            Assert.Contains("[Center] AutoStore on\n", second);
            Assert.Contains("Enabled = true\n", host.File("dornetec.autostore.cfg"));
        }

        [Fact]
        public void F6IsIgnoredWhileTypingOrWithTheMapOpen()
        {
            // Of the six presses, only the last one, with no focus, acts.
            string output = new Host().Run("focus chat", "key F6", "focus console", "key F6", "focus text", "key F6",
                "focus pin", "key F6", "focus map", "key F6", "focus none", "key F6");

            Assert.Equal(1, Host.Count(output, "[Center] AutoStore"));
            Assert.Contains("> focus none\n> key F6\n[Center] AutoStore off\n", output);
        }
    }
}
