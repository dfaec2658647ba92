using System;
using System.IO;
using System.Text.RegularExpressions;
using PortalPeek.Example;
using Xunit;

namespace PortalPeek.Tests
{
    // The rules the library keeps, in a world loaded by the host.
    public class LibraryTests
    {
        /// <summary>
        /// No portal is placed in these worlds, so snapshots come only from Submit with these keys.
        /// </summary>
        private const string KeyA = "0000000a_0_0_0_0", KeyB = "0000000b_0_0_0_0", KeyC = "0000000c_0_0_0_0";

        private static Game InWorld(string world, string settings = "")
        {
            Game g = new Game(settings);
            g.Run("world " + world);
            // The library is ready as soon as a world is entered.
            Assert.True(PeekLibrary.Ready);
            return g;
        }

        private static void SubmitAndSave(Game g, Snapshot s)
        {
            // Earlier saves are counted first, since Output keeps them and a plain Contains would
            // pass at once.
            int saved = Regex.Matches(g.Output, "Saved").Count;
            PeekLibrary.Submit(s);
            Game.Until(() => Regex.Matches(g.Output, "Saved").Count > saved);
        }

        [Fact]
        public void CorruptAndForeignFilesAreIgnored()
        {
            using Game g = InWorld("W");
            string folder = g.Folder("W");
            SubmitAndSave(g, Game.Snap(KeyA, DateTime.UtcNow.Ticks));
            File.WriteAllText(Path.Combine(folder, KeyB + ".peek"), "not a snapshot");
            File.Copy(Path.Combine(folder, KeyA + ".peek"), Path.Combine(folder, KeyC + ".peek"));   // portal A's
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "mine");

            Assert.False(PeekLibrary.NeedsCaptureNow(KeyA));
            // B's file cannot be read, so B still needs a capture.
            Assert.True(PeekLibrary.NeedsCaptureNow(KeyB));
            // C's file holds A's key inside, so it does not count as C's snapshot.
            Assert.True(PeekLibrary.NeedsCaptureNow(KeyC));
            // Asking again and again reports the unreadable file only once.
            for (int i = 0; i < 3; i++)
            {
                Assert.Null(PeekLibrary.Get(KeyB, 1f));
                Host.Wait(0.1f);
            }
            Assert.Single(Regex.Matches(g.Output, KeyB + ".peek could not be read"));
            // Files without the .peek ending are left as they were.
            Assert.Equal("mine", File.ReadAllText(Path.Combine(folder, "notes.txt")));
        }

        [Fact]
        public void OldAndStaleSnapshotsNeedACaptureAndFreshOnesDoNot()
        {
            using Game g = InWorld("W");
            long old = DateTime.UtcNow.AddMinutes(-31).Ticks;      // RefreshMinutes is 30
            SubmitAndSave(g, Game.Snap(KeyA, DateTime.UtcNow.Ticks));
            SubmitAndSave(g, Game.Snap(KeyB, old));
            // This is neither saved nor waited on. The stale version alone makes C need a capture.
            PeekLibrary.Submit(Game.Snap(KeyC, PeekLibrary.StaleVersion()));
            Assert.False(PeekLibrary.NeedsCapture(KeyA, false));
            Assert.True(PeekLibrary.NeedsCapture(KeyB, false));
            Assert.True(PeekLibrary.NeedsCapture(KeyC, false));

            // Known again only once the files are read, after the world is entered anew.
            g.Run("leave", "world W");
            // Right after entering, B's file is still being read, so B does not yet count as
            // needing a capture.
            Assert.False(PeekLibrary.NeedsCapture(KeyB, false));
            Assert.True(PeekLibrary.IsLoading(KeyB));
            Game.Until(() => !PeekLibrary.IsLoading(KeyB) && PeekLibrary.NeedsCapture(KeyB, false));
            // A's fresh file, once read back, still needs no capture.
            Assert.False(PeekLibrary.NeedsCapture(KeyA, false));
        }

        [Fact]
        public void OverTheBudgetTheLeastRecentlySeenIsUnloadedFirst()
        {
            // Each holds about 48 MB once all loaded: two fit in 128 MB, three do not.
            using Game g = InWorld("W", "[6 - Advanced]\nMemoryBudgetMB = 128\n");
            PeekAsset[] shown = new PeekAsset[3];
            string[] keys = { KeyA, KeyB, KeyC };
            for (int i = 0; i < 3; i++)
            {
                PeekLibrary.Submit(Game.Snap(keys[i], DateTime.UtcNow.Ticks, 1024, 16));
                // Each is got in turn, so A was seen least recently when C pushes the total over
                // the budget.
                Game.Until(() => (shown[i] = PeekLibrary.Get(keys[i], 1f)) != null && shown[i].FullyDecoded);
                // Lets time pass so the three are seen at different times.
                Host.Wait(0.1f);
            }
            // Only A is unloaded; B stays.
            Assert.False(shown[0].Ready);
            Assert.True(shown[1].Ready);
        }

        [Fact]
        public void AfterResetAnotherWorldUsesItsOwnFolder()
        {
            using Game g = InWorld("One");
            SubmitAndSave(g, Game.Snap(KeyA, DateTime.UtcNow.Ticks));
            g.Run("leave", "world Two");
            // The new world does not know A's snapshot from One.
            Assert.True(PeekLibrary.NeedsCaptureNow(KeyA));
            SubmitAndSave(g, Game.Snap(KeyB, DateTime.UtcNow.Ticks));
            Assert.Equal(new[] { Path.Combine(g.Folder("One"), KeyA + ".peek") }, Directory.GetFiles(g.Folder("One")));
            Assert.Equal(new[] { Path.Combine(g.Folder("Two"), KeyB + ".peek") }, Directory.GetFiles(g.Folder("Two")));
        }
    }
}
