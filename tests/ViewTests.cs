using System;
using System.Linq;
using PortalPeek.Example;
using UnityEngine;
using Xunit;

namespace PortalPeek.Tests
{
    public class ViewTests
    {
        private static GameObject Child(GameObject portal, string name)
            => portal.GetComponentsInChildren<Transform>(true).First(t => t.name == name).gameObject;

        [Fact]
        public void PeekShowsOnTheSideFacingTheCamera()
        {
            using Game g = new Game();
            // Standing by B first means B gets captured, so A, connected to it, has a snapshot to
            // show.
            g.Run("world W", "portal A 0 30 0 0", "portal B 60 30 40 180", "connect A B", "at 60 30 36 0");
            g.UntilPrinted("Saved");                // B's snapshot, which A shows
            // Turned off so standing by A starts no capture of A during the checks.
            Cfg.CaptureEnabled.Value = false;
            GameObject a = g.Host.Portal("A");
            GameObject front = Child(a, "PortalPeek_Front"), back = Child(a, "PortalPeek_Back");
            Renderer suck = Child(a, "Black_suck").GetComponent<Renderer>();
            Renderer trails = Child(a, "Particle System").GetComponent<Renderer>();

            // In front of A, facing it.
            g.Run("at 0 30 4 180");
            Game.Until(() => front.activeSelf);
            // The material is read once and then watched, so its alpha shows the fade.
            Material peek = front.GetComponent<Renderer>().sharedMaterials[0];
            Assert.True(peek.color.a < 0.5f);       // fading in
            Game.Until(() => peek.color.a >= 1f);
            Assert.False(back.activeSelf);
            // While the peek shows, the black centre is hidden but the particle trails still draw.
            Assert.True(suck.forceRenderingOff);
            Assert.False(trails.forceRenderingOff);
            Assert.Equal("PortalPeek_View", (peek.mainTexture as RenderTexture)?.name);

            // From behind A only the back surface shows, switched at once.
            g.Run("at 0 30 -4 0");
            Host.Wait(0.1f);
            Assert.True(back.activeSelf);
            Assert.False(front.activeSelf);

            g.Run("at 0 30 -100 0");                // beyond MaxDistance
            Game.Until(() => !back.activeSelf);
            Assert.False(front.activeSelf);
            // With no peek, the black centre draws again.
            Assert.False(suck.forceRenderingOff);
        }

        [Fact]
        public void ClipPlaysAsTheLoopModeSays()
        {
            using Game g = new Game();
            PeekAsset asset = new PeekAsset(Game.Snap("0000000a_0_0_0_0", DateTime.UtcNow.Ticks));  // 8 frames, 0.25 s apart
            // Made outside the library, so it is loaded step by step here and destroyed at the
            // end.
            Game.Until(() => { asset.LoadStep(); return asset.FullyDecoded; });
            Texture2D[] tex = new Texture2D[PeekAsset.MaxLayers];
            float[] weight = new float[PeekAsset.MaxLayers];
            float start = 100f;
            // Later samples are read as times after this one.
            asset.Sample(start, tex, weight);

            // Crossfade: the first quarter (0.4375 s) once, then a loop of 1.3125 s whose end fades into its start.
            Assert.Equal(1, asset.Sample(start + 0.25f, tex, weight));
            Assert.Same(asset.Frames[1], tex[0]);
            Assert.Equal(2, asset.Sample(start + 2f, tex, weight));        // 0.6875 into the loop
            // Two layers whose weights sum to 1.
            Assert.Equal((asset.Frames[2], 0.25f, asset.Frames[3], 0.75f), (tex[0], weight[0], tex[1], weight[1]), Close);
            // Near the loop's end, four frames blend: the end's pair and the start's pair.
            Assert.Equal(4, asset.Sample(start + 1.5125f, tex, weight));   // 0.2 into the fade
            Assert.Equal(new[] { asset.Frames[6], asset.Frames[7], asset.Frames[0], asset.Frames[1] }, tex);
            Assert.Equal(1f, weight.Sum(), 3);

            // PingPong: forward to 1.75 s, then back.
            Cfg.Loop.Value = LoopMode.PingPong;
            // At 2 s, playback is 0.25 s past the last frame's 1.75 s, so it is back at 1.5 s,
            // which is frame 6.
            Assert.Equal(1, asset.Sample(start + 2f, tex, weight));
            Assert.Same(asset.Frames[6], tex[0]);

            // Without animation, only the first frame is shown.
            Cfg.Animate.Value = false;
            Assert.Equal(1, asset.Sample(start + 2.5f, tex, weight));
            Assert.Same(asset.Frames[0], tex[0]);
            asset.Destroy();
        }

        /// <summary>
        /// Textures are compared by reference and weights within 0.001.
        /// </summary>
        private static bool Close((Texture2D, float, Texture2D, float) x, (Texture2D, float, Texture2D, float) y)
            => x.Item1 == y.Item1 && x.Item3 == y.Item3 && Math.Abs(x.Item2 - y.Item2) < 1e-3f && Math.Abs(x.Item4 - y.Item4) < 1e-3f;

        [Fact]
        public void ChangedOpeningsReshapeTheSurfacesAtOnce()
        {
            using Game g = new Game();
            g.Run("world W", "portal A 0 0 0 0");
            // Changed while the portal stands. Half width 1 gives max X 1, and 1.5 + 0.8 = 2.3
            // gives the top.
            Cfg.Openings.Value = "portal_wood=0,1.5,1,0.8";
            Vector3[] v = Child(g.Host.Portal("A"), "PortalPeek_Front").GetComponent<MeshFilter>().sharedMesh.vertices;
            Assert.Equal(1f, v.Max(p => p.x), 3);
            Assert.Equal(2.3f, v.Max(p => p.y), 3);
        }
    }
}
