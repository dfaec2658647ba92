/*
 * Shows a live view of the far end on each connected portal's opening. UpdateBudget marks which
 * connected portals near the game camera may peek, and each instance's LateUpdate fades a
 * two-sided ellipse mesh in or out, tints it with scene fog and, inside mist, pushes its sort
 * position back. When a surface is about to draw, PeekSurface calls OnSurfaceWillRender; that
 * sizes a render texture to the opening's screen footprint and has PeekRenderer fill it. While the
 * peek shows, listed vanilla FX renderers are hidden and the rest are moved to a queue just before
 * the surface, and SetCaptureMode hides surfaces, FX and lights together.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace PortalPeek
{
    // Shows, on a portal's opening, a view of the world at the portal it is connected to.
    internal sealed class PeekPortal : MonoBehaviour
    {
        /// <summary>
        /// Every live instance, added in Awake and removed in OnDestroy; UpdateBudget and
        /// SetCaptureMode walk this list.
        /// </summary>
        public static readonly List<PeekPortal> All = new List<PeekPortal>();
        // reused by UpdateBudget so it doesn't allocate every frame
        private static readonly List<PeekPortal> s_sorted = new List<PeekPortal>();
        /// <summary>
        /// Time for a full fade from 0 to 1 or back; at 60 fps one frame moves m_fade by about
        /// 0.048, so a full fade takes about 21 frames.
        /// </summary>
        private const float FadeSeconds = 0.35f;
        /// <summary>
        /// Render queue of the peek materials; FX materials at or above it get copies at 2999 in
        /// MoveFxBehindSurface.
        /// </summary>
        private const int SurfaceQueue = 3000;

        // Two surfaces per portal, one per side, each on its own transform with its own renderer.
        private readonly GameObject[] m_surfaces = new GameObject[2];
        /// <summary>
        /// Index 0 is the front side (+1), index 1 the back side (-1), as BuildSurfaces fills them.
        /// </summary>
        private readonly MeshRenderer[] m_surfaceRenderers = new MeshRenderer[2];
        private readonly SurfaceMesh[] m_surfaceMeshes = new SurfaceMesh[2];
        // shared by both sides
        private RenderTexture m_rt;

        private TeleportWorld m_portal;
        private ZNetView m_nview;
        private Opening m_opening;
        private Material m_material;
        private Material m_fogMaterial;

        /// <summary>
        /// Set only by UpdateBudget; while false, UpdateView resolves no asset and the peek fades
        /// out.
        /// </summary>
        private bool m_allowed;
        private bool m_showing;
        /// <summary>
        /// Last ready asset, kept during a fade-out so the view keeps drawing until m_fade reaches
        /// 0.
        /// </summary>
        private PeekAsset m_shown;
        private float m_fade;

        // ---- original portal visuals, hidden while a peek is showing ----

        private Renderer[] m_vanillaFx;
        private Light[] m_vanillaLights;
        /// <summary>
        /// Last mode applied by ApplyFx (0, 1 or 2); with m_fxNames it lets ApplyFx return early
        /// when nothing changed.
        /// </summary>
        private int m_fxState;
        /// <summary>
        /// The set instance HiddenEffectNames returned at the last apply, compared by reference.
        /// </summary>
        private HashSet<string> m_fxNames;

        private bool m_inMist;
        private float m_nextMistCheck;
        /// <summary>
        /// True while the renderer bounds are overridden, so PushSortBack resets them once after
        /// the mist is left.
        /// </summary>
        private bool m_sortPushedBack;
        private const float MistSortDistance = 500f;
        private const float MistCheckSeconds = 0.5f;

        // Renderers whose materials were swapped for copies behind the peek surface, with their originals.
        private Dictionary<Renderer, Material[]> m_fxOriginals;
        /// <summary>
        /// Config string that s_fxNames was parsed from; it starts null, so the first call to
        /// HiddenEffectNames always parses.
        /// </summary>
        private static string s_fxNamesSource;
        private static HashSet<string> s_fxNames = new HashSet<string>();

        // Copies of the game's shared FX materials at the queue just under the peek surface.
        private static readonly Dictionary<Material, Material> s_behindCopies = new Dictionary<Material, Material>();

        // per-frame budget
        private static int s_lastRenderFrame = -1;
        /// <summary>
        /// Number of allowed portals that have rendered during frame s_lastRenderFrame.
        /// </summary>
        private static int s_renderedThisFrame;

        public ZDO Zdo
        {
            get
            {
                // Null when the network view is missing or not valid, so every caller has to
                // handle null.
                if (!(bool)m_nview || !m_nview.IsValid())
                {
                    return null;
                }
                return m_nview.GetZDO();
            }
        }

        public bool IsConnected
        {
            get
            {
                ZDO zdo = Zdo;
                return zdo != null
                    && zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) != ZDOID.None;
            }
        }

        /// <summary>
        /// Cfg.CaptureOrigin is taken as local to this portal and converted with its position,
        /// rotation and scale.
        /// </summary>
        public Vector3 CaptureOriginWorld => transform.TransformPoint(Cfg.CaptureOrigin);

        // ------------------------------------------------------------------------------------------

        private void Awake()
        {
            m_portal = GetComponent<TeleportWorld>();
            m_nview = GetComponent<ZNetView>();
            // Registered before surfaces are built; if the shader is missing, m_surfaces stays
            // empty and UpdateBudget skips this portal.
            All.Add(this);
            BuildSurfaces();
            // Both settings shape the mesh, so either one triggers a rebuild.
            Cfg.Openings.SettingChanged += OnOpeningsChanged;
            Cfg.EdgeSoftness.SettingChanged += OnOpeningsChanged;
        }

        private void OnDestroy()
        {
            // The static config events hold delegates to this instance until they are removed
            // here.
            Cfg.Openings.SettingChanged -= OnOpeningsChanged;
            Cfg.EdgeSoftness.SettingChanged -= OnOpeningsChanged;
            All.Remove(this);
            DestroySurfaces();
            // Puts the original shared materials back on the vanilla renderers so the queue-2999
            // copies don't outlive the peek.
            RestoreFxMaterials();
            if ((bool)m_material)
            {
                Destroy(m_material);
            }
            if ((bool)m_fogMaterial)
            {
                Destroy(m_fogMaterial);
            }
            if ((bool)m_rt)
            {
                m_rt.Release();
                Destroy(m_rt);
            }
        }

        private void OnOpeningsChanged(object sender, EventArgs e)
        {
            // Destroys the old meshes and objects; m_material and m_fogMaterial survive and are
            // reused. The new surfaces start inactive until the next UpdateView.
            DestroySurfaces();
            BuildSurfaces();
        }

        // Shared template for the peek materials: the colour shader at the surface queue.
        private static Material SurfaceTemplate()
        {
            // One template shared by all portals, built on first use; each portal makes its own
            // copies of it.
            if ((bool)s_surfaceTemplate)
            {
                return s_surfaceTemplate;
            }
            Shader shader = Shaders.Color;
            if (!(bool)shader)
            {
                // Returning null here makes BuildSurfaces stop with no surfaces.
                return null;
            }
            Material m = new Material(shader);
            m.name = "PortalPeek_Surface";
            m.renderQueue = SurfaceQueue;
            m.color = Color.white;
            s_surfaceTemplate = m;
            return s_surfaceTemplate;
        }

        private static bool s_surfacesHidden;
        private static Material s_surfaceTemplate;

        private void BuildSurfaces()
        {
            // Fetched again on each rebuild, so a changed Openings setting takes effect.
            m_opening = Opening.For(m_portal);
            Material template = SurfaceTemplate();
            if (!(bool)template)
            {
                return;
            }
            // The materials are made once per portal and kept across rebuilds.
            if (!(bool)m_material)
            {
                m_material = new Material(template);
            }
            if (!(bool)m_fogMaterial)
            {
                m_fogMaterial = new Material(template);
                m_fogMaterial.name = "PortalPeek_Fog";
                // Stays clear until UpdateView gives it the fog colour and an alpha.
                m_fogMaterial.color = Color.clear;
            }
            // Same layer as the portal model, so any camera that draws the model also draws the
            // surfaces.
            int layer = m_portal.m_model ? m_portal.m_model.gameObject.layer : gameObject.layer;
            for (int s = 0; s < 2; s++)
            {
                // s = 0 gives +1 (front), s = 1 gives -1 (back).
                int side = s == 0 ? 1 : -1;
                GameObject go = new GameObject(side > 0 ? "PortalPeek_Front" : "PortalPeek_Back");
                go.layer = layer;
                go.transform.SetParent(transform, false);
                m_surfaceMeshes[s] = SurfaceMesh.Build(m_opening, side, Cfg.EdgeSoftness.Value);
                go.AddComponent<MeshFilter>().sharedMesh = m_surfaceMeshes[s].Mesh;
                MeshRenderer rend = go.AddComponent<MeshRenderer>();
                // The mesh has a single submesh, so Unity draws it once per material: first the
                // view, then the fog colour on top.
                rend.sharedMaterials = new Material[] { m_material, m_fogMaterial };
                rend.shadowCastingMode = ShadowCastingMode.Off;
                rend.receiveShadows = false;
                rend.lightProbeUsage = LightProbeUsage.Off;
                rend.reflectionProbeUsage = ReflectionProbeUsage.Off;
                // _Flip and _RendererColor, which the sprite shader reads from the renderer.
                Shaders.PrepareSpriteRenderer(rend);
                PeekSurface marker = go.AddComponent<PeekSurface>();
                marker.Owner = this;
                marker.Side = side;
                // Starts hidden; UpdateView turns on only the side facing the camera.
                go.SetActive(false);
                m_surfaces[s] = go;
                m_surfaceRenderers[s] = rend;
            }
        }

        private void DestroySurfaces()
        {
            for (int s = 0; s < 2; s++)
            {
                if ((bool)m_surfaces[s])
                {
                    if (m_surfaceMeshes[s] != null)
                    {
                        // The mesh was created here and isn't freed along with its GameObject, so
                        // it is destroyed explicitly.
                        Destroy(m_surfaceMeshes[s].Mesh);
                    }
                    m_surfaceMeshes[s] = null;
                    Destroy(m_surfaces[s]);
                    m_surfaces[s] = null;
                }
            }
        }

        // ---------------- budget ----------------

        private static float Smooth01(float x)
        {
            x = Mathf.Clamp01(x);
            // Smoothstep 3x² − 2x³ on the clamped input: 0.25 gives 0.15625, 0.5 gives 0.5, 1
            // gives 1.
            return x * x * (3f - 2f * x);
        }

        /// <summary>
        /// Picks which portals may peek this frame: connected portals inside range, nearest first,
        /// up to <c>MaxActiveViews</c>.
        /// </summary>
        public static void UpdateBudget()
        {
            Camera cam = MainCamera();
            s_sorted.Clear();
            foreach (PeekPortal p in All)
            {
                // Cleared for every portal first, so a portal that leaves range or loses its
                // connection stops peeking.
                p.m_allowed = false;
                if (!(bool)cam || !Cfg.Enabled.Value || !(bool)p.m_surfaces[0] || !p.IsConnected)
                {
                    continue;
                }
                // Compares squared distances to avoid square roots: with MaxDistance 50, a portal
                // 49 away passes (2401 < 2500).
                if ((p.transform.position - cam.transform.position).sqrMagnitude
                    < Cfg.MaxDistance.Value * Cfg.MaxDistance.Value)
                {
                    s_sorted.Add(p);
                }
            }
            if (!(bool)cam)
            {
                // Without a camera every m_allowed is already false here.
                return;
            }
            Vector3 eye = cam.transform.position;
            // Nearest first.
            s_sorted.Sort((a, b) =>
                (a.transform.position - eye).sqrMagnitude.CompareTo((b.transform.position - eye).sqrMagnitude));
            // With MaxActiveViews 2 and portals at 5, 10 and 20 m, the two nearest are allowed and
            // the third fades out.
            for (int i = 0; i < s_sorted.Count && i < Cfg.MaxActiveViews; i++)
            {
                s_sorted[i].m_allowed = true;
            }
        }

        // ---------------- display ----------------

        private void LateUpdate()
        {
            try
            {
                UpdateView();
            }
            catch (Exception e)
            {
                Safe.Report("Portal.UpdateView", e);
                // On any exception both sides are hidden and the showing state is dropped; the
                // next LateUpdate tries again.
                m_showing = false;
                SetSurfaceActive(0, false);
                SetSurfaceActive(1, false);
            }
        }

        // Shows the peek on the side facing the camera while this portal may show one, fading it
        // in and out; fogs it like what stands around it and lets the Mistlands mist cover it.
        private void UpdateView()
        {
            // The asset is only looked up while this portal is enabled and allowed by the budget.
            PeekAsset asset = Cfg.Enabled.Value && m_allowed ? ResolveAsset() : null;
            bool show = asset != null && asset.Ready;
            if (show)
            {
                m_shown = asset;
            }
            // Rises toward 1 while an asset is ready and falls toward 0 otherwise, clamped to
            // 0..1.
            m_fade = Mathf.Clamp01(m_fade + (show ? 1f : -1f) * Time.deltaTime / FadeSeconds);
            if (m_fade <= 0f)
            {
                // At zero the asset is released; until then the last one keeps drawing while it
                // fades.
                m_shown = null;
            }
            m_showing = m_shown != null;

            Camera cam = MainCamera();
            // Without a camera the front side is used.
            int side = (bool)cam ? SideFacing(cam) : 1;
            SetSurfaceActive(0, m_showing && side > 0);
            SetSurfaceActive(1, m_showing && side < 0);
            // Runs even when not showing, so mode 0 restores the vanilla look after a fade-out.
            ApplyFx(m_showing);
            // The Mister lookup runs at most twice a second, so m_inMist can lag by up to 0.5 s.
            if (Time.time >= m_nextMistCheck)
            {
                m_nextMistCheck = Time.time + MistCheckSeconds;
                m_inMist = Mister.InsideMister(transform.position);
            }
            // Also runs after leaving the mist or hiding the peek, so an earlier push is undone.
            PushSortBack(m_showing && m_inMist, cam);
            if (!m_showing)
            {
                return;
            }

            // Sprites/Default multiplies this by the vertex colour, so the mesh's rim fade and the
            // global fade combine.
            m_material.color = new Color(1f, 1f, 1f, m_fade);
            Color fog = RenderSettings.fogColor;
            // Fog alpha is the fog fraction times the fade: half fogged at fade 0.5 gives 0.25.
            fog.a = FogAmount(Vector3.Distance(cam.transform.position, transform.position)) * m_fade;
            m_fogMaterial.color = fog;
            if (Cfg.Shimmer.Value > 0f)
            {
                // Only the visible side's UVs are animated.
                m_surfaceMeshes[side > 0 ? 0 : 1]?.Animate(Time.time, Cfg.Shimmer.Value);
            }
        }

        // +1 when the camera stands in front of the portal, -1 behind it.
        private int SideFacing(Camera cam) => Vector3.Dot(cam.transform.position - transform.position, transform.forward) >= 0f ? 1 : -1;

        // In the mist, the surfaces sort as if they stood far behind, so the mist draws over them.
        private void PushSortBack(bool push, Camera cam)
        {
            if (!push && !m_sortPushedBack)
            {
                // Nothing to do unless pushing now or undoing an earlier push.
                return;
            }
            foreach (MeshRenderer r in m_surfaceRenderers)
            {
                if (!(bool)r)
                {
                    continue;
                }
                // Starts from the renderer's own bounds each call, so the 500 offset never
                // accumulates across frames.
                r.ResetBounds();
                if (push)
                {
                    Bounds b = r.bounds;
                    // Moves the bounds centre 500 units farther along the line from the camera
                    // through the surface, which changes only its distance for sorting.
                    b.center += (b.center - cam.transform.position).normalized * MistSortDistance;
                    r.bounds = b;
                }
            }
            m_sortPushedBack = push;
        }

        // Fog factor as Unity computes it for the current RenderSettings.
        private static float FogAmount(float distance)
        {
            if (!RenderSettings.fog)
            {
                // No fog gives zero, so the fog material stays transparent.
                return 0f;
            }
            float f;
            switch (RenderSettings.fogMode)
            {
                case FogMode.Linear:
                    float start = RenderSettings.fogStartDistance;
                    float end = RenderSettings.fogEndDistance;
                    // For start 10, end 110 and distance 60, f = 0.5, so the fog amount is 0.5; an
                    // end at or before the start gives no fog.
                    f = end > start ? (end - distance) / (end - start) : 1f;
                    break;
                case FogMode.Exponential:
                    f = Mathf.Exp(-RenderSettings.fogDensity * distance);
                    break;
                // Remaining mode, ExponentialSquared.
                default:
                    float d = RenderSettings.fogDensity * distance;
                    f = Mathf.Exp(-d * d);
                    break;
            }
            // f is the unfogged fraction; one minus it is the fog fraction.
            return 1f - Mathf.Clamp01(f);
        }

        private PeekAsset ResolveAsset()
        {
            ZDO zdo = Zdo;
            if (zdo == null)
            {
                return null;
            }
            ZDOID connected = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            if (connected == ZDOID.None)
            {
                return null;
            }
            // The connected portal's data may not have reached this peer yet.
            ZDO connectedZdo = ZDOMan.instance.GetZDO(connected);
            if (connectedZdo == null)
            {
                return null;
            }
            Camera cam = MainCamera();
            // With no camera, float.MaxValue is passed as the distance.
            float dist = cam ? Vector3.Distance(cam.transform.position, transform.position) : float.MaxValue;
            // Keyed on the connected portal's data, so the asset shows the far end, not this one.
            return PeekLibrary.Get(PortalKey.For(connectedZdo), dist);
        }

        private void SetSurfaceActive(int i, bool on)
        {
            GameObject go = m_surfaces[i];
            // Changes the active state only when it differs.
            if ((bool)go && go.activeSelf != on)
            {
                go.SetActive(on);
            }
        }

        // ---------------- make the original portal effect invisible while a peek shows ----------------

        // mode 0: vanilla look; 1: peek showing, only the configured FX hidden;
        // 2: capture cycle, everything hidden, lights off.
        private void ApplyFx(bool peekShowing)
        {
            // Needs the portal and its effect object; without them FX stay as they are.
            if (!(bool)m_portal || !(bool)m_portal.m_target_found)
            {
                return;
            }
            // Collected once, inactive children included, and never refreshed afterwards.
            if (m_vanillaFx == null)
            {
                // excludes the child named PortalPeek_* built here
                m_vanillaFx = m_portal.m_target_found.GetComponentsInChildren<Renderer>(true);
                m_vanillaLights = m_portal.m_target_found.GetComponentsInChildren<Light>(true);
            }
            HashSet<string> hidden = HiddenEffectNames();
            // Capture mode wins over showing: 2 during a capture, else 1 while showing, else 0.
            int state = s_surfacesHidden ? 2 : (peekShowing ? 1 : 0);
            // A changed HideEffects setting shows up as a new set instance, since
            // HiddenEffectNames builds a new one only then.
            if (state == m_fxState && ReferenceEquals(hidden, m_fxNames))
            {
                return;
            }
            m_fxState = state;
            m_fxNames = hidden;
            foreach (Renderer r in m_vanillaFx)
            {
                if ((bool)r)
                {
                    // In mode 1 a renderer is hidden when its GameObject name matches a listed
                    // name exactly.
                    r.forceRenderingOff = state == 2
                        || (state == 1 && hidden.Contains(r.gameObject.name));
                }
            }
            foreach (Light l in m_vanillaLights)
            {
                if ((bool)l)
                {
                    // Lights go off only in capture mode.
                    l.enabled = state != 2;
                }
            }
            // State 1: move the FX materials from the peek's queue or later to just below it, so
            // they draw before the peek; their copies are cached per source material.
            if (state == 1)
            {
                MoveFxBehindSurface();
            }
            else
            {
                // Modes 0 and 2 put the original materials back.
                RestoreFxMaterials();
            }
        }

        private void MoveFxBehindSurface()
        {
            // Already moved; originals are recorded only once until RestoreFxMaterials clears
            // them.
            if (m_fxOriginals != null)
            {
                return;
            }
            m_fxOriginals = new Dictionary<Renderer, Material[]>();
            foreach (Renderer r in m_vanillaFx)
            {
                if (!(bool)r)
                {
                    continue;
                }
                Material[] mats = r.sharedMaterials;
                Material[] behind = null;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    // Only materials drawn at or after the surface's queue need a copy; earlier
                    // ones already draw before it.
                    if ((bool)m && m.renderQueue >= SurfaceQueue)
                    {
                        // Copies are static and shared by all portals, keyed by the source
                        // material, and made again if one was destroyed.
                        if (!s_behindCopies.TryGetValue(m, out Material copy) || !(bool)copy)
                        {
                            copy = new Material(m);
                            copy.name = m.name + " (PortalPeek)";
                            copy.renderQueue = SurfaceQueue - 1;
                            // Hidden and not saved; the copies are not tied to any portal's
                            // lifetime.
                            copy.hideFlags = HideFlags.HideAndDontSave;
                            s_behindCopies[m] = copy;
                        }
                        if (behind == null)
                        {
                            // Cloned lazily, so renderers with nothing to move keep their array
                            // and aren't recorded.
                            behind = (Material[])mats.Clone();
                        }
                        behind[i] = copy;
                    }
                }
                if (behind != null)
                {
                    m_fxOriginals[r] = mats;
                    r.sharedMaterials = behind;
                }
            }
        }

        private void RestoreFxMaterials()
        {
            if (m_fxOriginals == null)
            {
                return;
            }
            foreach (KeyValuePair<Renderer, Material[]> kv in m_fxOriginals)
            {
                // Destroyed renderers are skipped.
                if ((bool)kv.Key)
                {
                    kv.Key.sharedMaterials = kv.Value;
                }
            }
            // Null marks the materials as restored, so the next mode-1 apply moves them again.
            m_fxOriginals = null;
        }

        private static HashSet<string> HiddenEffectNames()
        {
            // A null setting is treated as empty and yields an empty set.
            string cfg = Cfg.HideEffects.Value ?? "";
            if (cfg == s_fxNamesSource)
            {
                return s_fxNames;
            }
            s_fxNamesSource = cfg;
            // A new instance rather than clearing the old one, so ApplyFx's reference compare
            // notices the change; " a, ,b" gives {a, b}.
            s_fxNames = new HashSet<string>();
            foreach (string n in cfg.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string trimmed = n.Trim();
                if (trimmed.Length > 0)
                {
                    s_fxNames.Add(trimmed);
                }
            }
            return s_fxNames;
        }

        public static void SetCaptureMode(bool capturing)
        {
            // Read by ApplyFx, which picks mode 2, and by RenderPeek, which then draws nothing.
            s_surfacesHidden = capturing;
            foreach (PeekPortal p in All)
            {
                foreach (MeshRenderer r in p.m_surfaceRenderers)
                {
                    if ((bool)r)
                    {
                        r.forceRenderingOff = capturing;
                    }
                }
                // Applied immediately rather than at the next LateUpdate.
                p.ApplyFx(p.m_showing);
            }
        }

        public static Camera MainCamera()
        {
            GameCamera gc = GameCamera.instance;
            // Null when there is no game camera.
            return gc ? gc.GetComponent<Camera>() : null;
        }

        // Invoked by PeekSurface when one side's surface is about to be rendered.
        public void OnSurfaceWillRender(int side)
        {
            try
            {
                RenderPeek(side);
            }
            catch (Exception e)
            {
                Safe.Report("Portal.Render", e);
            }
        }

        private void RenderPeek(int side)
        {
            // Skips when nothing is shown, during a capture, or while PeekRenderer.Rendering is
            // set.
            if (!m_showing || m_shown == null || s_surfacesHidden || PeekRenderer.Rendering)
            {
                return;
            }
            Camera cam = Camera.current;
            // Any other camera draws the surface with whatever the texture already holds.
            if (!(bool)cam || cam != MainCamera())
            {
                return;
            }
            // Only the side facing the camera renders the peek.
            if (SideFacing(cam) != side)
            {
                // Both materials are shared by the two sides; clearing them makes this pass draw
                // nothing.
                m_material.color = Color.clear;
                m_fogMaterial.color = Color.clear;
                return;
            }
            // The per-frame counter resets on the first render of each new frame.
            if (s_lastRenderFrame != Time.frameCount)
            {
                s_lastRenderFrame = Time.frameCount;
                s_renderedThisFrame = 0;
            }
            // Only allowed portals count; a fading-out one renders without using budget. Past
            // MaxActiveViews, the rest keep last frame's texture.
            if (m_allowed)
            {
                if (++s_renderedThisFrame > Cfg.MaxActiveViews)
                {
                    return;
                }
            }
            Rect rect = m_opening.Rect;
            // The texture is resized before PeekRenderer draws into it.
            EnsureTarget(cam, rect);
            PeekRenderer.Render(m_shown, transform, side, rect, cam.transform.position, m_rt);
        }

        private void EnsureTarget(Camera cam, Rect rect)
        {
            int cap = Cfg.MaxTextureSize.Value;
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            bool behind = false;
            // Corners by bit: i = 0 is (xMin, yMin), 1 is (xMax, yMin), 2 is (xMin, yMax), 3 is
            // (xMax, yMax).
            for (int i = 0; i < 4; i++)
            {
                Vector3 local = new Vector3((i & 1) == 0 ? rect.xMin : rect.xMax,
                    (i & 2) == 0 ? rect.yMin : rect.yMax, 0f);
                Vector3 s = cam.WorldToScreenPoint(transform.TransformPoint(local));
                // A corner at or behind the camera makes the screen box meaningless, so the full
                // cap is used.
                if (s.z <= 0f)
                {
                    behind = true;
                    break;
                }
                minX = Mathf.Min(minX, s.x); maxX = Mathf.Max(maxX, s.x);
                minY = Mathf.Min(minY, s.y); maxY = Mathf.Max(maxY, s.y);
            }
            float scale = Cfg.RenderScale;
            float aspect = rect.width / rect.height;
            // Height covers the larger of the screen height and the screen width turned into
            // height. With aspect 2/3, spans 180×300 px and scale 1, that is max(300, 270) = 300.
            int height = behind ? cap : Mathf.CeilToInt(Mathf.Max(maxY - minY, (maxX - minX) / aspect) * scale);
            // Continuing the example: Quantize(300) = 320, clamped to 64..cap; width =
            // Quantize(ceil(320 × 0.667)) = 256.
            height = Mathf.Clamp(Quantize(height), 64, cap);
            int width = Mathf.Clamp(Quantize(Mathf.CeilToInt(height * aspect)), 64, cap);
            if ((bool)m_rt && m_rt.width == width && m_rt.height == height)
            {
                return;
            }
            // The existing texture is kept when it is at least as large but under 1.5 times the
            // needed height: a 256×384 texture serves a 256×320 need.
            if ((bool)m_rt && m_rt.height >= height && m_rt.height < height * 1.5f && m_rt.width >= width)
            {
                return; // close enough and not wastefully oversized
            }
            if ((bool)m_rt)
            {
                m_rt.Release();
                Destroy(m_rt);
            }
            // with a 24-bit depth buffer of its own
            m_rt = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
            m_rt.name = "PortalPeek_View";
            m_rt.useMipMap = false;
            m_rt.antiAliasing = 1;
            m_rt.filterMode = FilterMode.Bilinear;
            m_rt.wrapMode = TextureWrapMode.Clamp;
            m_rt.Create();
            // The main material samples the new texture from now on.
            m_material.mainTexture = m_rt;
        }

        /// <summary>
        /// Rounds up to a multiple of 64: 1 gives 64, 64 gives 64, 65 gives 128.
        /// </summary>
        private static int Quantize(int v) => (v + 63) / 64 * 64;

        // ------------------------------------------------------------------------------------------

        // One opening as a mesh: an ellipse of equally spaced vertex rings around a centre vertex,
        // kept above the bottom of the opening. Its geometry stays as built; Animate moves its
        // texture coordinates. Vertex colour is constant per ring.
        private sealed class SurfaceMesh
        {
            public Mesh Mesh;

            /// <summary>
            /// Unanimated UVs; Animate always starts from these, so offsets never accumulate.
            /// </summary>
            private Vector2[] m_baseUv;
            private Vector2[] m_uv;
            /// <summary>
            /// Per vertex, the ring's radius as a fraction from 0 at the centre to 1 at the rim,
            /// and its angle in radians.
            /// </summary>
            private float[] m_radius;
            private float[] m_angle;
            private Vector2 m_centerUv;
            private const int Rings = 16;
            /// <summary>
            /// 16 × 64 + 1 = 1025 vertices in all.
            /// </summary>
            private const int Segments = 64;

            public static SurfaceMesh Build(Opening o, int side, float edge)
            {
                Rect r = o.Rect;
                // Maps a local point into 0..1 across the opening's rect; x is mirrored on the
                // front side (+1).
                Vector2 Uv(Vector3 point)
                {
                    float xn = (point.x - r.xMin) / r.width;
                    return new Vector2(side > 0 ? 1f - xn : xn, (point.y - r.yMin) / r.height);
                }
                int vertCount = Rings * Segments + 1;
                SurfaceMesh sm = new SurfaceMesh
                {
                    m_baseUv = new Vector2[vertCount],
                    m_uv = new Vector2[vertCount],
                    m_radius = new float[vertCount],
                    m_angle = new float[vertCount],
                };
                Vector3[] verts = new Vector3[vertCount];
                Color32[] cols = new Color32[vertCount];
                // width of the rim fade, as a fraction of the radius
                edge = Mathf.Clamp(edge, 0.01f, 0.6f);
                for (int v = 0; v < vertCount; v++)
                {
                    // v = 0 is the centre; v = 1..64 form ring radius 1/16; v = 65 gives (64/64 +
                    // 1)/16 = 2/16; the outer ring, v = 961..1024, has radius 1.
                    float radius = v == 0 ? 0f : ((v - 1) / Segments + 1) / (float)Rings;
                    float angle = v == 0 ? 0f : ((v - 1) % Segments) * Mathf.PI * 2f / Segments;
                    Vector3 p = new Vector3(o.CenterX + Mathf.Cos(angle) * o.RadiusX * radius,
                        Mathf.Max(r.yMin, o.CenterY + Mathf.Sin(angle) * o.RadiusY * radius), 0f);
                    verts[v] = p;
                    sm.m_baseUv[v] = sm.m_uv[v] = Uv(p);
                    sm.m_radius[v] = radius;
                    sm.m_angle[v] = angle;
                    // Alpha fades out towards the rim over the edge width; the colour darkens
                    // slightly towards it.
                    float fade = Smooth01((1f - radius) / edge);
                    float inset = Mathf.Lerp(1f, 0.78f, radius * radius * radius * radius);
                    cols[v] = new Color(inset, inset, inset, fade);
                }
                sm.m_centerUv = sm.m_baseUv[0];
                // Exact capacity: 3 × 64 fan indices plus 15 × 64 × 6 quad indices, 5952 in all.
                List<int> tris = new List<int>(3 * Segments + (Rings - 1) * Segments * 6);
                // Fan of triangles between the centre and the first ring.
                for (int s = 0; s < Segments; s++)
                {
                    int a = 1 + s, b = 1 + (s + 1) % Segments;
                    tris.Add(0); tris.Add(b); tris.Add(a);
                }
                // Each pair of neighbouring rings is joined by quads of two triangles; the modulo
                // wraps the last segment back to the first.
                for (int ring = 0; ring < Rings - 1; ring++)
                {
                    for (int s = 0; s < Segments; s++)
                    {
                        int a = 1 + ring * Segments + s;
                        int b = 1 + ring * Segments + (s + 1) % Segments;
                        int c = a + Segments;
                        int d = b + Segments;
                        tris.Add(a); tris.Add(b); tris.Add(d);
                        tris.Add(a); tris.Add(d); tris.Add(c);
                    }
                }
                Mesh mesh = new Mesh();
                mesh.name = "PortalPeek_Opening";
                // Marked dynamic because Animate rewrites the UVs often.
                mesh.MarkDynamic();
                mesh.vertices = verts;
                mesh.uv = sm.m_uv;
                mesh.colors32 = cols;
                mesh.SetTriangles(tris, 0);
                mesh.RecalculateBounds();
                sm.Mesh = mesh;
                return sm;
            }

            // Moves the texture coordinates: a slow twist about the centre that grows with the
            // radius, plus summed waves of differing wavelengths, amplitudes and directions.
            public void Animate(float time, float strength)
            {
                if (!(bool)Mesh)
                {
                    return;
                }
                float swirl = 0.008f * strength;   // swirl amplitude
                float wave = 0.004f * strength;    // ripple amplitude
                // Swings between ±0.05 × strength radians with a period of about 10.5 s (2π /
                // 0.6).
                float twist = 0.05f * strength * Mathf.Sin(time * 0.6f); // radians at the perimeter
                for (int v = 0; v < m_uv.Length; v++)
                {
                    float r = m_radius[v];
                    float a = m_angle[v];
                    // The swirl is stronger towards the rim.
                    float weight = 0.45f + 0.55f * (r * r);
                    // The rotation grows with the cube of the radius, so the centre never turns
                    // and the rim turns by the full twist.
                    float rot = twist * r * r * r;
                    Vector2 baseUv = m_baseUv[v];
                    Vector2 rel = baseUv - m_centerUv;
                    float c = Mathf.Cos(rot);
                    float s = Mathf.Sin(rot);
                    Vector2 twisted = new Vector2(rel.x * c - rel.y * s, rel.x * s + rel.y * c);
                    float wiggle =
                        Mathf.Sin(time * 1.9f + r * 11f + a * 3f) +
                        0.5f * Mathf.Sin(time * 3.1f - r * 17f + a * 5f);
                    float swish =
                        Mathf.Cos(time * 1.5f + r * 9f - a * 2f) +
                        0.5f * Mathf.Cos(time * 2.7f + r * 15f + a * 4f);
                    float rip =
                        Mathf.Sin(time * 1.3f + baseUv.y * 9f) +
                        0.6f * Mathf.Sin(time * 2.1f - baseUv.y * 14f + baseUv.x * 3f);
                    float tide =
                        0.6f * Mathf.Sin(time * 1.1f + baseUv.x * 8f - baseUv.y * 4f);
                    // Only texture coordinates move; vertex positions stay as built.
                    m_uv[v] = m_centerUv + twisted
                        + new Vector2(wiggle, swish) * (swirl * weight)
                        + new Vector2(rip, tide) * wave;
                }
                Mesh.uv = m_uv;
            }
        }
    }

}
