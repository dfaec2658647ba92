/*
 * Declares every user setting of the mod as BepInEx config entries and turns the quality preset
 * into concrete capture and render numbers. Bind must run once before any entry or derived
 * property is read, because all the static fields stay null until then. The derived properties
 * call Pick on every access, so a preset change takes effect on the next read without binding
 * again. The Custom... entries are consulted only when the preset is Custom; otherwise fixed
 * per-preset values apply, and clamps bound the final result.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace PortalPeek
{
    /// <summary>
    /// Low, Medium, High and Ultra select fixed values inside Pick and RenderScale, and Custom
    /// makes them read the Custom... entries instead; any other numeric value falls to Pick's
    /// default and is treated as High.
    /// </summary>
    internal enum QualityPreset { Low, Medium, High, Ultra, Custom }

    internal enum LoopMode { Crossfade, PingPong }

    internal static class Cfg
    {
        /// <summary>
        /// Every entry field is assigned only in Bind, so reading .Value on any of them before Bind
        /// has run throws a NullReferenceException.
        /// </summary>
        public static ConfigEntry<bool> Enabled, CaptureEnabled;
        public static ConfigEntry<KeyboardShortcut> ForceCaptureKey;

        public static ConfigEntry<QualityPreset> Quality;
        public static ConfigEntry<int> CustomResolution, CustomDepthResolution, CustomMaxActiveViews;
        public static ConfigEntry<float> CustomRenderScale;

        public static ConfigEntry<bool> Animate;
        public static ConfigEntry<float> ClipSeconds, FramesPerSecond;
        public static ConfigEntry<LoopMode> Loop;
        public static ConfigEntry<float> AnimationDistance;
        public static ConfigEntry<int> MaxLoadingClips;
        public static ConfigEntry<float> LookUpDegrees, MaxDistance;
        public static ConfigEntry<string> HideEffects, Openings;
        public static ConfigEntry<float> Shimmer, EdgeSoftness;

        public static ConfigEntry<float> CaptureRadius, SettleSeconds, RefreshMinutes, CaptureHeight;

        public static ConfigEntry<int> MemoryBudgetMB;
        public static ConfigEntry<float> MaxDepth;
        public static ConfigEntry<int> MaxTextureSize;
        public static ConfigEntry<string> StorageFolder;

        /// <summary>
        /// Each Bind call creates the entry, or loads the stored value when the config file already
        /// has that section and key. Any section and key in the file that no call here matches is
        /// left as an orphan, which RemoveStaleEntries deletes at the end.
        /// </summary>
        public static void Bind(ConfigFile c)
        {
            Enabled = c.Bind("1 - General", "Enabled", true, "Show what is on the other side inside connected portals.");
            CaptureEnabled = c.Bind("1 - General", "AutoCapture", true,
                "Automatically snapshot a portal's surroundings when you stand near it for a few seconds. " +
                "Snapshots are stored on this PC only; every player keeps their own.");
            // The default shortcut is F8 with LeftControl as its modifier; Runner checks IsDown on
            // it once per frame.
            ForceCaptureKey = c.Bind("1 - General", "RecaptureKey",
                new KeyboardShortcut(KeyCode.F8, KeyCode.LeftControl),
                "Re-snapshot the nearest connected portal right now (e.g. after building around it or at a nicer time of day).");

            // High is the default and is also what Pick returns for any value it does not list.
            // The pixel counts named here match the low/med/high/ultra arguments that FaceSize
            // passes to Pick, and the forward view is twice that size.
            Quality = c.Bind("2 - Quality", "Preset", QualityPreset.High,
                "Overall quality. Lower = lighter captures, less memory and smaller files.\n" +
                "  Low    : 256 px side views / 512 px forward view. Smoothest; noticeably soft. Good for older PCs.\n" +
                "  Medium : 384 / 768. Slightly soft up close.\n" +
                "  High   : 512 / 1024 (default). Sharp.\n" +
                "  Ultra  : 768 / 1536. Very sharp; heavier capture and loading. Strong PCs only.\n" +
                "  Custom : use the Custom... settings below.\n" +
                "Affects new snapshots; press the RecaptureKey near a portal to refresh one.");
            // AcceptableValueList limits the value to these seven sizes, which are all multiples
            // of 4. FaceSize's rounding down to a multiple of 4 therefore leaves them unchanged,
            // and its 64..1024 clamp never changes them.
            CustomResolution = c.Bind("2 - Quality", "CustomResolution", 512,
                new ConfigDescription(
                    "Only with Preset = Custom. Pixels per side view; the forward view is twice this. " +
                    "256 = fastest, 384 = balanced, 512 = sharp, 768 = very sharp. If you notice stutter, go down one step.",
                    new AcceptableValueList<int>(256, 320, 384, 448, 512, 640, 768)));
            CustomDepthResolution = c.Bind("2 - Quality", "CustomDepthDetail", 80,
                new ConfigDescription("Only with Preset = Custom. How finely distances are measured (per view edge). " +
                    "Higher = more accurate 3D around object edges. 48 = light, 80 = good, 112 = fine.", new AcceptableValueRange<int>(32, 128)));
            CustomMaxActiveViews = c.Bind("2 - Quality", "CustomMaxPortals", 12,
                new ConfigDescription("Only with Preset = Custom. How many portals (closest first) show a peek at once. " +
                    "Each one costs a little GPU time; 6-12 is plenty.", new AcceptableValueRange<int>(1, 32)));
            // RenderScale returns this value only under Custom; Low fixes the scale at 0.75 and
            // every other preset at 1.
            CustomRenderScale = c.Bind("2 - Quality", "CustomRenderScale", 1.0f,
                new ConfigDescription("Only with Preset = Custom. Peek sharpness relative to its size on screen. " +
                    "1 = pixel-perfect, 0.75 = cheaper and slightly softer.", new AcceptableValueRange<float>(0.5f, 1.5f)));

            Animate = c.Bind("3 - Animation", "Animated", true,
                "On: portals show a short looping clip (moving trees, water, clouds).\n" +
                "Off: portals show a still image. Captures are much quicker and it uses far less memory and disk space. Existing clips just show their first frame.");
            // Frames multiplies this by FramesPerSecond to get the frame count, e.g. the defaults
            // give 3 s × 10 fps = 30 frames.
            ClipSeconds = c.Bind("3 - Animation", "ClipSeconds", 3.0f,
                new ConfigDescription("Length of the captured clip. Longer = less obvious looping, but more memory, disk space and a longer capture.",
                    new AcceptableValueRange<float>(1f, 8f)));
            FramesPerSecond = c.Bind("3 - Animation", "FramesPerSecond", 10f,
                new ConfigDescription("Captured frames per second. Playback blends between frames, so 8-12 already looks smooth. Lower = lighter.",
                    new AcceptableValueRange<float>(4f, 20f)));
            Loop = c.Bind("3 - Animation", "LoopMode", LoopMode.Crossfade,
                "Crossfade: plays forward and blends the end into the start (default).\nPingPong: plays forward then backward.");
            AnimationDistance = c.Bind("3 - Animation", "AnimationDistance", 25.0f,
                new ConfigDescription("Only portals closer than this (meters) play their clip; farther ones show a still frame.",
                    new AcceptableValueRange<float>(0f, 150f)));
            MaxLoadingClips = c.Bind("3 - Animation", "MaxLoadingClips", 2,
                new ConfigDescription("How many portals (nearest first) may load their clip at the same time; the others show a still image until it is their turn. Lower = smoother when arriving at a base full of portals.",
                    new AcceptableValueRange<int>(1, 8)));
            LookUpDegrees = c.Bind("4 - Look", "LookUpDegrees", 12.0f,
                new ConfigDescription("Tilts the view through a portal upward. The third-person camera looks down, so without this you mostly see the ground on the other side. 0 = geometrically exact.",
                    new AcceptableValueRange<float>(0f, 35f)));
            Shimmer = c.Bind("4 - Look", "Shimmer", 1.0f,
                new ConfigDescription("Strength of the magical ripple/swirl over the view (stronger toward the rim). 0 = a perfectly clear window, 1 = subtle (default), 2-3 = dreamy.",
                    new AcceptableValueRange<float>(0f, 3f)));
            EdgeSoftness = c.Bind("4 - Look", "EdgeSoftness", 0.20f,
                new ConfigDescription("How far in from the rim the view fades out (fraction of the opening's radius). Hides the edge of the view inside the frame. 0.05 = crisp, 0.2 = soft (default), 0.4 = very soft.",
                    new AcceptableValueRange<float>(0.02f, 0.50f)));
            MaxDistance = c.Bind("4 - Look", "MaxDistance", 40.0f,
                new ConfigDescription("Portals farther away than this (meters) keep their normal look.",
                    new AcceptableValueRange<float>(5f, 150f)));
            HideEffects = c.Bind("4 - Look", "HideEffects", "Black_suck,suck particles",
                "Vanilla portal effect parts hidden while a peek is shown (comma-separated). " +
                "Parts: Black_suck (dark inward smoke), suck particles (inward sparks), Particle System (swirling trails), blue flames, Runes and GroundFog (stone portal). Empty = hide nothing.");
            // The default holds one entry per prefab, separated by semicolons. Each entry is a
            // prefab name followed by four comma-separated numbers: center x, center y, radius x
            // and radius y.
            Openings = c.Bind("4 - Look", "Openings", "portal_wood=0,1.37,1.42,1.42;portal_stone=0,2.4,2.25,2.25",
                "Shape of each portal's opening: prefab=centerX,centerY,radiusX,radiusY (meters). " +
                "The frame hides a slightly oversized shape; only change this if the peek pokes out past the frame or leaves a gap. Applies instantly.");

            CaptureRadius = c.Bind("5 - Capture", "ProximityRadius", 12.0f,
                new ConfigDescription("How close (meters) you must be to a connected portal for it to be snapshotted.",
                    new AcceptableValueRange<float>(2f, 40f)));
            SettleSeconds = c.Bind("5 - Capture", "SettleSeconds", 5.0f,
                new ConfigDescription("Seconds you must be nearby (with the area fully loaded) before a snapshot is taken. Longer = never captures while things are still popping in after a teleport.",
                    new AcceptableValueRange<float>(1f, 30f)));
            RefreshMinutes = c.Bind("5 - Capture", "RefreshMinutes", 30.0f,
                new ConfigDescription("A snapshot older than this is retaken the next time you hang around that portal.",
                    new AcceptableValueRange<float>(1f, 10080f)));
            CaptureHeight = c.Bind("5 - Capture", "EyeHeight", 1.7f,
                new ConfigDescription("Height above the portal's base the snapshot is taken from (a standing player's eye).",
                    new AcceptableValueRange<float>(0.5f, 4f)));

            MemoryBudgetMB = c.Bind("6 - Advanced", "MemoryBudgetMB", 1024,
                new ConfigDescription("Memory (mostly video memory) for loaded peeks. They stay loaded, so returning to a portal is instant, until this is exceeded; then the least recently seen are unloaded. " +
                    "One animated portal takes about 5 MB at Low, 12 at Medium, 22 at High, 49 at Ultra.",
                    new AcceptableValueRange<int>(128, 8192)));
            // Snapshot files store depths as whole centimeters in 16 bits, capped at 655.35 m, so
            // the 600 m upper limit here still fits.
            MaxDepth = c.Bind("6 - Advanced", "MaxDepth", 400.0f,
                new ConfigDescription("Anything farther than this (meters), including the sky, is treated as being at this distance.",
                    new AcceptableValueRange<float>(100f, 600f)));
            MaxTextureSize = c.Bind("6 - Advanced", "MaxTextureSize", 1536,
                new ConfigDescription("Upper bound for one peek's on-screen render, in pixels per side.",
                    new AcceptableValueRange<int>(256, 4096)));
            StorageFolder = c.Bind("6 - Advanced", "StorageFolder", "",
                "Where snapshots are kept. Empty = <Valheim save folder>\\portalpeek\\<world>\\ (next to worlds_local, never inside your world or character files).");

            // Runs after every Bind above, so any entry still unmatched in the file at this point
            // is not bound by this class.
            RemoveStaleEntries(c);
        }

        /// <summary>
        /// Looks up ConfigFile's OrphanedEntries property by name through Harmony's AccessTools,
        /// then empties it and saves, which drops keys that no Bind call claimed from the file on
        /// disk. If the property is missing, is not an IDictionary, or access throws, nothing
        /// changes and the exception is swallowed.
        /// </summary>
        private static void RemoveStaleEntries(ConfigFile c)
        {
            try
            {
                var prop = HarmonyLib.AccessTools.Property(typeof(ConfigFile), "OrphanedEntries");
                var dict = prop?.GetValue(c) as System.Collections.IDictionary;
                // Save runs only when orphans existed, so a file without orphans is not rewritten.
                if (dict != null && dict.Count > 0) { dict.Clear(); c.Save(); }
            }
            catch { }
        }

        /// <summary>
        /// Picks the value for the current preset on each call. Example: with Preset = Medium,
        /// FaceSize's call Pick(256, 384, 512, 768, CustomResolution) returns 384; with Custom it
        /// returns CustomResolution.Value, e.g. 640.
        /// </summary>
        private static int Pick(int low, int med, int high, int ultra, ConfigEntry<int> custom)
        {
            switch (Quality.Value)
            {
                case QualityPreset.Low: return low;
                case QualityPreset.Medium: return med;
                case QualityPreset.Ultra: return ultra;
                case QualityPreset.Custom: return custom.Value;
                default: return high;
            }
        }

        /// <summary>
        /// Rounds down to a multiple of 4 and then clamps to 64..1024, which stays within the
        /// face-size checks in Snapshot.FromFile (16..1024, multiple of 4). Example: High gives
        /// 512, so the forward view is 1024 pixels per side.
        /// </summary>
        public static int FaceSize => Mathf.Clamp(Pick(256, 384, 512, 768, CustomResolution) / 4 * 4, 64, 1024);
        public static int DepthResolution => Mathf.Clamp(Pick(48, 64, 80, 112, CustomDepthResolution), 16, 160);
        /// <summary>
        /// The preset values are 6, 8, 12 and 16 portals; the 1..64 clamp matters only for Custom,
        /// whose own range is already 1..32.
        /// </summary>
        public static int MaxActiveViews => Mathf.Clamp(Pick(6, 8, 12, 16, CustomMaxActiveViews), 1, 64);
        public static float RenderScale => Quality.Value == QualityPreset.Low ? 0.75f
            : Quality.Value == QualityPreset.Custom ? CustomRenderScale.Value : 1f;
        /// <summary>
        /// With animation off there is exactly one frame. With it on, the count is seconds × fps
        /// rounded to the nearest integer and clamped to 2..160; the config ranges give 1 × 4 = 4
        /// up to 8 × 20 = 160. Example: 2.2 s at 7 fps = 15.4, which rounds to 15 frames.
        /// </summary>
        public static int Frames => Animate.Value
            ? Mathf.Clamp(Mathf.RoundToInt(ClipSeconds.Value * FramesPerSecond.Value), 2, 160) : 1;

        /// <summary>
        /// A point in portal-local coordinates, centered on x, at the configured eye height and 5
        /// cm along +z.
        /// </summary>
        public static Vector3 CaptureOrigin => new Vector3(0f, CaptureHeight.Value, 0.05f);
    }
}
