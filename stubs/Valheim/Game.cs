// Stand-in for the game Valheim (assembly_valheim, global namespace): only the members that
// Portal Peek and its host call, and only this behaviour: the world's singletons exist while a
// world is loaded; a ZDO holds position, rotation, prefab and a portal connection; areas and
// zones of a loaded world are always ready; a portal's Teleport starts the player's teleport and
// a moment later puts the player in front of the other portal. Nothing else of the game is here.
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Imitates just enough of Valheim's network objects, world singletons, portal and player for a
/// host to load a world, link two portals and watch a timed teleport.
/// </summary>
public struct ZDOID
{
    public static ZDOID None => default;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public override bool Equals(object other) => other is ZDOID z && z == this;
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
}

public static class ZDOExtraData
{
    public enum ConnectionType { None = 0, Portal = 1 }
}

public class ZDO
{
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private int m_prefab;
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();

    public ZDOID m_uid;

    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type)
        => m_connections.TryGetValue(type, out ZDOID id) ? id : ZDOID.None;

    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target) => m_connections[type] = target;
}

public class ZDOMan
{
    private readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid;

    public static ZDOMan instance { get; private set; }

    public ZDOMan()
    {
        instance = this;
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO { m_uid = new ZDOID(1, ++m_nextUid) };
        zdo.SetPosition(position);
        zdo.SetPrefab(prefabHash);
        m_objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objects.TryGetValue(id, out ZDO zdo) ? zdo : null;

    internal static void Close() => instance = null;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance { get; private set; }

    public string m_worldName = "";

    private void Awake()
    {
        instance = this;
        new ZDOMan();
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this))
        {
            instance = null;
            ZDOMan.Close();
        }
    }

    public string GetWorldName() => m_worldName;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }

    private void Awake() => instance = this;
    public bool IsAreaReady(Vector3 point) => true;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance { get; private set; }

    public float m_waterLevel = 30f;

    private void Awake() => instance = this;
    public bool IsZoneLoaded(Vector3 point) => true;
}

public class ZNetView : MonoBehaviour
{
    // The ZDO that the next ZNetView to wake takes, as the game hands one to an instantiated prefab.
    public static ZDO m_initZDO;

    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = m_initZDO;
        m_initZDO = null;
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance { get; private set; }

    public float m_dayLengthSec = 1200f;

    private void Awake() => instance = this;
    public float GetDayFraction() => Time.time / m_dayLengthSec % 1f;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance { get; private set; }

    public Camera m_skyCamera;

    private void Awake() => instance = this;

    // Follows the local player at eye height.
    private void LateUpdate()
    {
        Player p = Player.m_localPlayer;
        if (p)
        {
            transform.SetPositionAndRotation(p.transform.position + Vector3.up * 1.7f, p.transform.rotation);
        }
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class EffectFade : MonoBehaviour { }

public class TeleportWorldTrigger : MonoBehaviour { }

public class TeleportWorld : MonoBehaviour
{
    public MeshRenderer m_model;
    public EffectFade m_target_found;
    public float m_exitDistance = 1f;

    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)] // Harmony patches it
    public void Teleport(Player player)
    {
        ZDO target = ZDOMan.instance?.GetZDO(m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
        if (target == null)
        {
            return;
        }
        Quaternion rot = target.GetRotation();
        player.TeleportTo(target.GetPosition() + rot * Vector3.forward * m_exitDistance + Vector3.up, rot, true);
    }
}

public class Player : MonoBehaviour
{
    private const float TeleportSeconds = 2f;
    private static readonly List<Player> s_players = new List<Player>();

    public static Player m_localPlayer;

#pragma warning disable CS0169 // the mod reads it by reflection
    private GameObject m_placementGhost;
#pragma warning restore CS0169
    private bool m_teleporting;
    private float m_teleportArrival;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot;

    public static List<Player> GetAllPlayers() => s_players;

    private void Awake() => s_players.Add(this);

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (ReferenceEquals(m_localPlayer, this))
        {
            m_localPlayer = null;
        }
    }

    public bool IsTeleporting() => m_teleporting;
    /// <summary>
    /// Always false in this stub, whereas the game's player reports true once it has died.
    /// </summary>
    public bool IsDead() => false;

    /// <summary>
    /// Only prints to the standard console here, where the game shows the text on the player's HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg) => System.Console.WriteLine("[Message] " + msg);

    /// <summary>
    /// The distantTeleport argument is ignored, and the move lands after a fixed two seconds,
    /// whereas the game waits for the target area to load.
    /// </summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting)
        {
            return false;
        }
        m_teleporting = true;
        m_teleportArrival = Time.time + TeleportSeconds;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    private void Update()
    {
        if (m_teleporting && Time.time >= m_teleportArrival)
        {
            transform.SetPositionAndRotation(m_teleportTargetPos, m_teleportTargetRot);
            m_teleporting = false;
        }
    }
}

public class Mister : MonoBehaviour
{
    private static readonly List<Mister> s_misters = new List<Mister>();

    public float m_radius = 100f;

    private void Awake() => s_misters.Add(this);
    private void OnDestroy() => s_misters.Remove(this);

    public static bool InsideMister(Vector3 p, float radiusDelta = 0f)
    {
        foreach (Mister m in s_misters)
        {
            if (Vector3.Distance(p, m.transform.position) < m.m_radius + radiusDelta)
            {
                return true;
            }
        }
        return false;
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance { get; private set; }

    // Set by the host while the player types in the chat.
    public bool m_focused;

    private void Awake() => instance = this;
    public bool HasFocus() => m_focused;
}

// The host has no console window, text input dialog or menu open.
public class Console : MonoBehaviour
{
    public static bool IsVisible() => false;
}

public class TextInput : MonoBehaviour
{
    public static bool IsVisible() => false;
}

public class Menu : MonoBehaviour
{
    public static bool IsVisible() => false;
}

public static class FileHelpers
{
    public enum FileSource { Local = 1, Cloud = 2 }
}

public static class Utils
{
    private static string s_saveDataPath = Directory.GetCurrentDirectory();

    public static string GetPrefabName(GameObject go) => go.name.Replace("(Clone)", "").Trim();

    public static string GetSaveDataPath(FileHelpers.FileSource fileSource) => s_saveDataPath;

    /// <summary>Set by the host: the folder that holds worlds_local and characters_local.</summary>
    public static void SetSaveDataPath(string path) => s_saveDataPath = path;
}
