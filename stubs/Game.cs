// Stand-in for the game's own types that the plugin uses: the world's location system and the
// locations it spawns, the map and its pins, centre-screen messages, the local player, roots and
// rocks, portals, and the networked objects (ZDOs) that the scene creates objects from.
// Each singleton sets its instance when it wakes, as the game's do.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Heightmap
{
    public enum Biome { None, Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth, Ocean }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private readonly List<LocationInstance> m_locationInstances = new List<LocationInstance>();

    public class ZoneLocation
    {
        public string m_name, m_prefabName;
        public Heightmap.Biome m_biome;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
    }

    public bool LocationsGenerated { get; set; }

    private void Awake() => instance = this;
    public List<LocationInstance> GetLocationList() => m_locationInstances;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject SpawnLocation(ZoneLocation location, int seed, Vector3 position) => CreateLocationObject(location, position);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public LocationProxy CreateLocationProxy(ZoneLocation location, int seed, Vector3 position)
    {
        var proxy = new GameObject("LocationProxy").AddComponent<LocationProxy>();
        proxy.transform.position = position; proxy.m_location = location;
        return proxy;
    }

    /// <summary>The location's object, named after its prefab, wakes once its biome is set.</summary>
    internal static GameObject CreateLocationObject(ZoneLocation location, Vector3 position)
    {
        var gameObject = new GameObject(location.m_prefabName); gameObject.SetActive(false); gameObject.transform.position = position;
        gameObject.AddComponent<Location>().m_biome = location.m_biome; gameObject.SetActive(true);
        return gameObject;
    }
}

public class Location : MonoBehaviour
{
    public Heightmap.Biome m_biome;
    private void Awake() { }
}

public class LocationProxy : MonoBehaviour
{
    internal ZoneSystem.ZoneLocation m_location;
    private GameObject m_instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnLocation()
    {
        if (m_location == null) return;
        m_instance = ZoneSystem.CreateLocationObject(m_location, transform.position); m_instance.transform.parent = transform;
    }
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    internal readonly List<PinData> m_pins = new List<PinData>();

    public enum PinType { Icon0, Icon1, Icon2, Icon3, Icon4 }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
    }

    private void Awake() => instance = this;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        var pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_save = save };
        m_pins.Add(pin);
        return pin;
    }

    /// <summary>Removes the closest pin within the radius, as the player's right-click on the map does.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePin(Vector3 pos, float radius)
    {
        var closest = m_pins.Where(pin => HorizontalDistance(pin.m_pos, pos) <= radius).OrderBy(pin => HorizontalDistance(pin.m_pos, pos)).FirstOrDefault();
        if (closest != null) RemovePin(closest);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePin(PinData pin) => m_pins.Remove(pin);

    /// <summary>
    /// The save argument is ignored here, unlike the game, which also requires the pin's save flag
    /// to match.
    /// </summary>
    private bool HaveSimilarPin(Vector3 pos, PinType type, string name, bool save) => m_pins.Any(pin => pin.m_type == type && pin.m_name == name && HorizontalDistance(pin.m_pos, pos) < 1f);
    private static float HorizontalDistance(Vector3 first, Vector3 second) => (float)System.Math.Sqrt((first.x - second.x) * (first.x - second.x) + (first.z - second.z) * (first.z - second.z));
}

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;
    public enum MessageType { Center }
    private void Awake() => instance = this;
    public void ShowMessage(MessageType type, string text) => System.Console.WriteLine("[" + type + "] " + text);
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public readonly List<int> PortalPrefabHash = new List<int>();
    private void Awake() => instance = this;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public long m_worldUID;
    private void Awake() => instance = this;
    public long GetWorldUID() => m_worldUID;
}

public readonly record struct ZDOID(uint ID);

public static class ZDOVars
{
    /// <summary>
    /// string.GetHashCode is not stable across .NET processes, unlike the stable string hash the
    /// game uses for these keys, so this value holds only within one run.
    /// </summary>
    public static readonly int s_tag = "tag".GetHashCode();
}

public class ZDO
{
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly int m_prefab;
    private readonly Vector3 m_position;
    public readonly ZDOID m_uid;

    internal ZDO(ZDOID uid, int prefab, Vector3 position) { m_uid = uid; m_prefab = prefab; m_position = position; }

    public string GetString(int hash, string defaultValue) => m_strings.TryGetValue(hash, out string value) ? value : defaultValue;
    public void Set(int hash, string value) => m_strings[hash] = value;
    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
}

public class ZDOMan
{
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextID;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO(new ZDOID(++m_nextID), prefab, position);
        m_objectsByID.Add(zdo.m_uid, zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    /// <summary>Drops the destroyed ZDO and the object that the scene made for it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleDestroyedZDO(ZDOID id)
    {
        if (!m_objectsByID.Remove(id, out ZDO zdo)) return;
        foreach (var view in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)) if (view.GetZDO() == zdo) Object.Destroy(view.gameObject);
    }
}

public class ZNetView : MonoBehaviour
{
    internal ZDO m_zdo;
    public ZDO GetZDO() => m_zdo;
}

public class ZNetScene : MonoBehaviour
{
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    /// <summary>Registers a prefab (an inactive object) and returns the hash that ZDOs name it by.</summary>
    public int AddPrefab(GameObject prefab)
    {
        // The prefab hash comes from string.GetHashCode, so it matches only within the current
        // process, unlike the game's stable hash.
        int hash = prefab.name.GetHashCode(); m_namedPrefabs[hash] = prefab;
        return hash;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject CreateObject(ZDO zdo)
    {
        var gameObject = Object.Instantiate(m_namedPrefabs[zdo.GetPrefab()], zdo.GetPosition());
        // The ZDO is attached only after Instantiate has already woken the copy, so Awake sees
        // none, unlike the game, which hands the ZDO to ZNetView before instantiating.
        var view = gameObject.GetComponent<ZNetView>(); if (view != null) view.m_zdo = zdo;
        return gameObject;
    }
}

public class TeleportWorld : MonoBehaviour
{
    private ZNetView m_nview;
    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>Stores the portal's name as the tag of its ZDO.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetText(string text) => m_nview.GetZDO().Set(ZDOVars.s_tag, text);
}

public class ResourceRoot : MonoBehaviour
{
    private void Awake() { }
}

public class MineRock : MonoBehaviour { }

public class MineRock5 : MonoBehaviour { }
