/*
 * Finds, once and lazily, the two shaders the peek uses: reading Color or Depth triggers the
 * search, and later reads return the cached result, null for a missing or unsupported shader. The
 * outcome is logged once, as an error for the colour shader and a warning for the depth one.
 */
using UnityEngine;

namespace PortalPeek
{
    // Shader lookup.
    internal static class Shaders
    {
        private static bool s_searched;
        private static Shader s_color;
        private static Shader s_depth;

        public static Shader Color { get { Search(); return s_color; } }
        public static Shader Depth { get { Search(); return s_depth; } }

        public static Shader Find(string name)
        {
            Shader found = Shader.Find(name);
            // A shader that is found but unsupported counts as missing.
            if ((bool)found && found.isSupported)
            {
                return found;
            }
            // Fall back to every shader currently loaded.
            foreach (Shader sh in Resources.FindObjectsOfTypeAll<Shader>())
            {
                if (sh.name == name && sh.isSupported)
                {
                    return sh;
                }
            }
            return null;
        }

        private static void Search()
        {
            if (s_searched)
            {
                return;
            }
            // Set before searching, so a failed search isn't repeated and a shader loaded later is
            // never picked up.
            s_searched = true;
            s_color = Find("Sprites/Default");
            s_depth = Find("Hidden/Internal-DepthNormalsTexture");
            PortalPeekPlugin.Log.LogInfo("Shaders: color="
                + ((bool)s_color ? s_color.name : "MISSING")
                + ", depth=" + ((bool)s_depth ? s_depth.name : "MISSING"));
            if (!(bool)s_color)
            {
                PortalPeekPlugin.Log.LogError(
                    "No usable color shader: portal peeks cannot be drawn.");
            }
            if (!(bool)s_depth)
            {
                PortalPeekPlugin.Log.LogWarning(
                    "No depth shader: peeks will render without self-occlusion.");
            }
        }

        // Sets the per-renderer properties the sprite shader reads: no flip, white renderer colour.
        public static void PrepareSpriteRenderer(Renderer r)
        {
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            block.SetVector("_Flip", new Vector4(1f, 1f, 0f, 0f));
            block.SetColor("_RendererColor", UnityEngine.Color.white);
            // A fresh block replaces any block already on the renderer.
            r.SetPropertyBlock(block);
        }
    }
}
