using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

namespace PortalPeek
{
    // Keeps the snapshots on this PC, one file per portal key in the world's folder, and the
    // assets made from them in memory within the budget. Files are read and written off the
    // main thread; everything else happens in Update.
    internal static class PeekLibrary
    {
        private const string Extension = ".peek";
        private const int StepsPerFrame = 4;       // uploads per frame, over every asset
        private const long NoFile = 0L;
        private const long Unreadable = -1L;
        // A year back: older than any RefreshMinutes allows, and still unique to this capture.
        private static readonly long StaleAge = TimeSpan.TicksPerDay * 365;

        private sealed class Entry
        {
            public string Key;
            public long? Version;           // of the snapshot on file or in memory; NoFile = none; null = not read yet
            public Task<long> Header;       // the version being read
            public Task<Snapshot> Load;     // the file being read for an asset
            public Task Write;              // the file being written
            public Snapshot Written;        // its snapshot, whose CPU copies go once it is written
            public PeekAsset Asset;         // what is shown
            public PeekAsset Next;          // replaces Asset once Ready
            public float Distance = float.MaxValue;
            public int SeenFrame = -1;
            public bool Still;              // its clip was abandoned: shows its first frames only
        }

        private static readonly Dictionary<string, Entry> s_entries = new Dictionary<string, Entry>();
        private static readonly List<Entry> s_order = new List<Entry>();
        private static readonly HashSet<string> s_warned = new HashSet<string>();
        private static string s_folder;

        public static bool Ready => s_folder != null;

        // ---------------- world ----------------

        public static void Update()
        {
            if (s_folder == null && !Open())
            {
                return;
            }
            foreach (Entry e in s_entries.Values)
            {
                Poll(e);
            }
            LoadSteps();
            KeepWithinBudget();
        }

        private static bool Open()
        {
            string world = ZNet.instance ? ZNet.instance.GetWorldName() : null;
            if (string.IsNullOrEmpty(world))
            {
                return false;
            }
            string folder = Cfg.StorageFolder.Value;
            if (string.IsNullOrWhiteSpace(folder))
            {
                folder = Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "portalpeek", world);
            }
            Directory.CreateDirectory(folder);
            s_folder = folder;
            PortalPeekPlugin.Log.LogInfo($"Snapshots of world {world} are kept in {folder}");
            return true;
        }

        public static void Reset()
        {
            foreach (Entry e in s_entries.Values)
            {
                Unload(e);
            }
            s_entries.Clear();
            s_folder = null;
        }

        private static string PathFor(string key) => Path.Combine(s_folder, key + Extension);

        private static Entry EntryFor(string key)
        {
            if (!s_entries.TryGetValue(key, out Entry e))
            {
                s_entries[key] = e = new Entry { Key = key };
            }
            return e;
        }

        // ---------------- what needs a capture ----------------

        public static bool NeedsCaptureNow(string key) => NeedsCapture(key, true);

        /// <summary>True when the key has no snapshot or an old one. Unless <paramref name="now"/>,
        /// a file not read yet is read off the main thread, and the answer is false until it is.</summary>
        public static bool NeedsCapture(string key, bool now)
        {
            if (!Ready || !PortalKey.IsValid(key))
            {
                return false;
            }
            Entry e = EntryFor(key);
            if (e.Version == null)
            {
                string path = PathFor(key);
                if (now)
                {
                    e.Version = Known(key, path, ReadVersion(path, key));
                }
                else
                {
                    e.Header ??= Task.Run(() => ReadVersion(path, key));
                    Poll(e);
                    if (e.Version == null)
                    {
                        return false;
                    }
                }
            }
            return e.Version.Value < DateTime.UtcNow.Ticks - (long)(Cfg.RefreshMinutes.Value * TimeSpan.TicksPerMinute);
        }

        public static bool IsLoading(string key) => s_entries.TryGetValue(key, out Entry e) && e.Header != null;

        public static long StaleVersion() => DateTime.UtcNow.Ticks - StaleAge;

        private static long ReadVersion(string path, string key)
        {
            if (!File.Exists(path))
            {
                return NoFile;
            }
            return Snapshot.TryReadHeader(path, out long version, out string k) && k == key ? version : Unreadable;
        }

        // A file that does not read counts as missing, and is reported once.
        private static long Known(string key, string path, long version)
        {
            if (version == Unreadable)
            {
                if (s_warned.Add(path))
                {
                    PortalPeekPlugin.Log.LogWarning($"Snapshot {key}: {path} could not be read; it will be retaken.");
                }
                return NoFile;
            }
            return version;
        }

        // ---------------- saving ----------------

        public static void Submit(Snapshot snap)
        {
            if (!Ready || snap == null || !PortalKey.IsValid(snap.Key))
            {
                return;
            }
            Entry e = EntryFor(snap.Key);
            string path = PathFor(snap.Key);
            byte[] prefix = snap.Prefix();
            byte[] sides = snap.Sides;
            byte[][] frames = (byte[][])snap.Frames.Clone();   // the asset takes the snapshot's own as it uploads
            snap.FilePath = path;
            snap.ImagesStart = prefix.Length;

            // One write after the other, so that two captures of a portal never share the temporary file.
            e.Write = (e.Write ?? Task.CompletedTask).ContinueWith(_ => FileUtil.WriteAtomic(path, s =>
            {
                s.Write(prefix, 0, prefix.Length);
                s.Write(sides, 0, sides.Length);
                foreach (byte[] f in frames)
                {
                    s.Write(f, 0, f.Length);
                }
            }), TaskScheduler.Default);
            e.Written = snap;
            e.Version = snap.Version;
            e.Header = null;
            e.Load = null;                  // what the old file held is no longer wanted
            e.Still = false;
            e.Next?.Destroy();
            e.Next = new PeekAsset(snap);
        }

        // ---------------- showing ----------------

        /// <summary>The asset to show for the key, or null while none is Ready.</summary>
        public static PeekAsset Get(string key, float distance)
        {
            if (!Ready || !PortalKey.IsValid(key))
            {
                return null;
            }
            Entry e = EntryFor(key);
            e.Distance = distance;
            e.SeenFrame = Time.frameCount;
            if (e.Asset == null && e.Next == null && e.Load == null && e.Version != NoFile)
            {
                StartLoad(e);
            }
            return e.Asset != null && e.Asset.Ready ? e.Asset : null;
        }

        private static void StartLoad(Entry e)
        {
            string path = PathFor(e.Key);
            e.Load = Task.Run(() => File.Exists(path) ? Snapshot.FromFile(path) : null);
        }

        // Picks up what the worker threads finished, and shows a new asset once it is Ready.
        private static void Poll(Entry e)
        {
            if (e.Header != null && e.Header.IsCompleted)
            {
                long v = e.Header.Status == TaskStatus.RanToCompletion ? e.Header.Result : Unreadable;
                e.Header = null;
                e.Version ??= Known(e.Key, PathFor(e.Key), v);
            }
            if (e.Write != null && e.Write.IsCompleted)
            {
                if (e.Write.IsFaulted)
                {
                    PortalPeekPlugin.Log.LogWarning($"Snapshot {e.Key} could not be saved: {e.Write.Exception?.GetBaseException().Message}");
                }
                else
                {
                    e.Written.ReleaseToFile();
                    PortalPeekPlugin.Log.LogInfo($"Saved {PathFor(e.Key)}");
                }
                e.Write = null;
                e.Written = null;
            }
            if (e.Load != null && e.Load.IsCompleted)
            {
                Snapshot s = e.Load.Status == TaskStatus.RanToCompletion ? e.Load.Result : null;
                string why = e.Load.Exception?.GetBaseException().Message;
                e.Load = null;
                if (s != null && s.Key == e.Key)
                {
                    e.Version = s.Version;
                    e.Next?.Destroy();
                    e.Next = new PeekAsset(s);
                }
                else
                {
                    e.Version = Known(e.Key, PathFor(e.Key), s != null || why != null ? Unreadable : NoFile);
                }
            }
            if (e.Next != null && e.Next.Ready)
            {
                e.Asset?.Destroy();
                e.Asset = e.Next;
                e.Next = null;
            }
            DropFailed(e);
        }

        // A failed asset is dropped, and its file counts as missing.
        private static void DropFailed(Entry e)
        {
            if ((e.Asset != null && e.Asset.Failed) || (e.Next != null && e.Next.Failed))
            {
                Unload(e);
                e.Version = NoFile;
            }
        }

        private static bool SeenLately(Entry e) => e.SeenFrame >= Time.frameCount - 1;

        // The assets in view, nearest first: each first gets its first frame, then the nearest
        // load the rest of their clip, at most MaxLoadingClips at a time.
        private static void LoadSteps()
        {
            s_order.Clear();
            foreach (Entry e in s_entries.Values)
            {
                if (SeenLately(e) && (e.Next ?? e.Asset) != null)
                {
                    s_order.Add(e);
                }
            }
            s_order.Sort((a, b) => a.Distance.CompareTo(b.Distance));
            int steps = StepsPerFrame;
            foreach (Entry e in s_order)
            {
                PeekAsset a = e.Next ?? e.Asset;
                while (steps > 0 && !a.Ready && a.LoadStep())
                {
                    steps--;
                }
            }
            int clips = 0;
            foreach (Entry e in s_order)
            {
                PeekAsset a = e.Next ?? e.Asset;
                bool animate = Cfg.Animate.Value && e.Distance <= Cfg.AnimationDistance.Value;
                if (!a.Ready)
                {
                    continue;
                }
                if (!animate)
                {
                    if (!a.FullyDecoded)
                    {
                        a.Abandon();
                        e.Still = true;
                    }
                    continue;
                }
                if (e.Still && e.Next == null && e.Load == null)
                {
                    // Come near enough to play: its clip is read again.
                    e.Still = false;
                    StartLoad(e);
                }
                if (a.FullyDecoded || clips >= Cfg.MaxLoadingClips.Value)
                {
                    continue;
                }
                clips++;
                if (steps > 0 && a.LoadStep())
                {
                    steps--;
                }
            }
        }

        // ---------------- memory ----------------

        private static long Bytes(PeekAsset a) => a == null ? 0 : a.GpuBytes + a.Snap.HeldBytes();

        private static void KeepWithinBudget()
        {
            long budget = Cfg.MemoryBudgetMB.Value * 1024L * 1024L;
            long used = 0;
            foreach (Entry e in s_entries.Values)
            {
                used += Bytes(e.Asset) + Bytes(e.Next);
            }
            while (used > budget)
            {
                Entry oldest = null;
                foreach (Entry e in s_entries.Values)
                {
                    if ((e.Asset != null || e.Next != null) && !SeenLately(e)
                        && (oldest == null || e.SeenFrame < oldest.SeenFrame))
                    {
                        oldest = e;
                    }
                }
                if (oldest == null)
                {
                    return;
                }
                used -= Bytes(oldest.Asset) + Bytes(oldest.Next);
                Unload(oldest);
            }
        }

        private static void Unload(Entry e)
        {
            e.Asset?.Destroy();
            e.Next?.Destroy();
            e.Asset = null;
            e.Next = null;
            e.Load = null;
            e.Still = false;
        }
    }
}
