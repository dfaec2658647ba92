using UnityEngine;
using Xunit;

namespace PortalPeek.Tests
{
    public class RendererTests
    {
        /// <summary>
        /// The opening is not centred on the portal's X, so a mirrored image would fail the
        /// assertions.
        /// </summary>
        private static readonly Rect s_opening = Rect.MinMaxRect(-1.2f, 0.2f, 1.4f, 2.6f);

        // Where a point of the snapshot's space lands on the target, in -1..1 from left to right
        // and bottom to top, for an eye at a place in the portal's own space.
        private static Vector3 OnTarget(int side, Vector3 eyeLocal, Vector3 snapshotPoint)
        {
            GameObject portal = new GameObject("portal");
            // The portal is off the origin and turned 70°, so the matrices are checked beyond an
            // identity placement.
            portal.transform.SetPositionAndRotation(new Vector3(10f, 5f, -3f), Quaternion.Euler(0f, 70f, 0f));
            PeekRenderer.Matrices(portal.transform, side, s_opening, portal.transform.TransformPoint(eyeLocal),
                out Matrix4x4 view, out Matrix4x4 proj);
            Object.Destroy(portal);
            // MultiplyPoint divides by w, giving the -1..1 target coordinates.
            return (proj * view).MultiplyPoint(snapshotPoint);
        }

        [Theory]
        [InlineData(1)]
        [InlineData(-1)]
        public void TheOpeningFillsTheTargetTheRightWayRound(int side)
        {
            using Game g = new Game("[4 - Look]\nLookUpDegrees = 0\n");
            // The eye is three metres out on the given side and off centre, so the opening is seen
            // at an angle.
            Vector3 eye = new Vector3(0.5f, 1.8f, 3f * side);
            // The viewer's left is the portal's +X seen from the front and its -X from behind.
            float left = side > 0 ? s_opening.xMax : s_opening.xMin;
            foreach (float x in new[] { s_opening.xMin, s_opening.xMax })
            {
                foreach (float y in new[] { s_opening.yMin, s_opening.yMax })
                {
                    // From the front, the snapshot's space is this portal's turned half a turn.
                    Vector3 p = OnTarget(side, eye, new Vector3(side > 0 ? -x : x, y, 0f));
                    Assert.Equal(x == left ? -1f : 1f, p.x, 3);
                    Assert.Equal(y == s_opening.yMin ? -1f : 1f, p.y, 3);
                }
            }
        }

        [Fact]
        public void LookUpDegreesTurnsTheViewUp()
        {
            using Game g = new Game();
            Vector3 ahead = new Vector3(0f, 1.8f, 100f);
            Cfg.LookUpDegrees.Value = 0f;
            float level = OnTarget(-1, new Vector3(0f, 1.8f, -3f), ahead).y;
            Cfg.LookUpDegrees.Value = 20f;
            // Turned up, the same point far ahead lands lower on the target. The 0.1 margin keeps
            // this clear of rounding.
            Assert.True(OnTarget(-1, new Vector3(0f, 1.8f, -3f), ahead).y < level - 0.1f);
        }
    }
}
