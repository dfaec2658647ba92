/*
 * Entry point: binds the configuration, creates one persistent Runner and applies every Harmony
 * patch in the assembly. Runner's Update then drives the library, the view budget and the capturer
 * each frame. Without a graphics device (Headless), the patches are still applied, but Runner's
 * Update and the portal Awake postfix do nothing.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PortalPeek
{
    [BepInPlugin(Guid, Name, Version)]
    public sealed class PortalPeekPlugin : BaseUnityPlugin
    {
        public const string Guid = "garnerel.PortalPeek";
        public const string Name = "Portal Peek";
        public const string Version = "1.0.0";

        internal static ManualLogSource Log;
        private Harmony m_harmony;

        /// <summary>
        /// True when Unity runs with no graphics device, as on a dedicated server; it is evaluated
        /// again on every read.
        /// </summary>
        internal static bool Headless => SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;

        private void Awake()
        {
            Log = Logger;
            // Config is bound before Runner or any patch exists, because both read Cfg entries.
            Cfg.Bind(Config);
            Runner.Create();
            m_harmony = new Harmony(Guid);
            m_harmony.PatchAll(typeof(PortalPeekPlugin).Assembly);
            Log.LogInfo(Name + " " + Version + " loaded (" + (Headless ? "server, headless" : "client") + ").");
        }

        private void OnDestroy() => m_harmony?.UnpatchSelf();
    }

    internal sealed class Runner : MonoBehaviour
    {
        internal static Runner Instance { get; private set; }

        internal static void Create()
        {
            if (Instance) return;
            GameObject go = new GameObject("PortalPeek_Runner");
            // DontDestroyOnLoad keeps the single Runner alive across scene loads, and the Instance
            // check makes repeated Create calls do nothing.
            Object.DontDestroyOnLoad(go);
            Instance = go.AddComponent<Runner>();
        }

        private void Update()
        {
            if (PortalPeekPlugin.Headless) return;
            // Each stage has its own try block, so a failure in one still lets the later stages
            // run that frame.
            try { PeekLibrary.Update(); } catch (System.Exception e) { Safe.Report("Library.Update", e); }
            try { PeekPortal.UpdateBudget(); } catch (System.Exception e) { Safe.Report("Portal.Budget", e); }
            try
            {
                PeekCapturer.Update();
                // The recapture key is ignored while chat, the console, a text input or the menu
                // has the player's input.
                if (Cfg.ForceCaptureKey.Value.IsDown() && !IsTyping()) PeekCapturer.ForceNearest();
            }
            catch (System.Exception e) { Safe.Report("Capturer.Update", e); }
        }

        private static bool IsTyping()
        {
            if (Chat.instance && Chat.instance.HasFocus()) return true;
            if (Console.IsVisible()) return true;
            if (TextInput.IsVisible()) return true;
            return Menu.IsVisible();
        }
    }
}
