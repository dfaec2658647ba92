using UnityEngine;
using UnityEngine.Rendering;

namespace PortalPeek
{
    // Draws a connected portal's snapshot into a peek's texture, as the eye would see it through
    // this portal's opening if the other portal's surroundings stood behind it.
    internal static class PeekRenderer
    {
        private const float MinEyeDistance = 0.01f;
        private const float Far = 2000f;       // beyond the farthest depth a snapshot holds

        private static CommandBuffer s_commands;
        private static Material s_material;
        private static Material s_depthMaterial;
        private static readonly MaterialPropertyBlock[] s_blocks = new MaterialPropertyBlock[PeekAsset.MaxLayers + 1];
        private static readonly Texture2D[] s_layers = new Texture2D[PeekAsset.MaxLayers];
        private static readonly float[] s_weights = new float[PeekAsset.MaxLayers];

        /// <summary>True while a peek is drawn, so the surfaces rendered meanwhile skip their own.</summary>
        public static bool Rendering { get; private set; }

        public static void Render(PeekAsset asset, Transform portal, int side, Rect opening, Vector3 eye, RenderTexture target)
        {
            Shader shader = Shaders.Color;
            if (!(bool)shader || !asset.Ready)
            {
                return;
            }
            if (!(bool)s_material)
            {
                s_material = new Material(shader);
                s_material.name = "PortalPeek_Draw";
            }
            Matrices(portal, side, opening, eye, out Matrix4x4 view, out Matrix4x4 proj);
            Rendering = true;
            try
            {
                s_commands ??= new CommandBuffer { name = "PortalPeek" };
                s_commands.Clear();
                s_commands.SetRenderTarget(target);
                s_commands.ClearRenderTarget(true, true, Color.clear);
                s_commands.SetViewProjectionMatrices(view, proj);
                // The colour shader writes no depth: without this pass each cell's background would
                // cover its foreground. The depth shader lays the nearest surfaces down first.
                Shader depth = Shaders.Depth;
                if ((bool)depth)
                {
                    if (!(bool)s_depthMaterial)
                    {
                        s_depthMaterial = new Material(depth);
                        s_depthMaterial.name = "PortalPeek_Depth";
                    }
                    s_commands.DrawMesh(asset.SidesMesh, Matrix4x4.identity, s_depthMaterial, 0, 0, null);
                    s_commands.DrawMesh(asset.ForwardMesh, Matrix4x4.identity, s_depthMaterial, 0, 0, null);
                    s_commands.ClearRenderTarget(false, true, Color.clear);
                }
                s_commands.DrawMesh(asset.SidesMesh, Matrix4x4.identity, s_material, 0, 0, Block(0, asset.Sides, 1f));
                int n = asset.Sample(Time.time, s_layers, s_weights);
                float sum = 0f;
                for (int i = 0; i < n; i++)
                {
                    // Each layer covers what is drawn so far by its share of the weight so far,
                    // so that together they blend by their weights.
                    sum += s_weights[i];
                    s_commands.DrawMesh(asset.ForwardMesh, Matrix4x4.identity, s_material, 0, 0,
                        Block(i + 1, s_layers[i], sum > 0f ? s_weights[i] / sum : 0f));
                }
                Graphics.ExecuteCommandBuffer(s_commands);
            }
            finally
            {
                Rendering = false;
            }
        }

        // The sprite shader's per-renderer properties as Shaders.PrepareSpriteRenderer sets them,
        // with the layer's texture and opacity.
        private static MaterialPropertyBlock Block(int slot, Texture2D texture, float alpha)
        {
            MaterialPropertyBlock block = s_blocks[slot] ??= new MaterialPropertyBlock();
            block.SetTexture("_MainTex", texture);
            block.SetColor("_Color", new Color(1f, 1f, 1f, alpha));
            block.SetVector("_Flip", new Vector4(1f, 1f, 0f, 0f));
            block.SetColor("_RendererColor", Color.white);
            return block;
        }

        /// <summary>The view and projection in the snapshot's space (the captured portal's, looking
        /// out along its +Z): from the eye, through the opening, onto the whole target.</summary>
        internal static void Matrices(Transform portal, int side, Rect opening, Vector3 eye,
            out Matrix4x4 view, out Matrix4x4 proj)
        {
            // Who walks in at the front comes out facing the other portal's front: seen from the
            // front, this portal's space is turned half a turn about the up axis.
            Vector3 e = portal.InverseTransformPoint(eye);
            float left = opening.xMin, right = opening.xMax, centerX = opening.center.x;
            if (side > 0)
            {
                e = new Vector3(-e.x, e.y, -e.z);
                left = -opening.xMax;
                right = -opening.xMin;
                centerX = -centerX;
            }
            // The opening stands at z = 0, d in front of the eye, which looks along +Z; the near
            // plane lies in it, so nothing on the eye's side of the opening is drawn.
            float d = Mathf.Max(-e.z, MinEyeDistance);
            proj = Matrix4x4.Frustum(left - e.x, right - e.x, opening.yMin - e.y, opening.yMax - e.y, d, Far);

            // Camera space looks down -Z; then the eye and the opening are tilted up together.
            Vector3 pivot = new Vector3(centerX, opening.center.y, 0f);
            Matrix4x4 tilt = Matrix4x4.Translate(pivot)
                * Matrix4x4.Rotate(Quaternion.AngleAxis(-Cfg.LookUpDegrees.Value, Vector3.right))
                * Matrix4x4.Translate(-pivot);
            view = Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.Translate(-e) * tilt.inverse;
        }
    }
}
