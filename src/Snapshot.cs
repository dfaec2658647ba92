/*
 * Holds one captured portal view in memory and converts it to and from its file form. The file
 * holds a header of metadata and per-sample depths in centimeters, followed by equal-sized BC1
 * images: the side views first, then the forward-view frames. Prefix produces only the header
 * bytes, which FromFile expects to be followed directly by the images. FromFile validates the
 * header, keeps the side views and frame 0 in memory, and records where the images start;
 * ReadImage later fetches any frame by offset. ReleaseToFile drops the in-memory images, so only
 * the file holds them.
 */
using System;
using System.IO;
using UnityEngine;

namespace PortalPeek
{
    // File format:
    //   header (version, key, origin, geometry, fps, day, depths, image size, frame times)
    //   image 0 = side views, images 1..n = forward-view frames, all BC1 data of the same size
    internal sealed class Snapshot
    {
        public const uint Magic = 0x4B505050;
        /// <summary>
        /// ReadHeader rejects any file whose format number differs from this value.
        /// </summary>
        public const int Format = 4;

        public long Version;
        public string Key;
        public Vector3 Origin;         // capture point in the portal's local space
        public int FaceSize;           // pixels per side view; the forward view is twice this
        public int DepthRes;           // grid resolution per face
        public float Fps;
        public float DayFraction;      // 0..1 time of day
        public float MaxDepth;

        public float[] Depth;          // per-sample distance (meters)
        public float[] FrameTimes;     // captured moment of each frame

        public byte[] Sides;           // packed side views
        public byte[][] Frames;        // packed forward views, [i] = frame i; null entries are read from disk

        public string FilePath;
        public long ImagesStart;       // byte offset of the image data (image n starts at ImagesStart + n * ImageBytes, image 0 = sides)

        /// <summary>
        /// The texture is twice the face size per side. Each forward frame fills it, while the four
        /// side views share one image as a 2×2 grid of face-size squares (see FaceRect). Example:
        /// FaceSize 512 gives 1024.
        /// </summary>
        public int TextureSize => TextureSizeFor(FaceSize);
        /// <summary>
        /// Depth is sampled on a grid of (DepthRes+1) × (DepthRes+1) corner points per face.
        /// Example: DepthRes 80 gives 81 × 81 = 6561 samples, and 5 faces give 32805 values in
        /// Depth.
        /// </summary>
        public int SamplesPerFace => (DepthRes + 1) * (DepthRes + 1);
        public int ImageBytes => Bc1.DataSize(TextureSize);
        public int MipCount => Bc1.MipCount(TextureSize);
        public int FrameCount => Frames.Length;

        public static int TextureSizeFor(int s) => s * 2;

        /// <summary>
        /// Pixel border around each side face: 1/32 of the face size but at least 4 pixels, e.g. 16
        /// at 512 and 8 at 256.
        /// </summary>
        public static int Gutter(int faceSize) => Math.Max(4, faceSize / 32);
        // Field of view of one face in degrees, widened to include its gutter
        public static float FaceFov(int faceSize) { int g = Gutter(faceSize); return 2f * (float)Math.Atan(faceSize / (double)(faceSize - 2 * g)) * Mathf.Rad2Deg; }

        /// <summary>
        /// Returns face f's pixel square within the 2s texture: face 0 covers its whole image, and
        /// faces 1–4 each take one quadrant of the sides image. Any f other than 0..3 gets the down
        /// quadrant.
        /// </summary>
        public static void FaceRect(int s, int f, out int x, out int y, out int size)
        {
            switch (f)
            {
                case 0: x = 0; y = 0; size = s * 2; break; // forward: full image
                case 1: x = 0; y = 0; size = s; break;     // right
                case 2: x = s; y = 0; size = s; break;     // left
                case 3: x = 0; y = s; size = s; break;     // up
                default: x = s; y = s; size = s; break;    // down
            }
        }

        /// <summary>
        /// Counts only the image bytes currently in memory: after FromFile that is the sides image
        /// plus frame 0, and after ReleaseToFile it is 0.
        /// </summary>
        public long HeldBytes()
        {
            long total = Sides != null ? Sides.Length : 0;
            foreach (var f in Frames) if (f != null) total += f.Length;
            return total;
        }

        /// <summary>
        /// Builds the header bytes up to where the images begin. The field order must match
        /// FromFile exactly, or every later field is misread.
        /// </summary>
        public byte[] Prefix()
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(ms))
            {
                w.Write(Magic);
                w.Write(Format);
                w.Write(Version);
                w.Write(Key ?? "");
                w.Write(Origin.x); w.Write(Origin.y); w.Write(Origin.z);
                w.Write(FaceSize);
                w.Write(DepthRes);
                w.Write(Fps);
                w.Write(DayFraction);
                w.Write(MaxDepth);

                w.Write(Depth.Length);
                for (int i = 0; i < Depth.Length; i++)
                    w.Write((ushort)Math.Min(65535, Math.Max(0, (int)Math.Round(Depth[i] * 100f)))); // centimeters

                w.Write(ImageBytes);
                w.Write(Frames.Length);
                // A frame without a recorded time gets its index divided by fps, with fps below 1
                // treated as 1, e.g. frame 6 at 10 fps gets 0.6 s.
                for (int i = 0; i < Frames.Length; i++) w.Write(i < FrameTimes.Length ? FrameTimes[i] : i / Math.Max(1f, Fps));

                w.Flush();
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Drops the in-memory images but keeps the Frames array's length, so FrameCount still
        /// reports every frame.
        /// </summary>
        public void ReleaseToFile()
        {
            Sides = null;
            for (int i = 0; i < Frames.Length; i++) Frames[i] = null;
        }

        private static FileStream OpenRead(string path)
            => new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

        public static Snapshot FromFile(string path)
        {
            using (FileStream fs = OpenRead(path))
            using (BinaryReader r = new BinaryReader(fs))
            {
                Snapshot s = new Snapshot();
                ReadHeader(r, out s.Version, out s.Key);
                s.Origin = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                s.FaceSize = r.ReadInt32();
                s.DepthRes = r.ReadInt32();
                s.Fps = r.ReadSingle();
                s.DayFraction = r.ReadSingle();
                s.MaxDepth = r.ReadSingle();
                // These checks run before any size derived from the fields is used to allocate or
                // read.
                if (s.FaceSize < 16 || s.FaceSize > 1024 || s.FaceSize % 4 != 0) throw new InvalidDataException("bad face size");
                if (s.DepthRes < 2 || s.DepthRes > 256) throw new InvalidDataException("bad depth resolution");

                int depthCount = r.ReadInt32();
                // The count must equal 5 faces × (DepthRes+1)², so a header that contradicts its
                // own resolution is rejected.
                if (depthCount != CubeFaces.Count * s.SamplesPerFace) throw new InvalidDataException("bad depth length");
                s.Depth = new float[depthCount];
                for (int i = 0; i < depthCount; i++) s.Depth[i] = r.ReadUInt16() / 100f;

                if (r.ReadInt32() != s.ImageBytes) throw new InvalidDataException("bad image size");
                int frames = r.ReadInt32();
                if (frames < 1 || frames > 512) throw new InvalidDataException("bad frame count");
                s.FrameTimes = new float[frames];
                float prev = -1f;
                for (int i = 0; i < frames; i++)
                {
                    float t = r.ReadSingle();
                    // Frame times must be non-decreasing, not NaN and at most 600 s; because prev
                    // starts at -1, the first time may be as low as -1.
                    if (float.IsNaN(t) || t < prev || t > 600f) throw new InvalidDataException("bad frame time");
                    s.FrameTimes[i] = prev = t;
                }
                // An fps that is NaN or not positive is replaced by 10 instead of failing the
                // load.
                if (float.IsNaN(s.Fps) || s.Fps <= 0f) s.Fps = 10f;
                s.ImagesStart = fs.Position;
                // The file must hold the sides image plus every frame, e.g. 30 frames need 31 ×
                // ImageBytes after ImagesStart.
                if (fs.Length < s.ImagesStart + (long)(frames + 1) * s.ImageBytes) throw new InvalidDataException("truncated");

                s.Sides = r.ReadBytes(s.ImageBytes);
                s.Frames = new byte[frames][];
                s.Frames[0] = r.ReadBytes(s.ImageBytes); // the rest are read from disk on demand
                s.FilePath = path;
                return s;
            }
        }

        // The version/key check detects a file that was replaced while this snapshot was alive
        public byte[] ReadImage(int index)
        {
            using (FileStream fs = OpenRead(FilePath))
            using (BinaryReader r = new BinaryReader(fs))
            {
                ReadHeader(r, out long version, out string key);
                if (version != Version || key != Key) throw new InvalidDataException("snapshot file was replaced");
                // index counts frames, and the +1 skips the sides image, so frame 0 begins one
                // image past ImagesStart.
                fs.Position = ImagesStart + (long)(index + 1) * ImageBytes;
                byte[] data = r.ReadBytes(ImageBytes);
                if (data.Length != ImageBytes) throw new InvalidDataException("truncated");
                return data;
            }
        }

        public static void ReadHeader(BinaryReader r, out long version, out string key)
        {
            if (r.ReadUInt32() != Magic) throw new InvalidDataException("not a portal peek snapshot");
            if (r.ReadInt32() != Format) throw new InvalidDataException("unsupported snapshot format");
            version = r.ReadInt64();
            key = r.ReadString();
        }

        public static bool TryReadHeader(string path, out long version, out string key)
        {
            version = 0; key = null;
            // Any failure, such as a missing file or a wrong magic or format, returns false with
            // version 0 and key null.
            try { using (FileStream fs = OpenRead(path)) using (BinaryReader r = new BinaryReader(fs)) ReadHeader(r, out version, out key); return true; }
            catch { return false; }
        }
    }
}
