/*
 * Checks how the plug-in fills a chest whose network ownership sits with another peer. It requests
 * ownership only once the player carries something for the chest, and stores after ownership
 * arrives. It stops waiting on a refusal, on a silent owner or when the player opens the chest.
 * Each test builds its actions through OwnedByPeer2 and reads the handshake lines that debug
 * logging writes.
 */
using System.Linq;
using Xunit;

namespace AutoStore.Tests
{
    public class HandshakeTests
    {
        /// <summary>
        /// The debug line logged each time ownership of chest 1:1 is requested from peer 2; tests
        /// count it to tell a first request from a repeat.
        /// </summary>
        private const string Requested = "[handshake] ownership requested for 1:1, current owner 2\n";

        /// <summary>
        /// A Wood chest set up here, then handed to peer 2, with debug logging on.
        /// </summary>
        private static string[][] OwnedByPeer2(params string[] then)
        {
            // Order matters: debug logging is turned on before setup so the handshake lines are
            // printed, and Rested lets the rearm delay pass before the actions in then run.
            return new[]
            {
                new[] { "set Debug DebugLogging true" }, Host.SetUp("c1", 1, 5, "Wood").ToArray(), new[] { "owner c1 2" },
                Host.Rested, then,
            };
        }

        [Fact]
        public void AChestOfAnotherPlayerIsAskedForOnlyWithSomethingForItAndFilledOnceItsOwnershipLands()
        {
            // For the first two seconds there is nothing to store, so no request is made until the
            // Wood is given.
            string output = new Host().Run(OwnedByPeer2("wait 2", "give Wood 10", "wait 1", "print chest c1"));

            Assert.Equal(1, Host.Count(output, Requested));
            Assert.Contains("> give Wood 10\n[Info   : AutoStore] " + Requested, output);
            Assert.Contains("[TopLeft] Stored: / Wood x10", output);
            Assert.Contains("chest c1 owner 1: ", output);
            Assert.DoesNotContain("[Center]", output);
        }

        [Fact]
        public void ARefusalEndsTheWaitAndTheChestIsAskedAgainOnlyAfterTheCooldown()
        {
            // With the chest held, the owner refuses. At 1.8 s after the first request none has
            // been repeated, and the second request comes within the next 0.5 s, past the 2 s
            // RequestCooldown.
            string output = new Host().Run(OwnedByPeer2("hold c1", "give Wood 10", "wait 1.8", "print bag", "wait 0.5", "print bag"));

            Assert.Contains("ownership REFUSED for 1:1", output);
            Assert.Contains("> print bag\n  (0,1) Wood x10\n> wait 0.5\n[Info   : AutoStore] " + Requested, output);
            Assert.Equal(2, Host.Count(output, Requested));
            Assert.DoesNotContain("Stored:", output);
            Assert.DoesNotContain("[Center]", output);
        }

        [Fact]
        public void AnOwnerThatNeverAnswersIsGivenUpAfterTheTimeout()
        {
            // A muted peer never replies: at 1.9 s the Wood still waits in the bag, and within 0.4
            // s more the 2 s HandshakeTimeout ends the wait.
            string output = new Host().Run(OwnedByPeer2("mute 2", "give Wood 10", "wait 1.9", "print bag", "wait 0.4"));

            Assert.Contains("> print bag\n  (0,1) Wood x10\n> wait 0.4\n[Info   : AutoStore] [handshake] timed out in state Pending", output);
        }

        [Fact]
        public void OpeningTheChestWhileWaitingAbandonsTheWaitAndOpensItAsUsual()
        {
            string output = new Host().Run(OwnedByPeer2("mute 2", "give Wood 10", "wait 1", "unmute 2", "open c1", "print buttons"));

            Assert.Contains("> open c1\n[Info   : AutoStore] [handshake] player interacted with 1:1, handshake abandoned\n", output);
            Assert.Contains("button AutostoreToggle \"AStr:1\"", output);
            Assert.DoesNotContain("Stored:", output);
        }

        [Fact]
        public void AChestInUseOrPrivateToAnotherPlayerIsNeverFilled()
        {
            // c1 is held open and c2 is private to peer 2, so neither may be filled, even after
            // the rest and two more seconds in range.
            string output = new Host().Run(Host.SetUp("c1", 1, 5, "Wood"), Host.SetUp("c2", 1.5f, 5, "Stone"),
                new[] { "hold c1", "private c2 2", "give Wood 10", "give Stone 10" }, Host.Rested, new[] { "wait 2" });

            Assert.DoesNotContain("Stored:", output);
        }
    }
}
