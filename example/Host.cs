/*
 * Drives the plug-in from a text script. The constructor points BepInEx and the save path at the
 * game folder, picks a null or Direct3D 11 device, and adds the plug-in to a loader object. Run
 * turns each line into words and dispatches on the first word to build a world, place and link
 * portals, move the player, press keys, wait or report. Root objects made for a world go into
 * m_world and portals into m_portals, so Leave can clear both. A world must be loaded before at,
 * typing or teleport, which use m_player and m_chat.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;

namespace PortalPeek.Example
{
    // Plays BepInEx's and the game's part for the plug-in: loads it as BepInEx's chain loader
    // does, then builds worlds and portals, moves the player and steps the frame loop, one
    // action a line.
    public sealed class Host
    {
        /// <summary>
        /// Child objects under each portal's target-found effect; each gets a mesh renderer with
        /// one shared material.
        /// </summary>
        private static readonly string[] s_effects = { "Black_suck", "suck particles", "Particle System", "blue flames", "Runes", "GroundFog" };

        /// <summary>
        /// Keyed by the script's id; reusing an id replaces the map entry, but the earlier portal's
        /// objects stay in m_world until Leave.
        /// </summary>
        private readonly Dictionary<string, TeleportWorld> m_portals = new Dictionary<string, TeleportWorld>();
        /// <summary>
        /// Root objects only; children are destroyed with their parents.
        /// </summary>
        private readonly List<GameObject> m_world = new List<GameObject>();
        private readonly GameObject m_loader;
        private Player m_player;
        private Chat m_chat;

        public Host(string gameDir, bool headless)
        {
            Paths.GameRootPath = gameDir;
            Utils.SetSaveDataPath(Path.Combine(gameDir, "saves"));
            SystemInfo.graphicsDeviceType = headless ? GraphicsDeviceType.Null : GraphicsDeviceType.Direct3D11;
            m_loader = new GameObject("BepInEx_Manager");
            m_loader.AddComponent<PortalPeekPlugin>();
        }

        public GameObject Portal(string id) => m_portals[id].gameObject;

        public void Run(string line)
        {
            int hash = line.IndexOf('#');
            // Text after '#' is dropped, and null separators split on whitespace: "portal A 1 0 2
            // 90 # note" gives six words.
            string[] a = (hash >= 0 ? line.Substring(0, hash) : line).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0)
            {
                return;
            }
            System.Console.WriteLine("> " + string.Join(" ", a));
            switch (a[0])
            {
                case "world": LoadWorld(a[1]); break;
                case "leave": Leave(); break;
                // Position is a[2..4], yaw a[5], and the optional prefab a[6], defaulting to
                // portal_wood.
                case "portal": Build(a[1], V(a, 2), F(a[5]), a.Length > 6 ? a[6] : "portal_wood"); break;
                case "connect": Connect(a[1], a[2]); break;
                // Without a fourth number the player keeps its current yaw.
                case "at": MoveTo(V(a, 1), a.Length > 4 ? F(a[4]) : m_player.transform.rotation.eulerAngles.y); break;
                case "wait": Wait(F(a[1])); break;
                case "press":
                    // Key names parse case-insensitively into KeyCode, and one frame runs so the
                    // plug-in sees the press.
                    Engine.Press(Array.ConvertAll(a[1..], k => Enum.Parse<KeyCode>(k, true)));
                    Engine.Frame();
                    break;
                case "teleport": m_portals[a[1]].Teleport(m_player); break;
                case "typing": m_chat.m_focused = a[1] == "on"; break;
                case "look": Look(); break;
                default: System.Console.WriteLine("unknown action: " + a[0]); break;
            }
        }

        /// <summary>Leaves the world and quits, which unloads the plug-in.</summary>
        public void Quit()
        {
            Leave();
            Engine.Quit();
        }

        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        private static Vector3 V(string[] a, int i) => new Vector3(F(a[i]), F(a[i + 1]), F(a[i + 2]));

        private GameObject Spawn(string name, Transform parent = null)
        {
            GameObject go = new GameObject(name);
            // Roots are tracked for Leave. Children are attached with worldPositionStays false, so
            // they sit at their parent's pose.
            if (parent is null)
            {
                m_world.Add(go);
            }
            else
            {
                go.transform.SetParent(parent, false);
            }
            return go;
        }

        private void LoadWorld(string name)
        {
            // A second world command first removes the previous world's objects.
            Leave();
            GameObject net = Spawn("_NetScene");
            net.AddComponent<ZNet>().m_worldName = name;
            net.AddComponent<ZNetScene>();
            net.AddComponent<ZoneSystem>();
            net.AddComponent<EnvMan>();
            m_chat = net.AddComponent<Chat>();
            GameObject cam = Spawn("Main Camera");
            cam.AddComponent<Camera>();
            GameCamera gc = cam.AddComponent<GameCamera>();
            gc.m_skyCamera = Spawn("SkyCamera", cam.transform).AddComponent<Camera>();
            m_player = Spawn("Player(Clone)").AddComponent<Player>();
            // Sets the static the game reads as the local player.
            Player.m_localPlayer = m_player;
            // One frame lets the new components start before the next command.
            Engine.Frame();
        }

        private void Leave()
        {
            // The world's objects go with the scene; ZNet last, as the game returns to the menu.
            for (int i = m_world.Count - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(m_world[i]);
            }
            m_world.Clear();
            m_portals.Clear();
        }

        // Built inactive and then activated, as the game instantiates a portal prefab.
        private void Build(string id, Vector3 pos, float yaw, string prefab)
        {
            Quaternion rot = Quaternion.Euler(0f, yaw, 0f);
            // The ZDO is created first and placed in ZNetView.m_initZDO just before ZNetView is
            // added to the object.
            ZDO zdo = ZDOMan.instance.CreateNewZDO(pos, StableHash(prefab));
            zdo.SetRotation(rot);
            GameObject go = Spawn(prefab + "(Clone)");
            // Components added to an inactive object get no Awake until it is activated, so they
            // all start with the hierarchy complete.
            go.SetActive(false);
            go.transform.SetPositionAndRotation(pos, rot);
            ZNetView.m_initZDO = zdo;
            go.AddComponent<ZNetView>();
            TeleportWorld portal = go.AddComponent<TeleportWorld>();
            portal.m_model = Spawn("model", go.transform).AddComponent<MeshRenderer>();
            GameObject trigger = Spawn("trigger", go.transform);
            trigger.AddComponent<TeleportWorldTrigger>();
            BoxCollider box = trigger.AddComponent<BoxCollider>();
            // The trigger box spans 2.4 wide, y 0.1 to 2.7, and 0.4 deep in the portal's space.
            box.center = new Vector3(0f, 1.4f, 0f);
            box.size = new Vector3(2.4f, 2.6f, 0.4f);
            portal.m_target_found = Spawn("_target_found", go.transform).AddComponent<EffectFade>();
            Material fx = new Material(Shader.Find("Sprites/Default"));
            // 3100 is past Unity's Transparent queue of 3000, so the effects draw after opaque
            // geometry.
            fx.renderQueue = 3100;
            foreach (string effect in s_effects)
            {
                Spawn(effect, portal.m_target_found.transform).AddComponent<MeshRenderer>().sharedMaterials = new[] { fx };
            }
            Spawn("Point light", portal.m_target_found.transform).AddComponent<Light>();
            go.SetActive(true);
            m_portals[id] = portal;
        }

        // The game's string hash for prefab names.
        private static int StableHash(string s)
        {
            // Two running hashes, one over even and one over odd characters: for "ab", h1 =
            // (5381*33) ^ 'a' and h2 = (5381*33) ^ 'b'. Overflow wraps, since the arithmetic is
            // unchecked.
            int h1 = 5381, h2 = h1;
            for (int i = 0; i < s.Length; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ s[i];
                if (i + 1 < s.Length)
                {
                    h2 = ((h2 << 5) + h2) ^ s[i + 1];
                }
            }
            return h1 + h2 * 1566083941;
        }

        private void Connect(string a, string b)
        {
            ZDO za = m_portals[a].GetComponent<ZNetView>().GetZDO(), zb = m_portals[b].GetComponent<ZNetView>().GetZDO();
            // Each ZDO points at the other's uid, so the link works from both sides.
            za.SetConnection(ZDOExtraData.ConnectionType.Portal, zb.m_uid);
            zb.SetConnection(ZDOExtraData.ConnectionType.Portal, za.m_uid);
        }

        private void MoveTo(Vector3 pos, float yaw)
        {
            Quaternion rot = Quaternion.Euler(0f, yaw, 0f);
            m_player.transform.SetPositionAndRotation(pos, rot);
            // The camera sits 1.7 above the player's feet with the same yaw.
            GameCamera.instance.transform.SetPositionAndRotation(pos + Vector3.up * 1.7f, rot);
        }

        public static void Wait(float seconds)
        {
            // At least one frame runs even for "wait 0". Starting at time 10, "wait 0.5" steps
            // frames until Time.time reaches 10.5.
            Engine.Frame();
            float end = Time.time + seconds;
            while (Time.time < end)
            {
                Engine.Frame();
            }
        }

        private void Look()
        {
            foreach (KeyValuePair<string, TeleportWorld> kv in m_portals)
            {
                string shown = "no peek";
                foreach (Renderer r in kv.Value.GetComponentsInChildren<MeshRenderer>())
                {
                    // A peek renderer named "PortalPeek_Front" prints "peek on the front". If
                    // there are several, the last child found wins.
                    if (r.name.StartsWith("PortalPeek_"))
                    {
                        shown = "peek on the " + r.name.Substring("PortalPeek_".Length).ToLowerInvariant();
                    }
                }
                System.Console.WriteLine($"portal {kv.Key}: {shown}");
            }
        }
    }
}
