/*
 * Harmony postfixes connect the mod to the game's portal and network lifecycle. Each enabled
 * portal on a client with graphics gets a PeekPortal component, the local player's actual
 * departure through a portal is passed to the capturer, and destroying ZNet stops capture and
 * clears the library. Each postfix catches its own exceptions and passes them to Safe.Report.
 */
using HarmonyLib;
using UnityEngine;

namespace PortalPeek
{
    [HarmonyPatch(typeof(TeleportWorld), "Awake")]
    internal static class TeleportWorldAwakePatch
    {
        private static void Postfix(TeleportWorld __instance)
        {
            try
            {
                // The GetComponent check keeps a second Awake on the same object from adding a
                // duplicate PeekPortal.
                if (__instance == null || !__instance.enabled || PortalPeekPlugin.Headless) return;
                if (!__instance.GetComponent<PeekPortal>()) __instance.gameObject.AddComponent<PeekPortal>();
            }
            catch (System.Exception e) { Safe.Report("TeleportWorld.Awake", e); }
        }
    }

    [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
    internal static class TeleportWorldTeleportPatch
    {
        private static void Postfix(TeleportWorld __instance, Player player)
        {
            try
            {
                // IsTeleporting is checked after the game's Teleport has run, so only a teleport
                // that actually started for the local player is forwarded.
                if (__instance == null || player == null || player != Player.m_localPlayer || !player.IsTeleporting()) return;
                PeekPortal p = __instance.GetComponent<PeekPortal>();
                if (p) PeekCapturer.OnDeparting(p);
            }
            catch (System.Exception e) { Safe.Report("TeleportWorld.Teleport", e); }
        }
    }

    [HarmonyPatch(typeof(ZNet), "OnDestroy")]
    internal static class ZNetOnDestroyPatch
    {
        private static void Postfix()
        {
            try
            {
                PeekCapturer.Abort();
                PeekLibrary.Reset();
            }
            catch (System.Exception e) { Safe.Report("ZNet.OnDestroy", e); }
        }
    }
}
