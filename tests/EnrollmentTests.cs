using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace AutoStore.Tests
{
    public class EnrollmentTests
    {
        /// <summary>
        /// Chest NAME as another player's client set it up, with a Wood reference slot.
        /// </summary>
        private static string[] SetUpElsewhere(string name, string reference)
        {
            return new[]
            {
                $"chest {name} 0 0 1", $"data {name} autostore_enabled true", $"data {name} autostore_slots 1",
                $"data {name} autostore_ref_0 {reference}",
            };
        }

        [Fact]
        public void AnOpenedChestBecomesKnownAndRestsAsServed()
        {
            string output = new Host().Run(SetUpElsewhere("c1", "$item_wood"), new[] { "give Wood 10", "wait 1", "open c1", "close", "wait 1", "print bag" },
                Host.Rested, new[] { "wait 1" });

            Assert.Contains("> open c1\n[Info   : AutoStore] Chest enrolled: world 1, chest ", output);
            Assert.Contains("> print bag\n  (0,1) Wood x10\n", output);
            Assert.Equal(1, Host.Count(output, "[TopLeft] Stored: / Wood x10"));
        }

        [Fact]
        public void TheKnownListIsReadBackAtTheNextStartAndOnlyEnrolledChestsAreFilled()
        {
            var host = new Host();
            string first = host.Run(Host.SetUp("c1", 1, 5, "Wood"), new[] { "print chest c1" });
            string uid = Regex.Match(first, "autostore_uid=(\\d+)").Groups[1].Value;

            string output = host.Run(SetUpElsewhere("c1", "$item_wood"), new[] { "data c1 autostore_uid " + uid },
                SetUpElsewhere("c2", "$item_stone"), new[] { "data c2 autostore_uid 999", "give Wood 10", "give Stone 10", "wait 1" });

            Assert.Contains("[TopLeft] Stored: / Wood x10", output);
            Assert.DoesNotContain("Stone x", output);
        }

        [Fact]
        public void LoadingAnotherWorldClearsTheSessionState()
        {
            var host = new Host();
            File.WriteAllText(Path.Combine(host.ConfigFolder, "dornetec.autostore.known.v2.txt"), "2 777\n");

            // The chest of the new world has the same network id as the one just opened, and so
            // would count as served if the state of the old world were kept.
            string output = host.Run(new[] { "chest c1 0 0 1", "open c1", "close", "world 2" }, SetUpElsewhere("c1", "$item_wood"),
                new[] { "data c1 autostore_uid 777", "give Wood 10", "wait 1" });

            Assert.Contains("[TopLeft] Stored: / Wood x10", output);
        }
    }
}
