using System.IO;
using PortalPeek.Example;
using Xunit;

namespace PortalPeek.Tests
{
    // The capture jobs, through the plug-in loaded in a world by the host.
    public class CaptureTests
    {
        /// <summary>
        /// Both portals are placed and connected, since only connected portals get captured.
        /// </summary>
        private static Game TwoPortals()
        {
            Game g = new Game();
            g.Run("world W", "portal A 0 30 0 0", "portal B 60 30 40 180", "connect A B");
            return g;
        }

        [Fact]
        public void StayingByAConnectedPortalSavesItsSnapshot()
        {
            using Game g = TwoPortals();
            g.Run("at 0 30 4 180");
            // Saved comes after the 1 s settle and 1 s clip that Game configures, well inside
            // Until's 30 s.
            g.UntilPrinted("Saved");
            Snapshot s = Snapshot.FromFile(Path.Combine(g.Folder("W"), g.KeyOf("A") + ".peek"));
            Assert.Equal(g.KeyOf("A"), s.Key);
            Assert.Equal(256, s.FaceSize);     // the Low preset
            Assert.Equal(48, s.DepthRes);
            Assert.Equal(4, s.FrameCount);     // 1 s at 4 frames a second
        }

        [Fact]
        public void RecaptureKeyCapturesTheNearestConnectedPortalAtOnce()
        {
            using Game g = TwoPortals();
            // With typing on, the key press is ignored, so nothing is captured until typing is
            // off.
            g.Run("at 0 30 4 180", "typing on", "press LeftControl F8");
            Assert.DoesNotContain("capturing", g.Output);
            g.Run("typing off", "press LeftControl F8");
            Assert.Contains("[Message] Portal Peek: capturing portal view...", g.Output);
            Assert.Contains($"Capturing portal {g.KeyOf("A")}...", g.Output);
            g.UntilPrinted("[Message] Portal Peek: portal view captured");

            // Far from both portals, so the key finds nothing to capture.
            g.Run("at 300 30 300", "press LeftControl F8");
            Assert.Contains("[Message] Portal Peek: no connected portal nearby", g.Output);
        }

        [Fact]
        public void TeleportingThroughAPortalWithoutSnapshotCapturesIt()
        {
            using Game g = TwoPortals();
            g.Run("at 0 30 4 180", "teleport A");
            Assert.Contains($"Capturing portal {g.KeyOf("A")}...", g.Output);
            g.UntilPrinted("Saved");
            Assert.True(File.Exists(Path.Combine(g.Folder("W"), g.KeyOf("A") + ".peek")));
        }

        [Fact]
        public void LeavingTheWorldDuringACaptureStopsItAndWritesNothing()
        {
            using Game g = TwoPortals();
            string key = g.KeyOf("A");
            // The world is left right after the key press, before the capture can finish.
            g.Run("at 0 30 4 180", "press LeftControl F8", "leave");
            // Three seconds exceed the 1 s settle plus the 1 s clip, so a capture that kept going
            // would have saved by now.
            Host.Wait(3f);
            Assert.Contains($"Capture of {key} cancelled (left the world).", g.Output);
            Assert.Empty(Directory.GetFiles(g.Folder("W")));
        }
    }
}
