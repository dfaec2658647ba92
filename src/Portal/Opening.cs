using System.Globalization;
using UnityEngine;

namespace PortalPeek
{
    /// <summary>Where the picture sits in a portal: its centre in the
    /// portal's local coordinates and its half width and half height.</summary>
    internal struct Opening
    {
        public float CenterX, CenterY, RadiusX, RadiusY;

        /// <summary>The lowest the opening may reach above the portal's origin.</summary>
        public const float Floor = 0.03f;

        public Rect Rect => Rect.MinMaxRect(CenterX - RadiusX, Mathf.Max(Floor, CenterY - RadiusY),
                                            CenterX + RadiusX, CenterY + RadiusY);

        /// <summary>Read from the configuration for the portal's prefab, else
        /// from the portal's trigger box, else a default.</summary>
        public static Opening For(TeleportWorld portal)
        {
            string prefab = Utils.GetPrefabName(portal.gameObject);

            foreach (string entry in Cfg.Openings.Value.Split(';'))
            {
                string[] kv = entry.Split('=');
                if (kv.Length != 2 || kv[0].Trim() != prefab)
                {
                    continue;
                }
                string[] v = kv[1].Split(',');
                if (v.Length == 4
                    && float.TryParse(v[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float cx)
                    && float.TryParse(v[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float cy)
                    && float.TryParse(v[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float rx)
                    && float.TryParse(v[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float ry)
                    && rx > 0.1f && ry > 0.1f)
                {
                    return new Opening { CenterX = cx, CenterY = cy, RadiusX = rx, RadiusY = ry };
                }
            }

            // Otherwise take the opening from the portal's trigger box.
            TeleportWorldTrigger trigger = portal.GetComponentInChildren<TeleportWorldTrigger>(true);
            if (trigger && trigger.GetComponent<Collider>() is BoxCollider box)
            {
                Vector3 c = portal.transform.InverseTransformPoint(
                    box.transform.TransformPoint(box.center));
                Vector3 s = Vector3.Scale(box.size, box.transform.lossyScale);

                // The radii are a little more than half the box's width and height.
                return new Opening
                {
                    CenterX = c.x,
                    CenterY = c.y,
                    RadiusX = s.x * 0.55f,
                    RadiusY = s.y * 0.55f
                };
            }

            return new Opening { CenterX = 0f, CenterY = 1.4f, RadiusX = 1.4f, RadiusY = 1.4f };
        }
    }

    /// <summary>Tells its portal when one of its surfaces is about to render.</summary>
    internal sealed class PeekSurface : MonoBehaviour
    {
        public PeekPortal Owner;
        public int Side;
        private void OnWillRenderObject() => Owner?.OnSurfaceWillRender(Side);
    }
}
