using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using HarmonyLib;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace PortalPeek;

/// <summary>
/// Decides WHEN a portal is captured and performs the capture: a depth grid around
/// the portal, the side views, and a short sequence of forward frames, all encoded
/// and handed to the library as one snapshot.
///
/// Cameras are copied into a fresh rig object and rendered manually.
/// </summary>
internal static class PeekCapturer
{
    private static bool s_busy;
    private static int s_session;
    private static PeekPortal s_capturing;
    private static PeekPortal s_departing;

    // --- first sighting of a portal ---

    private static readonly Dictionary<string, float> s_lastCheck = new();

    // Time each portal has stayed continuously in range (keyed by instance id).
    // A portal counts only once it has been there for the settle time, so a
    // casual pass through the radius never tips over into a capture.
    private static readonly Dictionary<int, InRange> s_inRange = new();
    private static readonly HashSet<int> s_seen = new();
    private static readonly List<int> s_gone = new();

    private sealed class InRange
    {
        public float Since;       // when the player entered; reset while the area is not ready
        public string Key;
    }

    private const float CheckCooldown = 60f;   // a portal is re-checked at most this often
    private const float RetryAfterCancel = 10f;

    public static void Abort()
    {
        // Bumping the session makes any running capture fail StillValid at its next step. It also
        // stops that capture from clearing the busy state in its finally.
        s_session++;
        s_busy = false;
        s_capturing = null;
        s_departing = null;
        s_inRange.Clear();
        s_lastCheck.Clear();
    }

    // ---- departure capture ----
    //
    // Capturing at the moment the local player starts their OWN teleport, while the
    // portal and everything around it are still in place.

    /// <summary>Called when the local player starts teleporting through this portal.</summary>
    public static void OnDeparting(PeekPortal portal)
    {
        s_departing = portal;
        s_departTried = false;
        TryDepartureCapture();
    }

    private static bool s_departTried;

    private static void TryDepartureCapture()
    {
        // One attempt per departure. OnDeparting resets the flag, and Update calls this every
        // frame while the player teleports. A departure blocked by a capture of another portal is
        // therefore tried again once that capture ends.
        if (s_departTried || !s_departing) return;

        if (s_busy)
        {
            // A capture of this very portal is already running; nothing more to do.
            if (s_capturing == s_departing) s_departTried = true;
            return;
        }

        s_departTried = true;
        var p = s_departing;
        if (!Cfg.Enabled.Value || !Cfg.CaptureEnabled.Value) return;
        if (!p || !ZNetScene.instance || !PeekLibrary.Ready) return;
        if (!p.IsConnected) return;

        if (!ZNetScene.instance.IsAreaReady(p.transform.position)) return;

        var key = PortalKey.For(p.Zdo);
        // NeedsCaptureNow is asked here instead of applying the settle time and cooldown that
        // Update uses.
        if (key == null || !PeekLibrary.NeedsCaptureNow(key)) return;

        s_lastCheck[key] = Time.time;
        Runner.Instance.StartCoroutine(Capture(p, key, false));
    }

    /// <summary>True while the local player is teleporting through THIS portal; the
    /// capture then does not pause between steps.</summary>
    private static bool Rushing(PeekPortal portal)
    {
        var local = Player.m_localPlayer;
        return portal && s_departing == portal && local && local.IsTeleporting();
    }

    public static void Update()
    {
        if (!Cfg.Enabled.Value || !Cfg.CaptureEnabled.Value) return;
        if (!ZNetScene.instance || !PeekLibrary.Ready) return;

        var player = Player.m_localPlayer;
        if (!player || player.IsDead() || player.IsTeleporting())
        {
            s_inRange.Clear();
            // While the player teleports, keep retrying the departure capture. Death or no player
            // ends the departure.
            if (player && player.IsTeleporting()) { TryDepartureCapture(); return; }
            s_departing = null;
            return;
        }
        // The departure ends as soon as the player stands normally again.
        s_departing = null;

        float now = Time.time;
        float settle = Cfg.SettleSeconds.Value;
        float radiusSq = Sq(Cfg.CaptureRadius.Value);
        var pos = player.transform.position;

        PeekPortal found = null;
        string foundKey = null;
        float bestDist = float.MaxValue;

        s_seen.Clear();
        foreach (var p in PeekPortal.All)
        {
            if (!p || !p.IsConnected) continue;
            float d = (p.CaptureOriginWorld - pos).sqrMagnitude;
            if (d >= radiusSq) continue;

            int id = p.GetInstanceID();
            s_seen.Add(id);
            if (!s_inRange.TryGetValue(id, out var track))
            {
                // A portal newly in range only starts its settle timer this frame and is
                // considered from the next one on.
                var newKey = PortalKey.For(p.Zdo);
                if (newKey == null) continue;
                track = new InRange { Since = now, Key = newKey };
                s_inRange[id] = track;
                continue;
            }

            // While the area around the portal is still being set up, restart the
            // settle time instead of counting across the gap.
            if (!ZNetScene.instance.IsAreaReady(p.transform.position)) { track.Since = now; continue; }
            // s_seen already holds the id, so the track survives the busy period.
            if (s_busy) continue;                    // the track is preserved; keep going afterwards
            if (now - track.Since < settle) continue;   // only just arrived

            // A portal no nearer than the current pick is skipped before the library is asked.
            if (d >= bestDist) continue;
            var key = track.Key;
            if (s_lastCheck.TryGetValue(key, out var last) && now - last < CheckCooldown) continue;

            if (!PeekLibrary.NeedsCapture(key, false))
            {
                // While the library is still loading this portal, ask again next time.
                if (!PeekLibrary.IsLoading(key)) s_lastCheck[key] = now;
                continue;
            }

            found = p;
            foundKey = key;
            bestDist = d;
        }

        // forget anything that left the area so the dictionary never holds dead entries
        s_gone.Clear();
        // Removal happens after the loop because the dictionary cannot change while its keys are
        // enumerated.
        foreach (int id in s_inRange.Keys) if (!s_seen.Contains(id)) s_gone.Add(id);
        foreach (int id in s_gone) s_inRange.Remove(id);

        if (!found) return;

        s_lastCheck[foundKey] = now;
        Runner.Instance.StartCoroutine(Capture(found, foundKey, false));
    }

    /// <summary>Capture the nearest connected portal right now, without waiting.</summary>
    public static void ForceNearest()
    {
        var player = Player.m_localPlayer;
        if (!player) return;
        if (!Cfg.Enabled.Value) return;
        if (!PeekLibrary.Ready) return;
        if (s_busy) { Notify("Portal Peek: already capturing"); return; }

        var portal = Nearest(player.transform.position, ManualRange);
        if (!portal) { Notify("Portal Peek: no connected portal nearby"); return; }
        var key = PortalKey.For(portal.Zdo);
        if (key == null) return;

        s_lastCheck[key] = Time.time;
        Runner.Instance.StartCoroutine(Capture(portal, key, true));
    }

    private const float ManualRange = 25f;
    private const float LeaveMargin = 10f;   // metres past the capture range before a capture is cancelled

    private static void Notify(string text)
    {
        var p = Player.m_localPlayer;
        if (p) p.Message(MessageHud.MessageType.TopLeft, text);
    }

    private static PeekPortal Nearest(Vector3 pos, float radius)
    {
        PeekPortal best = null;
        // Starting from the squared radius means only portals strictly inside it are returned.
        float bestD = radius * radius;
        foreach (var p in PeekPortal.All)
        {
            if (!p || !p.IsConnected) continue;
            float d = (p.CaptureOriginWorld - pos).sqrMagnitude;
            if (d < bestD) { bestD = d; best = p; }
        }
        return best;
    }

    // ---- capture ----

    static bool StillValid(int session, PeekPortal portal, Vector3 origin, out string why)
    {
        why = null;
        // New session = the player left the world; nothing captured since then is usable.
        if (session != s_session) why = "left the world";
        else if (!ZNet.instance || !ZNetScene.instance) why = "disconnected";
        else if (!portal) why = "portal unloaded";
        else
        {
            // The leave limit is max(CaptureRadius, ManualRange) + LeaveMargin from the capture
            // origin. A 20 m radius gives max(20, 25) + 10 = 35 m.
            var local = Player.m_localPlayer;
            if (!local) why = "no local player";
            else if (local.IsDead()) why = "player died";
            // Teleporting through the portal being captured is fine; any other teleport cancels.
            else if (local.IsTeleporting() && s_departing != portal) why = "player teleported";
            else if ((local.transform.position - origin).sqrMagnitude
                     > Sq(Mathf.Max(Cfg.CaptureRadius.Value, ManualRange) + LeaveMargin))
                why = "player left the area";
            else if (!ZoneSystem.instance || !ZoneSystem.instance.IsZoneLoaded(origin)) why = "area unloading";
        }
        return why == null;
    }

    static float Sq(float v) => v * v;

    static IEnumerator Capture(PeekPortal portal, string key, bool manual)
    {
        int session = s_session;
        s_busy = true;
        s_capturing = portal;

        GameObject rig = null;
        DepthRig depthRig = null;
        var hidden = new List<Renderer>();

        if (manual) Notify("Portal Peek: capturing portal view...");
        PortalPeekPlugin.Log.LogInfo($"Capturing portal {key}...");

        // Read the settings ONCE, now, so a change halfway through cannot mix two
        // captures' parameters into one snapshot.
        int faceSize = Cfg.FaceSize;
        int depthRes = Cfg.DepthResolution;
        int frameCount = Cfg.Frames;
        float fps = Cfg.FramesPerSecond.Value;
        float maxDepth = Cfg.MaxDepth.Value;
        Vector3 originLocal = Cfg.CaptureOrigin;

        try
        {
            var gc = GameCamera.instance;
            var mainCam = PeekPortal.MainCamera();
            if (!gc || !mainCam || !portal) yield break;
            var skyCam = gc.m_skyCamera;

            var pt = portal.transform;
            // Anchored to the PORTAL and its own local offset, not the player.
            var origin = pt.TransformPoint(originLocal);
            var rot = pt.rotation;

            // Checked before the rig is created, so a request that is no longer valid creates
            // nothing.
            if (!StillValid(session, portal, origin, out var why))
            {
                PortalPeekPlugin.Log.LogInfo($"Capture of {key} skipped ({why}).");
                yield break;
            }

            rig = new GameObject("PortalPeek_CaptureRig");
            // The rig stays inactive while the copies are built, so no copy is active before its
            // enabled flag is cleared.
            rig.SetActive(false);
            var skyCopy = skyCam ? CopyCamera(skyCam, rig.transform, "Sky") : null;
            var mainCopy = CopyCamera(mainCam, rig.transform, "Main");
            rig.SetActive(true);

            int side = depthRes + 1;
            var depth = new float[CubeFaces.Count * side * side];
            // Cells start at maxDepth, so a direction neither pass hits reads as far. Both passes
            // only ever lower a cell.
            for (int i = 0; i < depth.Length; i++) depth[i] = maxDepth;

            // Primary path: per-pixel depth from a GPU re-render of each face.
            depthRig = DepthRig.Create(mainCam, rig.transform, depthRes, maxDepth, depth);
            if (depthRig != null)
            {
                for (int f = 0; f < CubeFaces.Count; f++)
                {
                    if (!StillValid(session, portal, origin, out var depthWhy))
                    { Cancelled(key, depthWhy); yield break; }
                    // Things are hidden only around each render and shown again before the yield,
                    // so players and the portal never vanish from the live view between steps.
                    HideForCapture(portal, hidden);
                    try { depthRig.Face(origin, rot, f); }
                    finally { Unhide(hidden); }
                    if (!Rushing(portal)) yield return null;
                }
                // Done waits for the readback callbacks. The 5 s limit keeps a lost readback from
                // stalling the capture; cells it never fills are left to the raycasts.
                float waitUntil = Time.time + 5f;
                while (!depthRig.Done && Time.time < waitUntil) yield return null;
            }

            // Raycasts over every face, spread over several frames; the nearer of
            // the two results wins.
            int rowsPerSlice = Mathf.Max(1, RaysPerFrame / side);
            // Slices are sized from RaysPerFrame. For example, depthRes 32 gives side 33 and 36
            // rows per slice, so a whole face in one frame. Side 65 gives 18 rows, so four frames
            // per face.
            for (int f = 0; f < CubeFaces.Count; f++)
            for (int row = 0; row < side; row += rowsPerSlice)
            {
                if (!StillValid(session, portal, origin, out var rayWhy))
                { Cancelled(key, rayWhy); yield break; }
                RaycastRows(origin, rot, pt, f, row, Mathf.Min(side, row + rowsPerSlice), depthRes, maxDepth, depth);
                if (!Rushing(portal)) yield return null;
            }

            depthRig?.Dispose();
            depthRig = null;

            // The side faces render into ONE texture at fixed rects.
            int size = Snapshot.TextureSizeFor(faceSize);
            var sides = new FrameJob { Pixels = new byte[size * size * 4], Faces = 4 };
            // Face 0 is the forward view, rendered again for every frame below. The other faces go
            // once into this single texture.
            for (int f = 1; f < CubeFaces.Count; f++)
            {
                if (!StillValid(session, portal, origin, out var sideWhy))
                { Cancelled(key, sideWhy); yield break; }
                HideForCapture(portal, hidden);
                try { RenderFace(sides, f, mainCopy, skyCopy, mainCam, skyCam, origin, rot, faceSize, size); }
                finally { Unhide(hidden); }
                if (!Rushing(portal)) yield return null;
            }

            var jobs = new List<FrameJob>();

            float start = Time.time;
            bool cutShort = false;
            // Frame f is due at start + f / fps. At 10 fps, frame 3 is due 0.3 s after start.
            for (int f = 0; f < frameCount; f++)
            {
                // Frames are scheduled against the capture start, so a slow frame
                // does not push every later one back.
                while (Time.time < start + f / fps) yield return null;
                if (!StillValid(session, portal, origin, out var frameWhy))
                {
                    // With no frames yet, or once the world or connection is gone, nothing is
                    // worth keeping.
                    if (jobs.Count == 0 || session != s_session || ZNet.instance == null)
                    { Cancelled(key, frameWhy); yield break; }

                    // Keep the frames already captured and stop.
                    PortalPeekPlugin.Log.LogInfo($"Capture of {key} cut short ({frameWhy}), keeping {jobs.Count} frame(s).");
                    cutShort = true;
                    break;
                }

                // Reclaim pixel buffers whose readback AND encode have both completed.
                Reclaim(jobs);
                PumpEncodes(jobs, sides, size);

                var job = new FrameJob { Pixels = Rent(size * size * 4), Faces = 1, Time = Time.time - start };
                jobs.Add(job);

                HideForCapture(portal, hidden);
                try
                {
                    RenderFace(job, 0, mainCopy, skyCopy, mainCam, skyCam, origin, rot, faceSize, size);
                }
                finally { Unhide(hidden); }
                // This yields even while rushing, so consecutive frames come from different game
                // frames.
                yield return null;
            }

            // Wait for the last frames' readbacks and encodes before anything frees a
            // pixel buffer or a camera the callbacks write into.
            float deadline = Time.time + CheckCooldown;
            // The cooldown doubles as a time limit here. Encodes still unfinished when it runs out
            // are treated as unusable below.
            while (Time.time < deadline)
            {
                PumpEncodes(jobs, sides, size);
                bool done = sides.Failed || (sides.Encode != null && sides.Encode.IsCompleted);
                foreach (var j in jobs) if (!j.Failed && !(j.Encode != null && j.Encode.IsCompleted)) { done = false; break; }
                if (done) break;
                if (session != s_session || !ZNet.instance) yield break;
                yield return null;
            }
            if (session != s_session || !ZNet.instance) yield break;

            if (sides.Failed || sides.Encode == null || sides.Encode.Status != TaskStatus.RanToCompletion)
            { PortalPeekPlugin.Log.LogWarning($"Capture of {key}: side views could not be captured."); yield break; }

            var snap = new Snapshot
            {
                Key = key,
                Version = DateTime.UtcNow.Ticks,
                Origin = originLocal,
                FaceSize = faceSize,
                DepthRes = depthRes,
                Fps = fps,
                DayFraction = EnvMan.instance ? EnvMan.instance.GetDayFraction() : 0f,
                MaxDepth = maxDepth,
                Depth = depth,
                Sides = sides.Encode.Result,
            };

            // Use the frames captured up to the first one that failed.
            var feed = new List<byte[]>();
            var times = new List<float>();
            foreach (var j in jobs)
            {
                // Stopping at the first unusable frame keeps the feed and its times contiguous and
                // in order.
                if (j.Failed || j.Encode == null || j.Encode.Status != TaskStatus.RanToCompletion) break;
                feed.Add(j.Encode.Result);
                times.Add(j.Time);
            }
            snap.Frames = feed.ToArray();
            snap.FrameTimes = times.ToArray();
            if (snap.FrameCount == 0) { PortalPeekPlugin.Log.LogWarning($"Capture of {key} produced no frames."); yield break; }
            // A short sequence is submitted with PeekLibrary.StaleVersion() instead of the current
            // ticks.
            if (cutShort || snap.FrameCount < frameCount) snap.Version = PeekLibrary.StaleVersion();

            PeekLibrary.Submit(snap);
            if (manual) Notify("Portal Peek: portal view captured");
            PortalPeekPlugin.Log.LogInfo($"Captured {key}: {snap.FrameCount} frame(s) at {Snapshot.TextureSizeFor(faceSize)} px.");
        }
        // Always restore hidden renderers and lights and remove the capture cameras,
        // however the capture ended.
        finally
        {
            Unhide(hidden);
            depthRig?.Dispose();
            if (rig) Object.Destroy(rig);
            // Pooled pixel buffers are not kept between captures.
            s_pixelPool.Clear();
            // Only the coroutine whose session is still current clears the busy state. After
            // Abort, a newer capture may already own s_busy and s_capturing, and this finally must
            // not reset them.
            if (session == s_session) { s_busy = false; s_capturing = null; }
        }
    }

    private sealed class FrameJob
    {
        public byte[] Pixels;
        public int Faces;
        public int FacesDone;
        public int Returned;
        public bool Failed;
        public float Time;      // seconds from capture start
        public Task<byte[]> Encode;
    }

    private const int MaxEncoders = 2;

    static bool Running(FrameJob j) => j != null && j.Encode != null && !j.Encode.IsCompleted;

    static bool StartEncode(FrameJob j, int size)
    {
        // Encoding starts only once every face has been copied in. A failed job, or one already
        // encoding, is left alone.
        if (j == null || j.Encode != null || j.Failed || j.Pixels == null || j.FacesDone < j.Faces) return false;
        // The task holds its own reference to the array rather than reading the field.
        var pixels = j.Pixels;
        j.Encode = Task.Run(() => Bc1.Encode(pixels, size));
        return true;
    }

    static byte[] Rent(int size)
    {
        // Pooled buffers of another length are dropped rather than kept.
        while (s_pixelPool.Count > 0)
        {
            var b = s_pixelPool.Pop();
            if (b.Length == size) return b;
        }
        return new byte[size];
    }

    static void Reclaim(List<FrameJob> jobs)
    {
        foreach (var j in jobs)
        {
            if (j.Pixels == null || j.Returned < j.Faces) continue;
            // A buffer goes back to the pool only in two cases. Either every readback callback has
            // returned and its encode has finished, or the job failed before an encode started.
            // Otherwise a late callback or encoder could touch a buffer already rented to another
            // frame.
            if (j.Encode == null ? !j.Failed : !j.Encode.IsCompleted) continue;
            s_pixelPool.Push(j.Pixels);
            j.Pixels = null;
        }
    }

    static void Cancelled(string key, string why)
    {
        // With a 60 s cooldown and a 10 s retry, the stored time lies 50 s in the past, so the
        // portal is eligible again 10 s later.
        PortalPeekPlugin.Log.LogInfo($"Capture of {key} cancelled ({why}).");
        // Retry on a shortened cadence rather than leaving this portal without
        // a peek for the whole cooldown.
        s_lastCheck[key] = Time.time - CheckCooldown + RetryAfterCancel;
    }

    static void PumpEncodes(List<FrameJob> jobs, FrameJob sides, int size)
    {
        // At most two encodes in flight at once, so the encoder cannot fall
        // unboundedly behind the capture.
        int running = Running(sides) ? 1 : 0;
        foreach (var j in jobs) if (Running(j)) running++;
        // The side views get the first free encoder slot.
        if (running < MaxEncoders && StartEncode(sides, size)) running++;
        foreach (var j in jobs)
        {
            if (running >= MaxEncoders) break;
            if (StartEncode(j, size)) running++;
        }
    }


    static Camera CopyCamera(Camera source, Transform parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        var cam = go.AddComponent<Camera>();
        cam.CopyFrom(source);
        // Manual Render() only; a copy that also renders itself each frame would
        // show up in the live world at its capture pose.
        cam.enabled = false;
        cam.depthTextureMode = source.depthTextureMode;
        cam.allowMSAA = false;
        cam.aspect = 1f;
        cam.rect = new Rect(0f, 0f, 1f, 1f);
        cam.targetTexture = null;
        return cam;
    }

    static void RenderFace(FrameJob job, int face, Camera mainCam, Camera skyCam,
        Camera mainSrc, Camera skySrc, Vector3 origin, Quaternion rot, int faceSize, int width)
    {
        // Every face renders into its own temporary texture and is copied into the
        // job's shared pixel buffer at this face's fixed rect.
        Snapshot.FaceRect(faceSize, face, out int fx, out int fy, out int fs);

        var dir = rot * CubeFaces.Rotation(face);
        float fov = Snapshot.FaceFov(fs);

        var tex = RenderTexture.GetTemporary(fs, fs, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
        var prev = RenderTexture.active;
        RenderTexture.active = tex;
        // A temporary texture may come back with old contents, so it is cleared before the sky and
        // main passes draw into it.
        GL.Clear(true, true, Color.black);
        RenderTexture.active = prev;

        if (skyCam)
        {
            // Clouds and sky gradient live on a separate sky camera; keep its pose
            // relative to the main camera.
            var rel = Quaternion.Inverse(mainSrc.transform.rotation);
            // The sky camera's offset and rotation relative to the live main camera are reapplied
            // around the face direction. This keeps the sky placed as it is in normal play.
            var relSky = rel * (skySrc.transform.position - mainSrc.transform.position);
            skyCam.transform.SetPositionAndRotation(origin + dir * relSky, dir * (rel * skySrc.transform.rotation));
            skyCam.fieldOfView = fov;
            skyCam.aspect = 1f;
            skyCam.targetTexture = tex;
            skyCam.Render();
            skyCam.targetTexture = null;
        }

        mainCam.transform.SetPositionAndRotation(origin, dir);
        mainCam.fieldOfView = fov;
        mainCam.aspect = 1f;
        mainCam.nearClipPlane = 0.05f;
        mainCam.targetTexture = tex;
        mainCam.Render();
        mainCam.targetTexture = null;

        AsyncGPUReadback.Request(tex, 0, TextureFormat.RGBA32, (AsyncGPUReadbackRequest req) =>
        {
            RenderTexture.ReleaseTemporary(tex);
            // Counted before any early return, so Reclaim sees every callback, failed or not.
            job.Returned++;
            if (req.hasError) job.Failed = true;
            if (job.Failed || job.Pixels == null) return;   // the capture was abandoned either way; nobody reads them
            var data = req.GetData<byte>(0);
            if (data.Length < fs * fs * 4) { job.Failed = true; return; }
            int row = fs * 4;
            // Each face row lands at the face's rect in the shared buffer. Width is the full
            // texture width, so the destination byte offset is ((fy + yy) * width + fx) * 4.
            for (int yy = 0; yy < fs; yy++)
                NativeArray<byte>.Copy(data, yy * row, job.Pixels, ((fy + yy) * width + fx) * 4, row);
            job.FacesDone++;
        });
    }

    // ---- depth ----

    const int RaysPerFrame = 1200;   // raycast budget per frame
    private const int RayBuffer = 32;

    static readonly RaycastHit[] s_hits = new RaycastHit[RayBuffer];
    static readonly AccessTools.FieldRef<Player, GameObject> s_placementGhost = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
    static readonly Stack<byte[]> s_pixelPool = new();
    private static readonly List<Light> s_hiddenLights = new();

    /// <param name="rowStart">inclusive</param>
    /// <param name="rowEnd">exclusive</param>
    static void RaycastRows(Vector3 origin, Quaternion rot, Transform portal, int f,
        int rowStart, int rowEnd, int n, float maxDepth, float[] depth)
    {
        int side = n + 1;
        int grid = side * side;

        int baseMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
        float waterLevel = ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : 30f;

        for (int r = rowStart; r < rowEnd; r++)
        {
            for (int i = 0; i <= n; i++)
            {
                int k = f * grid + r * side + i;
                var local = CubeFaces.Dir(f, i * 2f / n - 1f, r * 2f / n - 1f).normalized;
                var dir = rot * local;

                // The ray searches only up to the current cell value, which is the GPU result or
                // maxDepth, so it can only shorten it. NearestHit returns float.MaxValue when
                // nothing counts, and the Min discards that.
                float best = Mathf.Min(depth[k], NearestHit(origin, dir, depth[k], baseMask, portal));

                // The water plane is not a collider; intersect it analytically when
                // the portal stands above water.
                if (origin.y > waterLevel && dir.y < -1e-4f)
                    best = Mathf.Min(best, (origin.y - waterLevel) / -dir.y);

                // For example, an origin 2 m above the water with dir.y of -0.5 meets the water
                // plane at 4 m. The clamp keeps a hit right at the origin at a small positive
                // distance.
                float dist = Mathf.Clamp(best, 0.15f, maxDepth);
                depth[k] = dist;
            }
        }
    }

    /// <summary>Nearest hit that is not part of the portal itself.</summary>
    static float NearestHit(Vector3 origin, Vector3 dir, float maxDist, int mask, Transform ignore)
    {
        // Hits come back unordered and capped at RayBuffer, so the nearest is searched for.
        // Colliders under the portal are skipped.
        int n = Physics.RaycastNonAlloc(origin, dir, s_hits, maxDist, mask, QueryTriggerInteraction.Ignore);
        float best = float.MaxValue;
        for (int i = 0; i < n; i++)
        {
            var h = s_hits[i];
            if (h.distance >= best || !h.collider) continue;
            if (ignore && h.collider.transform.IsChildOf(ignore)) continue;
            best = h.distance;
        }
        return best;
    }

    // ---- hiding for the capture ----
    //
    // Hide the portal, every player and the local build ghost for the duration of
    // a capture, and switch off the lights the players carry.

    static void HideForCapture(PeekPortal portal, List<Renderer> hidden)
    {
        PeekPortal.SetCaptureMode(true);
        if (portal) Hide(portal.gameObject, hidden);

        foreach (var other in Player.GetAllPlayers())
        {
            if (!other) continue;
            Hide(other.gameObject, hidden);

            // The captured view must not carry the players' torches.
            foreach (var light in other.GetComponentsInChildren<Light>())
            {
                // Only lights that were on are recorded, so Unhide never switches on a light that
                // was off.
                if (!light.enabled) continue;
                light.enabled = false;
                s_hiddenLights.Add(light);
            }
        }

        // The build tool's ghost model follows the player but is not one of their
        // renderers, so it would otherwise show up in the capture.
        var lp = Player.m_localPlayer;
        var ghost = lp ? s_placementGhost.Invoke(lp) : null;
        if (ghost) Hide(ghost, hidden);
    }

    static void Hide(GameObject root, List<Renderer> hidden)
    {
        foreach (var r in root.GetComponentsInChildren<Renderer>())
        {
            if (r.forceRenderingOff) continue;   // someone else already hid it - leave it that way
            r.forceRenderingOff = true;
            hidden.Add(r);
        }
    }

    static void Unhide(List<Renderer> hidden)
    {
        foreach (var r in hidden) if (r) r.forceRenderingOff = false;
        hidden.Clear();
        foreach (var l in s_hiddenLights) if (l) l.enabled = true;
        s_hiddenLights.Clear();
        PeekPortal.SetCaptureMode(false);
    }

    /// <summary>One-face depth re-render on the GPU with a depth shader, leaving out
    /// characters, effects, water and UI.</summary>
    sealed class DepthRig
    {
        Camera m_cam;
        Shader m_shader;
        int m_n;
        float m_maxDepth;
        float[] m_depth;
        int m_requested;
        int m_returned;

        public bool Done { get { return m_returned >= m_requested; } }

        public static DepthRig Create(Camera main, Transform parent, int n, float maxDepth, float[] depth)
        {
            var shader = Shaders.Depth;
            if (!shader) return null;

            var go = new GameObject("Depth");
            go.transform.SetParent(parent, false);
            var cam = go.AddComponent<Camera>();
            cam.CopyFrom(main);
            cam.enabled = false;
            cam.renderingPath = RenderingPath.Forward;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.5f, 0.5f, 1f, 1f);
            cam.allowHDR = false;
            cam.allowMSAA = false;
            cam.depthTextureMode = DepthTextureMode.None;
            // Characters and their effects are dynamic and never geometry anyone
            // walks through; water and UI are left out too.
            cam.cullingMask = main.cullingMask & ~LayerMask.GetMask(
                "character", "character_net", "character_ghost",
                "character_noenv", "character_trigger", "hitbox",
                "ghost", "effect", "smoke", "Water", "WaterVolume", "UI", "viewblock");
            cam.nearClipPlane = 0.05f;
            cam.farClipPlane = maxDepth;
            // For the field of view set below, n = 32 gives atan(33/32) of about 45.9 degrees, so
            // about 91.8 degrees in all.
            cam.aspect = 1f;
            // Samples sit on an (n+1) grid spanning the face, so widen the field of
            // view to put the outer samples on the face edges.
            cam.fieldOfView = 2f * Mathf.Atan((n + 1f) / n) * Mathf.Rad2Deg;

            return new DepthRig { m_cam = cam, m_shader = shader, m_n = n, m_maxDepth = maxDepth, m_depth = depth };
        }

        public void Face(Vector3 origin, Quaternion rot, int f)
        {
            int n = m_n, side = n + 1;
            var tex = RenderTexture.GetTemporary(side, side, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            try
            {
                m_cam.targetTexture = tex;
                m_cam.transform.SetPositionAndRotation(origin, rot * CubeFaces.Rotation(f));
                m_cam.RenderWithShader(m_shader, "RenderType");
            }
            catch (Exception e)
            {
                // One failing face falls back to the raycasts.
                PortalPeekPlugin.Log.LogWarning($"GPU depth pass failed for a face, using raycasts there: {e.Message}");
                // Released here because no readback will be requested for this texture.
                RenderTexture.ReleaseTemporary(tex);
                return;
            }
            finally
            {
                if (m_cam) m_cam.targetTexture = null;
            }
            // Counted only after the render succeeded, so a face that threw never holds Done
            // false.
            m_requested++;
            AsyncGPUReadback.Request(tex, 0, TextureFormat.RGBA32, req =>
            {
                // Released first, so the texture goes back even when the data is unusable.
                RenderTexture.ReleaseTemporary(tex);
                m_returned++;
                if (req.hasError) return;
                var data = req.GetData<byte>(0);
                if (data.Length < side * side * 4) return;
                int cells = side * side;
                for (int y = 0; y < side; y++)
                for (int x = 0; x < side; x++)
                {
                    int p = (y * side + x) * 4;
                    // Linear depth as a fraction of the far plane, split over two channels.
                    float v = data[p + 2] / 255f + data[p + 3] / 65025f;
                    if (v >= 0.995f) continue;   // nothing was drawn here
                    // The length of the unnormalized face direction turns the planar depth into
                    // distance along the sample's ray. That is the same measure the raycasts
                    // produce along the normalized direction.
                    float rayScale = CubeFaces.Dir(f, x * 2f / n - 1f, y * 2f / n - 1f).magnitude;
                    // Same layout as the raycast grid (face, then row, then column), so both
                    // passes write the same cell for a sample.
                    int k = f * cells + y * side + x;
                    m_depth[k] = Mathf.Min(m_depth[k], v * m_maxDepth * rayScale);
                }
            });
        }

        public void Dispose()
        {
            if (m_cam) Object.Destroy(m_cam.gameObject);
            m_cam = null;
        }
    }
}
