/*
 * Shared helpers: an atomic file write, error logging throttled per location, the five cube-face
 * bases used by the capture layout, and a text key that identifies a portal by prefab, rounded
 * position and yaw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace PortalPeek
{
    internal static class FileUtil
    {
        // Writes to a temporary file first, so a snapshot being replaced is never half-written
        public static void WriteAtomic(string path, Action<Stream> write)
        {
            // Any leftover .tmp file is overwritten by FileMode.Create. If write throws, the
            // exception propagates, the target stays untouched and the .tmp file remains.
            string tmp = path + ".tmp";
            using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                write(fs);
            if (File.Exists(path))
            {
                // Where File.Replace is unsupported or throws an IOException, the old file is
                // deleted and the temporary file moved into its place instead.
                try { File.Replace(tmp, path, null); }
                catch (PlatformNotSupportedException) { File.Delete(path); File.Move(tmp, path); }
                catch (IOException) { File.Delete(path); File.Move(tmp, path); }
            }
            else File.Move(tmp, path);
        }
    }

    internal static class Safe
    {
        private const float RepeatSeconds = 10f;
        private static readonly Dictionary<string, float> s_lastReport = new Dictionary<string, float>();

        // Repeated reports from the same place are throttled to keep the log volume down
        public static void Report(string where, Exception e)
        {
            try
            {
                float now = Time.realtimeSinceStartup;
                // Throttling is keyed by the location string: a second error from the same place
                // within 10 s of the last logged one is dropped, while other locations log
                // independently.
                if (s_lastReport.TryGetValue(where, out float last) && now - last < RepeatSeconds) return;
                s_lastReport[where] = now;
                PortalPeekPlugin.Log.LogError($"[{where}] {e}");
            }
            catch { }
        }
    }

    internal static class CubeFaces
    {
        public const int Count = 5;
        // 0 = forward, 1 = right, 2 = left, 3 = up, 4 = down
        public static readonly Vector3[] Forward = { Vector3.forward, Vector3.right, -Vector3.right, Vector3.up, -Vector3.up };
        /// <summary>
        /// Each face's up vector; the up and down faces use -forward and +forward so that up stays
        /// perpendicular to their forward direction.
        /// </summary>
        public static readonly Vector3[] Up = { Vector3.up, Vector3.up, Vector3.up, -Vector3.forward, Vector3.forward };

        /// <summary>
        /// Cross(Up, Forward) gives +x for faces 0, 3 and 4, -z for face 1 and +z for face 2.
        /// </summary>
        public static Vector3 Right(int f) => Vector3.Cross(Up[f], Forward[f]);
        public static Quaternion Rotation(int f) => Quaternion.LookRotation(Forward[f], Up[f]);
        /// <summary>
        /// Unnormalized direction through offset (s, t) on face f, e.g. Dir(0, 1, 0) = (1, 0, 1),
        /// 45° to the right of forward.
        /// </summary>
        public static Vector3 Dir(int f, float s, float t) => Forward[f] + Right(f) * s + Up[f] * t;
    }

    internal static class PortalKey
    {
        public static string For(ZDO zdo)
        {
            if (zdo == null) return null;
            Vector3 p = zdo.GetPosition();
            // Yaw is rounded to whole degrees and folded into 0..359, e.g. 359.6° rounds to 360
            // and becomes 0.
            int yaw = Mathf.RoundToInt(zdo.GetRotation().eulerAngles.y) % 360;
            yaw = (yaw + 360) % 360;
            // The prefab hash becomes 8 lowercase hex digits, and each coordinate becomes a count
            // of 10 cm steps, e.g. x = -12.34 m gives -123.
            return $"{(uint)zdo.GetPrefab():x8}_{Bucket(p.x)}_{Bucket(p.y)}_{Bucket(p.z)}_{yaw}";
        }

        private static int Bucket(float v) => Mathf.RoundToInt(v * 10f); // 10 cm buckets

        public static bool IsValid(string key)
        {
            // Accepts at most 80 characters of digits, lowercase a–f, '_' and '-', which covers
            // every key For produces; a null or empty key is rejected.
            if (string.IsNullOrEmpty(key) || key.Length > 80) return false;
            foreach (char c in key)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || c == '_' || c == '-')) return false;
            return true;
        }
    }
}
