using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace PortalPeek.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginLoadsThroughTheHostAndEquipsPortals()
        {
            using Game g = new Game();
            string cfg = File.ReadAllText(Path.Combine(g.Dir, "BepInEx", "config", PortalPeekPlugin.Guid + ".cfg"));
            foreach (string section in new[] { "General", "Quality", "Animation", "Look", "Capture", "Advanced" })
            {
                // Sections are numbered as "[n - Name]".
                Assert.Matches(@"\[\d - " + section + @"\]", cfg);
            }
            // This is caught because Game redirects the console before the host loads the plug-in.
            Assert.Contains("Portal Peek 1.0.0 loaded (client).", g.Output);

            g.Run("world W", "portal A 0 0 0 0");
            GameObject portal = g.Host.Portal("A");
            Assert.NotNull(portal.GetComponent<PeekPortal>());
            MeshFilter[] surfaces = portal.GetComponentsInChildren<MeshFilter>(true);
            // Front comes first, then Back.
            Assert.Equal(new[] { "PortalPeek_Front", "PortalPeek_Back" }, surfaces.Select(s => s.name));
            foreach (MeshFilter s in surfaces)
            {
                // portal_wood=0,1.37,1.42,1.42, kept above the opening's floor
                Vector3[] v = s.sharedMesh.vertices;
                Assert.Equal(1.42f, v.Max(p => p.x), 3);
                Assert.Equal(-1.42f, v.Min(p => p.x), 3);
                // The top is 1.37 + 1.42 = 2.79. The bottom is held at Opening.Floor instead of
                // 1.37 - 1.42 = -0.05.
                Assert.Equal(2.79f, v.Max(p => p.y), 3);
                Assert.Equal(Opening.Floor, v.Min(p => p.y), 3);
            }
        }

        [Fact]
        public void HeadlessGivesNoPortalAPeek()
        {
            using Game g = new Game(headless: true);
            g.Run("world W", "portal A 0 0 0 0");
            // When headless, the portal gets no PeekPortal at all.
            Assert.Null(g.Host.Portal("A").GetComponent<PeekPortal>());
            Assert.Contains("loaded (server, headless)", g.Output);
        }
    }
}
