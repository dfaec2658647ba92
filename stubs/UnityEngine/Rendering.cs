// Stand-in for Unity's cameras, renderers, meshes, materials, textures, lights, physics and
// GPU readback: only the members Portal Peek calls. Nothing is drawn: a camera's render and
// a clear fill the target texture with one colour, and a readback hands those RGBA32 pixels
// to its callback at the end of the frame. A raycast hits nothing.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4, DXT1 = 10 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum RenderingPath { Forward = 1 }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum DepthTextureMode { None = 0, Depth = 1 }
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public class UnityException : System.Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public sealed class Camera : Behaviour
    {
        // The host's screen, for WorldToScreenPoint.
        private const float ScreenWidth = 1920f, ScreenHeight = 1080f;

        public static Camera current { get; internal set; }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float aspect { get; set; } = ScreenWidth / ScreenHeight;
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public int cullingMask { get; set; } = -1;
        public DepthTextureMode depthTextureMode { get; set; }
        public RenderingPath renderingPath { get; set; } = RenderingPath.Forward;
        public bool allowHDR { get; set; }
        public bool allowMSAA { get; set; }
        public RenderTexture targetTexture { get; set; }

        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
            aspect = other.aspect;
            rect = other.rect;
            backgroundColor = other.backgroundColor;
            clearFlags = other.clearFlags;
            cullingMask = other.cullingMask;
            depthTextureMode = other.depthTextureMode;
            renderingPath = other.renderingPath;
            allowHDR = other.allowHDR;
            allowMSAA = other.allowMSAA;
            targetTexture = other.targetTexture;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }

        /// <summary>
        /// Fills with backgroundColor whatever clearFlags or cullingMask say, and does nothing
        /// without a targetTexture, where Unity would draw the scene to the screen.
        /// </summary>
        public void Render() => targetTexture?.Fill(backgroundColor);

        public void RenderWithShader(Shader shader, string replacementTag) => Render();

        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            // Unity maps into the camera's pixel rect, which is the target texture's size when one
            // is set, while this ignores both rect and targetTexture.
            Vector3 v = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector3((v.x / (v.z * tan * aspect) + 1f) * 0.5f * ScreenWidth,
                (v.y / (v.z * tan) + 1f) * 0.5f * ScreenHeight, v.z);
        }
    }

    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            if (clearColor)
            {
                RenderTexture.active?.Fill(backgroundColor);
            }
        }
    }

    public static class Graphics
    {
        public static void ExecuteCommandBuffer(CommandBuffer buffer) => buffer.Run();
    }

    public static class RenderSettings
    {
        /// <summary>
        /// These are fixed, read-only values here, with fog off; in Unity these settings can be set
        /// and come from the scene.
        /// </summary>
        public static bool fog { get; }
        public static FogMode fogMode { get; } = FogMode.ExponentialSquared;
        public static float fogStartDistance { get; }
        public static float fogEndDistance { get; } = 300f;
        public static float fogDensity { get; } = 0.01f;
        public static Color fogColor { get; } = new Color(0.5f, 0.5f, 0.5f, 1f);
    }

    public sealed class Shader : Object
    {
        private static readonly string[] s_builtIn = { "Sprites/Default", "Hidden/Internal-DepthNormalsTexture" };
        private static readonly Dictionary<string, Shader> s_loaded = new Dictionary<string, Shader>();

        public bool isSupported => true;

        public static Shader Find(string name)
        {
            // Any other name gives null here, while Unity finds every shader included in the
            // build.
            if (Array.IndexOf(s_builtIn, name) < 0)
            {
                return null;
            }
            if (!s_loaded.TryGetValue(name, out Shader s) || !s)
            {
                s_loaded[name] = s = new Shader { name = name };
            }
            return s;
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.LiveOfType<T>().ToArray();
    }

    public sealed class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            color = source.color;
            renderQueue = source.renderQueue;
            mainTexture = source.mainTexture;
        }

        public Shader shader { get; }
        public Color color { get; set; } = Color.white;
        public int renderQueue { get; set; } = 2000;
        public Texture mainTexture { get; set; }
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

        public void SetVector(string name, Vector4 value) => m_values[name] = value;
        public void SetColor(string name, Color value) => m_values[name] = value;
        public void SetTexture(string name, Texture value) => m_values[name] = value;
    }

    public class Renderer : Component
    {
        private Bounds? m_bounds;

        public bool forceRenderingOff { get; set; }
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        // World bounds, used to sort transparent renderers; set overrides, ResetBounds undoes it.
        public Bounds bounds
        {
            // Without a set value this is a zero-size box at the position; Unity derives the
            // bounds from the mesh.
            get => m_bounds ?? new Bounds(transform.position, Vector3.zero);
            set => m_bounds = value;
        }

        public void ResetBounds() => m_bounds = null;
        /// <summary>
        /// Ignored here; Unity applies the block's values when drawing this renderer.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties) { }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color32[] colors32 { get; set; } = new Color32[0];
        public IndexFormat indexFormat { get; set; }

        public void MarkDynamic() { }
        /// <summary>
        /// Stores nothing and skips Unity's check that indices lie within the vertex array.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh) { }
        public void RecalculateBounds() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
    }

    public sealed class Light : Behaviour { }

    public class Collider : Component { }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public struct RaycastHit
    {
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
    }

    public static class Physics
    {
        // The stand-in has no colliders in its world, so nothing is hit.
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction) => 0;
    }

    public static class LayerMask
    {
        private static readonly List<string> s_layers = new List<string>();

        // Each name gets its own layer the first time it is asked for.
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            lock (s_layers)
            {
                foreach (string n in layerNames)
                {
                    // In Unity names map to layers set up in the project, and an unknown name adds
                    // no bit; here the first name asked for takes bit 0.
                    if (!s_layers.Contains(n) && s_layers.Count < 32)
                    {
                        s_layers.Add(n);
                    }
                    int i = s_layers.IndexOf(n);
                    mask |= i >= 0 ? 1 << i : 0;
                }
            }
            return mask;
        }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        private readonly int m_mipCount;

        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            m_mipCount = mipCount;
        }

        public TextureFormat format { get; }

        // As the engine does, data that does not fill every mip level exactly is refused.
        public void LoadRawTextureData(byte[] data)
        {
            // Only the size is checked; the bytes are not kept, and Apply uploads nothing.
            long need = 0;
            for (int i = 0; i < m_mipCount; i++)
            {
                int w = Math.Max(1, width >> i), h = Math.Max(1, height >> i);
                need += format == TextureFormat.DXT1 ? (long)((w + 3) / 4) * ((h + 3) / 4) * 8 : (long)w * h * 4;
            }
            if (data == null || data.Length != need)
            {
                throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            }
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class RenderTexture : Texture
    {
        private byte[] m_pixels;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            this.width = width;
            this.height = height;
        }

        public static RenderTexture active { get; set; }
        public bool useMipMap { get; set; }
        public int antiAliasing { get; set; } = 1;

        /// <summary>
        /// Always a new texture here; Unity may return a pooled one from an earlier
        /// ReleaseTemporary.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format,
            RenderTextureReadWrite readWrite) => new RenderTexture(width, height, depthBuffer, format, readWrite);

        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);

        public bool Create() => true;
        public void Release() => m_pixels = null;

        /// <summary>The RGBA32 pixels, rows from the bottom.</summary>
        internal byte[] Pixels => m_pixels ??= new byte[width * height * 4];

        internal void Fill(Color c)
        {
            Color32 p = c;
            byte[] px = Pixels;
            for (int i = 0; i < px.Length; i += 4)
            {
                px[i] = p.r;
                px[i + 1] = p.g;
                px[i + 2] = p.b;
                px[i + 3] = p.a;
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4 }
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }

    public struct AsyncGPUReadbackRequest
    {
        internal byte[] m_data;

        public bool hasError => m_data == null;

        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
            => new NativeArray<T>(System.Runtime.InteropServices.MemoryMarshal.Cast<byte, T>(m_data).ToArray());
    }

    public static class AsyncGPUReadback
    {
        // The pixels are taken now; the callback runs at the end of the frame, as the GPU would answer later.
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat,
            System.Action<AsyncGPUReadbackRequest> callback)
        {
            // mipIndex and dstFormat are ignored, so the bytes are the texture's RGBA32 pixels as
            // they are now, whatever format was asked for.
            AsyncGPUReadbackRequest req = new AsyncGPUReadbackRequest
            {
                m_data = src is RenderTexture rt && rt ? (byte[])rt.Pixels.Clone() : null
            };
            Engine.s_readbacks.Add(() => callback(req));
            return req;
        }
    }

    /// <summary>A list of commands that Graphics.ExecuteCommandBuffer runs. Only clearing has an
    /// effect here; the rest is recorded and draws nothing.</summary>
    public sealed class CommandBuffer
    {
        private readonly List<System.Action> m_commands = new List<System.Action>();
        private RenderTexture m_target;

        public string name { get; set; } = "";

        public void Clear() => m_commands.Clear();

        public void SetRenderTarget(RenderTexture rt) => m_commands.Add(() => m_target = rt);

        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor)
            => m_commands.Add(() => { if (clearColor) m_target?.Fill(backgroundColor); });

        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) { }

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass,
            MaterialPropertyBlock properties) { }

        internal void Run()
        {
            foreach (System.Action a in m_commands)
            {
                a();
            }
        }
    }
}

namespace Unity.Collections
{
    public struct NativeArray<T> where T : struct
    {
        private readonly T[] m_items;

        internal NativeArray(T[] items)
        {
            m_items = items;
        }

        public int Length => m_items.Length;
        public T this[int index] => m_items[index];

        public static void Copy(NativeArray<T> src, int srcIndex, T[] dst, int dstIndex, int length)
            => Array.Copy(src.m_items, srcIndex, dst, dstIndex, length);
    }
}
