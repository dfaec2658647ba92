using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;

namespace PortalPeek
{
    /// <summary>One recording, built into meshes and uploaded to the GPU
    /// one step at a time by LoadStep().</summary>
    internal sealed class PeekAsset
    {
        public const int MaxLayers = 4;
        private const int SidesImage = -1;

        public readonly Snapshot Snap;
        public readonly Texture2D[] Frames;

        private Task<MeshData[]> m_meshTask;
        private long m_meshBytes;

        private Task<byte[]> m_read;     // image currently arriving from disk
        private int m_readIndex;
        public Mesh ForwardMesh { get; private set; }
        public Mesh SidesMesh   { get; private set; }
        public Texture2D Sides  { get; private set; }
        /// <summary>Frames uploaded so far, in order from the first.</summary>
        public int Decoded { get; private set; }
        private int m_limit = int.MaxValue;          // frames from here on stay unloaded
        private float m_playStart = -1f;

        public bool Ready => ForwardMesh && Sides && Decoded > 0;
        public bool FullyDecoded => Sides && Decoded >= Mathf.Min(Frames.Length, m_limit);
        public bool Failed { get; private set; }
        private bool m_destroyed;

        public long GpuBytes => m_meshBytes +
            (long)((Sides ? 1 : 0) + Decoded) * Snap.ImageBytes;

        public PeekAsset(Snapshot snap)
        {
            Snap = snap;
            Frames = new Texture2D[snap.FrameCount];
            m_meshTask = Task.Run(() => BuildMeshData(snap));
        }

        // ------------------------------------------------------------ loading

        /// <summary>One upload per call. Returns true if it did work.</summary>
        public bool LoadStep()
        {
            if (m_destroyed || Failed)
            {
                return false;
            }

            // The geometry comes first.
            if (!ForwardMesh)
            {
                if (m_meshTask == null || !m_meshTask.IsCompleted)
                {
                    return false;
                }

                if (m_meshTask.Status != TaskStatus.RanToCompletion)
                {
                    Failed = true;
                    PortalPeekPlugin.Log.LogWarning($"Snapshot {Snap.Key}: mesh build failed: " +
                        m_meshTask.Exception?.GetBaseException().Message);
                    return false;
                }

                MeshData[] m = m_meshTask.Result;
                ForwardMesh = m[0].ToMesh("PortalPeek_Fwd_" + Snap.Key);
                SidesMesh   = m[1].ToMesh("PortalPeek_Sides_" + Snap.Key);
                m_meshBytes = m[0].Bytes + m[1].Bytes;
                m_meshTask = null;
                return true;
            }

            if (!Sides)
            {
                if (!TakeImage(SidesImage, out byte[] sides))
                {
                    return false;
                }
                Sides = sides != null ? Upload(sides, "sides") : null;
                if (!Sides)
                {
                    Failed = true;
                }
                return true;
            }

            if (FullyDecoded)
            {
                return false;
            }
            int index = Decoded;
            if (!TakeImage(index, out byte[] one))
            {
                return false;
            }
            Texture2D t = one != null ? Upload(one, "frame " + index) : null;
            if (!t)
            {
                // A frame that fails to upload ends the animation there.
                m_limit = index;
                if (index == 0)
                {
                    Failed = true;
                }
            }
            else
            {
                Frames[index] = t;
                Decoded++;
            }
            return true;
        }

        /// <summary>Pick up the next image, whatever its origin.
        /// Returns true exactly once per image, with bytes == null if it could not be read.</summary>
        private bool TakeImage(int index, out byte[] bytes)
        {
            bytes = index == SidesImage ? Snap.Sides : Snap.Frames[index];
            if (bytes != null)
            {
                if (index == SidesImage)
                {
                    Snap.Sides = null;
                }
                else
                {
                    Snap.Frames[index] = null;
                }
                return true;
            }

            if (m_read != null && m_readIndex == index)
            {
                if (!m_read.IsCompleted)
                {
                    return false;
                }
                Task<byte[]> r = m_read;
                m_read = null;
                if (r.Status == TaskStatus.RanToCompletion)
                {
                    bytes = r.Result;
                }
                else
                {
                    PortalPeekPlugin.Log.LogWarning($"Snapshot {Snap.Key}: could not read image {index}: " +
                        r.Exception?.GetBaseException().Message);
                }
                return true;                // bytes == null: contained failure
            }

            // Without a file the image can never arrive.
            if (Snap.FilePath == null)
            {
                return true;
            }
            m_readIndex = index;
            m_read = Task.Run(() => Snap.ReadImage(index));
            return false;
        }

        private Texture2D Upload(byte[] bc1, string what)
        {
            int size = Snap.TextureSize;
            if (bc1.Length != Snap.ImageBytes)
            {
                PortalPeekPlugin.Log.LogWarning($"Snapshot {Snap.Key}: {what} has the wrong size.");
                return null;
            }
            Texture2D t = new Texture2D(size, size, TextureFormat.DXT1, Snap.MipCount, false)
            {
                name = "PortalPeek_" + Snap.Key + "_" + what,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 4
            };
            try
            {
                t.LoadRawTextureData(bc1);
                t.Apply(false, true);   // no mipmap rebuild; free the CPU copy
                return t;
            }
            catch (Exception e)
            {
                PortalPeekPlugin.Log.LogWarning($"Snapshot {Snap.Key}: {what} could not be uploaded: {e.Message}");
                UnityEngine.Object.Destroy(t);
                return null;
            }
        }

        /// <summary>Stop uploading: the textures already in place stay, and the
        /// rest of the animation is not loaded.</summary>
        public void Abandon()
        {
            m_limit = Decoded;
        }

        public void Destroy()
        {
            m_destroyed = true;         // an upload in flight must not resurrect it
            foreach (Texture2D t in Frames)
            {
                if (t)
                {
                    UnityEngine.Object.Destroy(t);
                }
            }
            if (Sides)
            {
                UnityEngine.Object.Destroy(Sides);
            }
            if (ForwardMesh)
            {
                UnityEngine.Object.Destroy(ForwardMesh);
            }
            if (SidesMesh)
            {
                UnityEngine.Object.Destroy(SidesMesh);
            }
        }

        // ------------------------------------------------------------- sample

        /// <summary>What the surface should show right now. Returns the number
        /// of textures to use this frame: one, unless the picture animates and
        /// is fully decoded.</summary>
        public int Sample(float now, Texture2D[] tex, float[] weight)
        {
            tex[0] = Frames[0];
            weight[0] = 1f;
            int n = Cfg.Animate.Value && FullyDecoded ? Decoded : 1;
            if (n <= 1)
            {
                m_playStart = -1f;
                return 1;
            }
            if (m_playStart < 0f)
            {
                m_playStart = now;
            }
            float t = now - m_playStart;
            float len = TimeOf(n - 1);
            if (len <= 0f)
            {
                return 1;
            }

            if (Cfg.Loop.Value == LoopMode.Crossfade && n >= 4)
            {
                // The first quarter plays once; after that the clip loops,
                // with its end crossfaded into its start.
                float entry = len * 0.25f;
                float loop = len - entry;

                if (t < entry)
                {
                    return AddAt(t, 1f, n, tex, weight, 0);
                }

                float u = Mathf.Repeat(t, loop);
                if (u < entry)
                {
                    float fade = Mathf.SmoothStep(0f, 1f, u / entry);
                    int k = AddAt(u + loop, 1f - fade, n, tex, weight, 0);
                    return AddAt(u, fade, n, tex, weight, k);
                }
                return AddAt(u, 1f, n, tex, weight, 0);
            }
            return AddAt(Mathf.PingPong(t, len), 1f, n, tex, weight, 0);
        }

        private float TimeOf(int i)
        {
            float[] times = Snap.FrameTimes;
            return i < times.Length ? times[i] : i / Mathf.Max(1f, Snap.Fps);
        }

        /// <summary>Add the two frames around time t, splitting the weight w
        /// between them by how close t is to each.</summary>
        private int AddAt(float t, float w, int n, Texture2D[] tex, float[] weight, int count)
        {
            int i = 0;
            while (i < n - 2 && TimeOf(i + 1) <= t)
            {
                i++;
            }
            float t0 = TimeOf(i), t1 = TimeOf(i + 1);
            float k = t1 > t0 ? Mathf.Clamp01((t - t0) / (t1 - t0)) : 0f;

            count = Add(Frames[i], w * (1f - k), tex, weight, count);
            return Add(Frames[i + 1], w * k, tex, weight, count);
        }

        private static int Add(Texture2D t, float w, Texture2D[] tex, float[] weight, int count)
        {
            if (w <= 0.001f)
            {
                return count;
            }
            for (int i = 0; i < count; i++)
            {
                if (tex[i] == t)
                {
                    weight[i] += w;
                    return count;
                }
            }
            if (count >= MaxLayers)
            {
                return count;                   // cannot happen, but keep the array safe
            }
            tex[count] = t;
            weight[count] = w;
            return count + 1;
        }

        // ----------------------------------------------------------- geometry

        /// <summary>A foreground triangle is dropped where its depths differ
        /// both by this ratio and by this many metres.</summary>
        private const float JumpRatio = 1.25f;
        private const float JumpMeters = 0.5f;

        /// <summary>The background layer sits a little further out than the
        /// foreground one.</summary>
        private const float BackgroundPush = 1.015f;

        private sealed class MeshData
        {
            public Vector3[] Vertices;
            public Vector2[] Uvs;
            public Color32[] Colors;
            public List<int> Triangles;

            public long Bytes => Vertices.Length * 12L * 2 + Triangles.Count * 4L;

            public Mesh ToMesh(string name)
            {
                Mesh m = new Mesh { name = name };
                if (Vertices.Length > 65000)
                {
                    m.indexFormat = IndexFormat.UInt32;
                }
                m.vertices = Vertices;
                m.uv = Uvs;
                m.colors32 = Colors;
                m.SetTriangles(Triangles, 0);
                m.RecalculateBounds();
                m.UploadMeshData(true);         // free the CPU copy
                return m;
            }
        }

        private static MeshData[] BuildMeshData(Snapshot s)
        {
            int res = s.DepthRes;
            int vres = res + 1;
            int facePix = vres * vres;

            float[] near = (float[])s.Depth.Clone();
            float[] far = new float[near.Length];

            // The far depth of each point is the largest depth in its 3x3
            // neighbourhood on the same face.
            for (int f = 0; f < CubeFaces.Count; f++)
            {
                int b = f * facePix;
                for (int v = 0; v <= res; v++)
                {
                    for (int u = 0; u <= res; u++)
                    {
                        float farthest = 0f;
                        for (int dv = -1; dv <= 1; dv++)
                        {
                            for (int du = -1; du <= 1; du++)
                            {
                                int uu = Mathf.Clamp(u + du, 0, res);
                                int vv = Mathf.Clamp(v + dv, 0, res);
                                farthest = Mathf.Max(farthest, s.Depth[b + vv * vres + uu]);
                            }
                        }
                        far[b + v * vres + u] = farthest;
                    }
                }
            }

            // A direction on the edge of a face lies on a neighbouring face
            // too: give all of its points the nearest near depth and the
            // farthest far depth, so the faces meet without a gap.
            Dictionary<long, List<int>> sameRay = new Dictionary<long, List<int>>();
            for (int f = 0; f < CubeFaces.Count; f++)
            {
                for (int v = 0; v <= res; v++)
                {
                    for (int u = 0; u <= res; u++)
                    {
                        if (u != 0 && u != res && v != 0 && v != res)
                        {
                            continue;           // an interior ray is on one face only
                        }
                        Vector3 d = CubeFaces.Dir(f, u * 2f / res - 1f, v * 2f / res - 1f).normalized;
                        long key = Key(Mathf.RoundToInt(d.x * 20000f),
                                       Mathf.RoundToInt(d.y * 20000f),
                                       Mathf.RoundToInt(d.z * 20000f));
                        if (!sameRay.TryGetValue(key, out List<int> idx))
                        {
                            sameRay[key] = idx = new List<int>(3);
                        }
                        idx.Add(f * facePix + v * vres + u);
                    }
                }
            }
            foreach (List<int> idx in sameRay.Values)
            {
                if (idx.Count < 2)
                {
                    continue;
                }
                float nearest = float.MaxValue, farthest = 0f;
                foreach (int i in idx)
                {
                    nearest = Mathf.Min(nearest, near[i]);
                    farthest = Mathf.Max(farthest, far[i]);
                }
                foreach (int i in idx)
                {
                    near[i] = nearest;
                    far[i] = farthest;
                }
            }

            // The forward face on its own, the four side faces together.
            return new[] { BuildGroup(s, near, far, 0, 1), BuildGroup(s, near, far, 1, CubeFaces.Count) };
        }

        private static long Key(int x, int y, int z)
        {
            return (x + 32768L) << 32 | (y + 32768L) << 16 | (z + 32768L);
        }

        /// <summary>Build the geometry for faces [firstFace, endFace).</summary>
        private static MeshData BuildGroup(Snapshot s, float[] near, float[] far, int firstFace, int endFace)
        {
            int res = s.DepthRes;
            int vres = res + 1;
            int facePix = vres * vres;
            int faces = endFace - firstFace;
            int gridVerts = faces * facePix;

            MeshData m = new MeshData
            {
                Vertices = new Vector3[gridVerts * 2],
                Uvs = new Vector2[gridVerts * 2],
                Colors = new Color32[gridVerts * 2],
                Triangles = new List<int>(faces * res * res * 12)
            };
            float tex = s.TextureSize;
            Color32 white = new Color32(255, 255, 255, 255);

            // Each face gets a foreground grid at its near depths and a
            // background grid, pushed out a little, at its far depths; both
            // map onto the face's rectangle inside its gutter.
            for (int face = firstFace; face < endFace; face++)
            {
                Snapshot.FaceRect(s.FaceSize, face, out int ox, out int oy, out int r);
                int gap = Snapshot.Gutter(r);
                float inner = r - 2 * gap;

                int fb = face * facePix;            // base index into far and near
                int gb = (face - firstFace) * facePix;    // base index into the mesh

                for (int v = 0; v <= res; v++)
                {
                    for (int u = 0; u <= res; u++)
                    {
                        float cu = (float)u / res;
                        float cv = (float)v / res;
                        Vector3 dir = CubeFaces.Dir(face, cu * 2f - 1f, cv * 2f - 1f).normalized;
                        int i = fb + v * vres + u;
                        int g = gb + v * vres + u;
                        Vector2 uv = new Vector2((ox + gap + cu * inner) / tex, (oy + gap + cv * inner) / tex);

                        m.Vertices[g] = s.Origin + dir * near[i];
                        m.Vertices[gridVerts + g] = s.Origin + dir * (far[i] * BackgroundPush);

                        m.Uvs[g] = m.Uvs[gridVerts + g] = uv;
                        m.Colors[g] = m.Colors[gridVerts + g] = white;
                    }
                }

                for (int v = 0; v < res; v++)
                {
                    for (int u = 0; u < res; u++)
                    {
                        int i0 = gb + v * vres + u;
                        int i1 = i0 + 1;
                        int i2 = i0 + vres;
                        int i3 = i2 + 1;

                        int j0 = fb + v * vres + u;
                        int j1 = j0 + 1;
                        int j2 = j0 + vres;
                        int j3 = j2 + 1;

                        // A foreground quad may lose either triangle at a depth
                        // jump; the background keeps both.
                        if (!IsJump(near[j0], near[j2], near[j3]))
                        {
                            Tri(m.Triangles, i0, i2, i3, 0);
                        }
                        if (!IsJump(near[j0], near[j3], near[j1]))
                        {
                            Tri(m.Triangles, i0, i3, i1, 0);
                        }
                        Tri(m.Triangles, i0, i2, i3, gridVerts);
                        Tri(m.Triangles, i0, i3, i1, gridVerts);
                    }
                }
            }

            return m;
        }

        private static bool IsJump(float a, float b, float c)
        {
            float lo = Mathf.Min(a, Mathf.Min(b, c));
            float hi = Mathf.Max(a, Mathf.Max(b, c));
            return hi > lo * JumpRatio && hi - lo > JumpMeters;
        }

        private static void Tri(List<int> tris, int a, int b, int c, int offset)
        {
            tris.Add(a + offset);
            tris.Add(b + offset);
            tris.Add(c + offset);
        }
    }
}
