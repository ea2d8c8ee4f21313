using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Tracks nearby locations, resource nodes, ancient roots and named portals, and adds pins and
/// notifications for the ones enabled in the config.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public sealed class AutoPOIMarkerPlugin : BaseUnityPlugin
{
    public const string PluginGuid = "evvevio.valheim.autopoimarker";
    public const string PluginName = "Auto POI Marker";
    public const string PluginVersion = "2.0.1";

    internal static ConfigEntry<bool> Enable;
    internal static ConfigEntry<float> DetectionRadius;
    internal static ConfigEntry<bool> MarkYggdrasilRoots, MarkCopperDeposits, MarkSilverVeins, MarkFlametalOreVeins;
    internal static ConfigEntry<bool> MarkTraders, MarkBosses, MarkPortals;
    internal static ConfigEntry<string> AdditionalPoiNames, MarkerOverrides;
    internal static ConfigEntry<bool> ShowNotification, MarkOnMap, EnableDebugLogging;
    private static readonly BindingFlags InstanceNonPublic = BindingFlags.Instance | BindingFlags.NonPublic;
    private static readonly BindingFlags InstanceAny = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    private static readonly FieldInfo LocationField = FindNestedField("LocationInstance", "m_location");
    private static readonly FieldInfo PositionField = FindNestedField("LocationInstance", "m_position");
    private static readonly FieldInfo NameField = typeof(ZoneSystem.ZoneLocation).GetField("m_name", InstanceAny);
    private static readonly FieldInfo PrefabNameField = typeof(ZoneSystem.ZoneLocation).GetField("m_prefabName", InstanceAny);
    private static readonly FieldInfo BiomeField = typeof(ZoneSystem.ZoneLocation).GetField("m_biome", InstanceAny);
    private static readonly FieldInfo LocationBiomeField = typeof(Location).GetField("m_biome", InstanceAny);
    private static readonly FieldInfo LocationProxyInstanceField = typeof(LocationProxy).GetField("m_instance", InstanceAny);
    private static readonly MethodInfo HaveSimilarPinMethod = typeof(Minimap).GetMethod("HaveSimilarPin", InstanceNonPublic);
    private static readonly FieldInfo MinimapPinsField = typeof(Minimap).GetField("m_pins", InstanceNonPublic);
    /// <summary>
    /// These are the grid cell size, the movement needed before a rescan, and the extra reach for
    /// Flametal veins, all in metres.
    /// </summary>
    private const float LocationCellSize = 128f, RescanDistance = 16f, FlametalOreExtraRadius = 50f;
    private const int IndexEntriesPerFrame = 50;
    private static readonly string[] TraderLocations = { "Vendor_BlackForest", "Hildir_camp", "BogWitch_Camp" };
    private static readonly string[] BossLocations = { "Eikthyrnir", "GDKing", "Bonemass", "Dragonqueen", "GoblinKing", "Mistlands_DvergrBossEntrance", "FaderLocation", "DN_Bossroom", "FimbulLocation" };
    private static readonly string[] ResourceLocationNames = { "LeviathanLava", "Mistlands_Giant", "TarPit", "DrakeNest" };
    /// <summary>
    /// Announced and marked keys are kept separately. A location that was pinned while
    /// notifications were off is still announced if notifications are turned on later.
    /// </summary>
    private readonly HashSet<string> _announcedLocations = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _markedLocations = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<ResourceRoot> _knownYggdrasilRoots = new HashSet<ResourceRoot>();
    private readonly HashSet<GameObject> _knownResourceNodes = new HashSet<GameObject>();
    private readonly HashSet<TeleportWorld> _knownPortals = new HashSet<TeleportWorld>();
    private readonly Dictionary<ZDOID, PortalPin> _portalPins = new Dictionary<ZDOID, PortalPin>();
    private readonly List<PortalDismissal> _portalDismissals = new List<PortalDismissal>();
    private readonly List<PoiRule> _poiRules = new List<PoiRule>();
    private readonly List<MarkerOverride> _markerOverrides = new List<MarkerOverride>();
    /// <summary>
    /// A null value means no world has been indexed yet. Spawned locations wait in the pending list
    /// until then.
    /// </summary>
    private Dictionary<Vector2Int, List<CachedLocation>> _locationBuckets;
    private readonly HashSet<string> _cachedLocationKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly List<CachedLocation> _pendingNetworkLocations = new List<CachedLocation>();
    private ZoneSystem _indexedZoneSystem;
    private ZoneSystem.LocationInstance[] _locationSnapshot;
    private int _locationSnapshotIndex;
    private bool _locationIndexReady, _loadedMineRocksIndexed, _loadedPortalsIndexed, _hasLastScanPosition, _scanRequested;
    private Vector3 _lastScanPosition;
    private Harmony _harmony;
    private int _indexedLocationCount, _networkLocationCount, _rootRegistrationCount;
    private string _markerOverridesText;
    private float _nextPortalScan;
    private Minimap _portalMinimap;
    private string _portalDismissalsPath;
    private bool _removingMapPin;

    private static AutoPOIMarkerPlugin Instance;

    private void Awake()
    {
        Instance = this;
        _harmony = new Harmony(PluginGuid);
        // Patches may fire before the config entries below are bound. Callers that can run that
        // early check the entries for null.
        _harmony.PatchAll();
        Enable = Config.Bind("General", "Enable", true, "Enable nearby dungeon and point-of-interest discovery.");
        DetectionRadius = Config.Bind("General", "DetectionRadius", 50f, "World-space radius in meters used to discover a location.");
        ConfigurePoiSettings();
        ShowNotification = Config.Bind("Display", "ShowNotification", true, "Show a large centered notification when a configured location is discovered.");
        MarkOnMap = Config.Bind("Display", "MarkOnMap", true, "Add the discovered location to the map.");
        MarkPortals = Config.Bind("Portals", "MarkPortals", true, "Mark nearby named portals with Valheim's portal icon. Existing portal pins are left unchanged.");
        MarkerOverrides = Config.Bind("Display", "MarkerOverrides", string.Empty, "Optional prefab-name overrides, separated by commas. 1 = dot, 2 = hammer, 3 = campfire. Example: rock4_copper \"1\", SunkenCrypt4 \"2\"");
        EnableDebugLogging = Config.Bind("Debug", "EnableDebugLogging", false, "Write detailed local POI discovery diagnostics to BepInEx/LogOutput.log. Disable this after testing.");
        _portalDismissalsPath = Path.Combine(Paths.ConfigPath, PluginGuid + ".dismissed-portals.dat");
        LoadPortalDismissals();
        DebugLog("Plugin initialized. Waiting for a world and player.");
    }

    private void ConfigurePoiSettings()
    {
        AddPoiRule("Black Forest", Heightmap.Biome.BlackForest, "MarkBurialChambers", "Mark Burial Chambers.", "Crypt2", "Crypt3", "Crypt4", "Burial");
        AddPoiRule("Black Forest", Heightmap.Biome.BlackForest, "MarkTrollCaves", "Mark Troll Caves.", "TrollCave");
        MarkCopperDeposits = Config.Bind("Black Forest", "MarkCopperDeposits", true, "Mark nearby Copper Deposits.");
        AddPoiRule("Swamp", Heightmap.Biome.Swamp, "MarkSunkenCrypts", "Mark Sunken Crypts.", "SunkenCrypt");
        AddPoiRule("Swamp", Heightmap.Biome.Swamp, "MarkFireGeysers", "Mark Fire Geysers and Surtling spawns.", "FireHole", "Surtling");
        AddPoiRule("Mountains", Heightmap.Biome.Mountain, "MarkFrostCaves", "Mark Frost Caves.", "FrostCave", "MountainCave");
        MarkSilverVeins = Config.Bind("Mountains", "MarkSilverVeins", true, "Mark nearby Silver Veins.");
        AddPoiRule("Mountains", Heightmap.Biome.Mountain, "MarkDragonNests", "Mark Dragon Nests.", "DrakeNest");
        AddPoiRule("Plains", Heightmap.Biome.Plains, "MarkFulingVillages", "Mark Fuling Villages.", "GoblinCamp");
        AddPoiRule("Plains", Heightmap.Biome.Plains, "MarkTarPits", "Mark Tar Pits.", "TarPit");
        AddPoiRule("Plains", Heightmap.Biome.Plains, "MarkFulingOutpostsAndTowers", "Mark Fuling Outposts and Stone Towers.", "GoblinOutpost", "StoneTower");
        MarkYggdrasilRoots = Config.Bind("Mistlands", "MarkYggdrasilRoots", true, "Mark nearby Yggdrasil Roots.");
        AddPoiRule("Mistlands", Heightmap.Biome.Mistlands, "MarkInfestedMines", "Mark Infested Mines.", "InfestedMine");
        AddPoiRule("Mistlands", Heightmap.Biome.Mistlands, "MarkDvergrOutposts", "Mark Dvergr Outposts and Towers.", "Mistlands_GuardTower", "DvergrTower", "DvergrCamp");
        AddPoiRule("Mistlands", Heightmap.Biome.Mistlands, "MarkExcavationSites", "Mark Excavation Sites.", "Mistlands_Excavation");
        AddPoiRule("Mistlands", Heightmap.Biome.Mistlands, "MarkHarbours", "Mark Dvergr Harbours.", "Mistlands_Harbour");
        AddPoiRule("Mistlands", Heightmap.Biome.Mistlands, "MarkGiantRemains", "Mark Giant Remains containing Soft Tissue.", "Mistlands_Giant1", "Mistlands_Giant2");
        AddPoiRule("Ashlands", Heightmap.Biome.AshLands, "MarkCharredFortresses", "Mark Charred Fortresses.", "CharredFortress");
        AddPoiRule("Ashlands", Heightmap.Biome.AshLands, "MarkPutridHoles", "Mark Putrid Holes.", "MorgenHole", "PutridHole");
        MarkFlametalOreVeins = Config.Bind("Ashlands", "MarkFlametalOreVeins", true, "Mark nearby Flametal Ore Veins.");
        AddPoiRule("Deep North", Heightmap.Biome.DeepNorth, "MarkAbandonedVillages", "Mark Abandoned Villages.", "NorthVillage");
        AddPoiRule("Deep North", Heightmap.Biome.DeepNorth, "MarkWindingTunnels", "Mark Winding Tunnels.", "TheHole");
        AddPoiRule("Deep North", Heightmap.Biome.DeepNorth, "MarkMorkhallaGates", "Mark Gates of Morkhalla.", "MorkBorg");
        AddPoiRule("Deep North", Heightmap.Biome.DeepNorth, "MarkJotunInvasions", "Mark Jotun Invasions when available.", "Jotun");
        MarkTraders = Config.Bind("Traders and Bosses", "MarkTraders", false, "Mark trader camps in any biome.");
        MarkBosses = Config.Bind("Traders and Bosses", "MarkBosses", false, "Mark boss altars and entrances in any biome.");
        AdditionalPoiNames = Config.Bind("Additional POIs", "AdditionalPoiNames", string.Empty, "Additional POI name fragments to mark, separated by commas.");
    }
    private void AddPoiRule(string section, Heightmap.Biome biome, string key, string description, params string[] nameFragments) => _poiRules.Add(new PoiRule { Biome = (int)biome, Enabled = Config.Bind(section, key, true, description), NameFragments = nameFragments });
    /// <summary>
    /// Instance is cleared only if it still points to this object.
    /// </summary>
    private void OnDestroy() { if (Instance == this) Instance = null; _harmony?.UnpatchAll(PluginGuid); }
    private void DebugLog(string message) { if (EnableDebugLogging != null && EnableDebugLogging.Value) Logger.LogInfo("[POI Debug] " + message); }

    private void Update()
    {
        if (Enable == null || !Enable.Value) return;
        var player = Player.m_localPlayer; var zoneSystem = ZoneSystem.instance; if (player == null || zoneSystem == null) return;
        // Portals are scanned even while the location index is still being built.
        bool readyNow = BuildLocationIndexStep(zoneSystem); ScanKnownPortals(); if (!readyNow) return;
        IndexLoadedMineRocks();
        // A scan runs only after moving 16 m horizontally (a squared distance of 256 m²) or when a
        // scan was requested. Vertical movement alone never triggers one.
        var position = player.transform.position; if (!_scanRequested && _hasLastScanPosition && HorizontalDistanceSquared(position, _lastScanPosition) < RescanDistance * RescanDistance) return;
        _lastScanPosition = position; _hasLastScanPosition = true; _scanRequested = false; float radius = SanitizeRadius(DetectionRadius.Value), radiusSquared = radius * radius;
        ScanNearbyLocations(position, radius, radiusSquared);
        ScanKnownYggdrasilRoots(position, radiusSquared);
        ScanKnownResourceNodes(position, radiusSquared);
    }

    private bool BuildLocationIndexStep(ZoneSystem zoneSystem)
    {
        // A new ZoneSystem means a new world session. The grid, dedupe keys and portal state are
        // all rebuilt, and a scan is forced once ready.
        if (!ReferenceEquals(_indexedZoneSystem, zoneSystem) || _locationBuckets == null)
        {
            _indexedZoneSystem = zoneSystem; _locationBuckets = new Dictionary<Vector2Int, List<CachedLocation>>(); _cachedLocationKeys.Clear(); _indexedLocationCount = 0;
            // Locations registered before the grid existed are replayed into it here.
            foreach (var cached in _pendingNetworkLocations) AddCachedLocation(cached); _pendingNetworkLocations.Clear();
            _locationSnapshot = null; _locationSnapshotIndex = 0; _locationIndexReady = false; _loadedMineRocksIndexed = false; _loadedPortalsIndexed = false; _knownPortals.Clear(); _portalPins.Clear(); _portalMinimap = null; _nextPortalScan = 0f; _hasLastScanPosition = false; _scanRequested = true;
        }
        if (_locationIndexReady) return true;
        // Until world locations are generated, this reports ready so scanning can run on locations
        // spawned over the network. The full index is built on a later frame.
        if (!zoneSystem.LocationsGenerated) return true;
        if (_locationSnapshot == null)
        {
            // A missing list leaves the index not ready, so the read is tried again on the next
            // frame while scanning still goes on.
            var locations = zoneSystem.GetLocationList(); if (locations == null) { DebugLog("World location list is unavailable. Continuing with server-loaded locations."); return true; }
            // Indexing works from a copy, so changes to the game's list during the multi-frame
            // build do not disturb the loop.
            _locationSnapshot = new ZoneSystem.LocationInstance[locations.Count]; locations.CopyTo(_locationSnapshot, 0); _locationSnapshotIndex = 0; DebugLog("Starting location index build.");
        }
        // At most 50 entries are indexed per frame. For example, 5000 locations take 100 frames.
        for (int count = 0; count < IndexEntriesPerFrame && _locationSnapshotIndex < _locationSnapshot.Length; count++) AddLocationToIndex(_locationSnapshot[_locationSnapshotIndex++]);
        // Returning false makes Update skip position scans until indexing finishes. Portals were
        // already handled before this point.
        if (_locationSnapshotIndex < _locationSnapshot.Length) return false;
        _locationSnapshot = null; _locationIndexReady = true; DebugLog(string.Format(CultureInfo.InvariantCulture, "Location index ready. locations={0}, cells={1}, networkLocations={2}, roots={3}.", _indexedLocationCount, _locationBuckets.Count, _networkLocationCount, _rootRegistrationCount));
        return true;
    }

    private void AddLocationToIndex(ZoneSystem.LocationInstance instance)
    {
        object zoneLocation = LocationField == null ? null : LocationField.GetValue(instance); if (zoneLocation == null) return;
        object positionValue = PositionField == null ? null : PositionField.GetValue(instance); if (!(positionValue is Vector3)) return;
        string rawName = ReadString(zoneLocation, NameField), prefabName = ReadString(zoneLocation, PrefabNameField);
        // The prefab name is used when the location has no name of its own. Excluded and nameless
        // entries are skipped.
        string sourceName = string.IsNullOrWhiteSpace(rawName) ? prefabName : rawName; if (string.IsNullOrWhiteSpace(sourceName) || IsExcludedLocation(sourceName, prefabName)) return;
        var cached = new CachedLocation { ZoneLocation = zoneLocation, SourceName = sourceName, PrefabName = prefabName, Position = (Vector3)positionValue, IsDungeon = IsDungeon(sourceName, prefabName), Biome = ReadBiome(zoneLocation) };
        AddCachedLocation(cached);
    }

    private void AddCachedLocation(CachedLocation location)
    {
        if (IsExcludedLocation(location.SourceName, location.PrefabName)) return;
        // A duplicate key means the location is already in the grid.
        string key = BuildLocationKey(location.SourceName, location.Position); if (!_cachedLocationKeys.Add(key)) return;
        Vector2Int cell = GetLocationCell(location.Position);
        if (!_locationBuckets.TryGetValue(cell, out var bucket)) { bucket = new List<CachedLocation>(); _locationBuckets.Add(cell, bucket); }
        bucket.Add(location); _indexedLocationCount++;
    }

    private void ScanNearbyLocations(Vector3 playerPosition, float radius, float radiusSquared)
    {
        float flametalRadius = MarkFlametalOreVeins.Value ? radius + FlametalOreExtraRadius : radius;
        // The cell span covers the larger Flametal radius. For example, 50 + 50 = 100 m over 128 m
        // cells gives a radius of 1 cell, which is 3×3 cells. A radius of 1000 m gives
        // ceil(1050/128) = 9, which is 19×19 cells.
        int cellRadius = Mathf.CeilToInt(flametalRadius / LocationCellSize), candidates = 0, nearby = 0, accepted = 0, pinsAdded = 0;
        var center = GetLocationCell(playerPosition);
        for (int x = center.x - cellRadius; x <= center.x + cellRadius; x++)
        for (int z = center.y - cellRadius; z <= center.y + cellRadius; z++)
        {
            if (!_locationBuckets.TryGetValue(new Vector2Int(x, z), out var bucket)) continue;
            foreach (var cached in bucket)
            {
                candidates++;
                float dx = playerPosition.x - cached.Position.x, dz = playerPosition.z - cached.Position.z;
                // Only Flametal locations use the radius extended by 50 m. Everything else uses
                // the configured radius.
                float activeRadiusSquared = IsFlametalLocation(cached) && MarkFlametalOreVeins.Value ? flametalRadius * flametalRadius : radiusSquared;
                if (dx * dx + dz * dz > activeRadiusSquared) continue; nearby++; if (!ShouldTrack(cached, out bool builtIn)) continue; accepted++;
                string key = BuildLocationKey(cached.SourceName, cached.Position);
                // A disabled feature counts as already done, so a location is skipped only when
                // every enabled output has been delivered.
                bool alreadyNotified = !ShowNotification.Value || _announcedLocations.Contains(key);
                bool alreadyOnMap = !MarkOnMap.Value || _markedLocations.Contains(key);
                if (alreadyNotified && alreadyOnMap) continue;
                string displayName = GetDisplayName(cached.SourceName, cached.PrefabName);
                if (MarkOnMap.Value && !_markedLocations.Contains(key) && Minimap.instance != null)
                {
                    var defaultIcon = builtIn ? GetDefaultLocationIcon(cached) : Minimap.PinType.Icon2;
                    var icon = ResolveMarkerIcon(cached.SourceName, cached.PrefabName, displayName, defaultIcon);
                    AddMapMarker(cached.Position, displayName, icon); _markedLocations.Add(key); pinsAdded++;
                }
                if (ShowNotification.Value && !_announcedLocations.Contains(key))
                {
                    // The location is marked as announced only once the HUD exists, so a missed
                    // message is tried again on a later scan.
                    if (MessageHud.instance != null) { MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, displayName + " found!"); _announcedLocations.Add(key); }
                }
            }
        }
        DebugLog(string.Format(CultureInfo.InvariantCulture, "Scan at ({0:0}, {1:0}): candidates={2}, nearby={3}, accepted={4}, pinsAdded={5}.", playerPosition.x, playerPosition.z, candidates, nearby, accepted, pinsAdded));
    }

    private void ScanKnownYggdrasilRoots(Vector3 playerPosition, float radiusSquared)
    {
        if (MarkYggdrasilRoots == null || !MarkYggdrasilRoots.Value) return;
        // Destroyed Unity objects compare equal to null, so unloaded roots are pruned here.
        _knownYggdrasilRoots.RemoveWhere(root => root == null);
        int nearby = 0, pinsAdded = 0;
        foreach (var root in _knownYggdrasilRoots)
        {
            // Roots still pass a name check here, even though registration already filtered on
            // name.
            if (root == null || root.gameObject == null || root.gameObject.name.IndexOf("YggdrasilRoot", StringComparison.OrdinalIgnoreCase) < 0) continue;
            var position = root.transform.position;
            float dx = playerPosition.x - position.x, dz = playerPosition.z - position.z;
            if (dx * dx + dz * dz > radiusSquared) continue;
            nearby++;
            string key = BuildLocationKey("YggdrasilRoot", position);
            if (MarkOnMap.Value && !_markedLocations.Contains(key) && Minimap.instance != null)
            {
                var icon = ResolveMarkerIcon(root.gameObject.name, "YggdrasilRoot", "Ancient Root", Minimap.PinType.Icon3);
                AddMapMarker(position, "Ancient Root", icon); _markedLocations.Add(key); pinsAdded++;
            }
            if (ShowNotification.Value && !_announcedLocations.Contains(key) && MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "Ancient Root found!"); _announcedLocations.Add(key);
            }
        }
        DebugLog(string.Format(CultureInfo.InvariantCulture, "Root scan: registered={0}, nearby={1}, pinsAdded={2}.", _knownYggdrasilRoots.Count, nearby, pinsAdded));
    }
    private void RegisterYggdrasilRoot(ResourceRoot root)
    {
        if (root != null && root.gameObject.name.IndexOf("YggdrasilRoot", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            // A scan is requested even for a root that is already known, so its surroundings are
            // checked again.
            if (_knownYggdrasilRoots.Add(root)) { _rootRegistrationCount++; DebugLog(string.Format(CultureInfo.InvariantCulture, "Registered Ancient Root at ({0:0}, {1:0}).", root.transform.position.x, root.transform.position.z)); }
            RequestScan();
        }
    }
    private void RegisterYggdrasilRoot(GameObject gameObject) { if (gameObject != null) RegisterYggdrasilRoot(gameObject.GetComponentInChildren<ResourceRoot>(true)); }
    private void RegisterPortal(TeleportWorld portal) { if (portal != null && _knownPortals.Add(portal)) _nextPortalScan = 0f; }
    private void LoadPortalDismissals()
    {
        if (!File.Exists(_portalDismissalsPath)) return;
        try
        {
            foreach (string line in File.ReadAllLines(_portalDismissalsPath))
            {
            // The line format is world|x|z|name in Base64. The split limit of 4 keeps any extra
            // separators inside the name field.
            string[] parts = line.Split(new[] { '|' }, 4);
            if (parts.Length != 4 || !long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long world) || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) || !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z)) continue;
            // A name that is not valid Base64 drops only that line.
            try { _portalDismissals.Add(new PortalDismissal { World = world, Position = new Vector3(x, 0f, z), Name = Encoding.UTF8.GetString(Convert.FromBase64String(parts[3])) }); }
            catch (FormatException) { }
            }
        }
        catch (Exception exception) { Logger.LogWarning("Could not read dismissed portal pins: " + exception.Message); }
    }
    private void SavePortalDismissals()
    {
        string[] lines = new string[_portalDismissals.Count];
        for (int i = 0; i < _portalDismissals.Count; i++)
        {
            var dismissal = _portalDismissals[i];
            // The "R" format round-trips the floats, so a reloaded position matches the saved one
            // exactly. The y value is not stored and reloads as 0.
            lines[i] = string.Join("|", new[] { dismissal.World.ToString(CultureInfo.InvariantCulture), dismissal.Position.x.ToString("R", CultureInfo.InvariantCulture), dismissal.Position.z.ToString("R", CultureInfo.InvariantCulture), Convert.ToBase64String(Encoding.UTF8.GetBytes(dismissal.Name)) });
        }
        // The whole file is rewritten from the in-memory list each time.
        try { File.WriteAllLines(_portalDismissalsPath, lines, Encoding.UTF8); }
        catch (Exception exception) { Logger.LogWarning("Could not save dismissed portal pins: " + exception.Message); }
    }
    private static long CurrentWorldId() => ZNet.instance == null ? 0L : ZNet.instance.GetWorldUID();
    private bool IsPortalDismissed(long world, Vector3 position, string name)
    {
        foreach (var dismissal in _portalDismissals)
            if (dismissal.World == world && string.Equals(dismissal.Name, name, StringComparison.Ordinal) && HorizontalDistanceSquared(dismissal.Position, position) <= 1.5f * 1.5f) return true;
        return false;
    }
    private void ClearPortalDismissals(long world, Vector3 position, string currentName, bool mismatchedOnly)
    {
        float maximumDistance = mismatchedOnly ? 0.5f : 1.5f;
        // With mismatchedOnly, this drops dismissals within 0.5 m whose name differs, so a renamed
        // portal gets a pin again. Without it, every dismissal within 1.5 m is dropped whatever
        // its name. The file is rewritten only when something was removed.
        if (_portalDismissals.RemoveAll(dismissal => dismissal.World == world && HorizontalDistanceSquared(dismissal.Position, position) <= maximumDistance * maximumDistance && (!mismatchedOnly || !string.Equals(dismissal.Name, currentName, StringComparison.Ordinal))) > 0) SavePortalDismissals();
    }
    private void RememberPortalPinRemoval(Minimap minimap, Minimap.PinData pin)
    {
        // This records a dismissal only while the position-based RemovePin overload is running.
        // Removals this plugin makes directly through RemovePin(PinData) therefore do not become
        // dismissals. Only saved, named portal-icon pins on the live minimap count.
        if (!_removingMapPin || pin == null || !pin.m_save || pin.m_type != Minimap.PinType.Icon4 || string.IsNullOrWhiteSpace(pin.m_name) || !ReferenceEquals(minimap, Minimap.instance) || Player.m_localPlayer == null) return;
        long world = CurrentWorldId();
        // Without a world id (zero), dismissals are neither checked nor stored.
        if (world == 0L || IsPortalDismissed(world, pin.m_pos, pin.m_name)) return;
        _portalDismissals.Add(new PortalDismissal { World = world, Position = pin.m_pos, Name = pin.m_name }); SavePortalDismissals();
    }
    private void PortalNameEntered(TeleportWorld portal, string name)
    {
        if (portal == null || string.IsNullOrWhiteSpace(name)) return;
        long world = CurrentWorldId();
        // Renaming a portal drops every dismissal within 1.5 m and forces an immediate portal
        // scan, so a pin under the new name appears.
        if (world != 0L) ClearPortalDismissals(world, portal.transform.position, null, false);
        _nextPortalScan = 0f;
    }
    private void ScanKnownPortals()
    {
        if (MarkPortals == null || !MarkPortals.Value || MarkOnMap == null || !MarkOnMap.Value) return;
        Minimap map = Minimap.instance; if (map == null) return;
        // A new minimap instance invalidates every tracked pin, so the portals are swept and
        // matched again.
        if (!ReferenceEquals(_portalMinimap, map)) { _portalMinimap = map; _portalPins.Clear(); _loadedPortalsIndexed = false; _nextPortalScan = 0f; }
        // This picks up portals that were already in the scene before the Awake patch could report
        // them.
        if (!_loadedPortalsIndexed) { foreach (var portal in FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None)) _knownPortals.Add(portal); _loadedPortalsIndexed = true; }
        // Portal pins are refreshed at most every 2 s. Unscaled time keeps this running while game
        // time is scaled or paused.
        if (Time.unscaledTime < _nextPortalScan) return;
        _nextPortalScan = Time.unscaledTime + 2f; _knownPortals.RemoveWhere(portal => portal == null);
        // If the pin list cannot be read, the containment checks below treat every pin as still
        // present.
        var instantiatedPins = MinimapPinsField?.GetValue(map) as List<Minimap.PinData>;
        foreach (var portal in _knownPortals)
        {
            var view = portal.GetComponent<ZNetView>(); var zdo = view == null ? null : view.GetZDO(); if (zdo == null) continue;
            ZDOID id = zdo.m_uid; string name = zdo.GetString(ZDOVars.s_tag, string.Empty); Vector3 position = portal.transform.position;
            long world = CurrentWorldId();
            if (string.IsNullOrWhiteSpace(name))
            {
                // An unnamed portal loses its dismissals. Its pin is removed only if this plugin
                // created it and the pin is still on the map.
                if (world != 0L) ClearPortalDismissals(world, position, null, false);
                if (_portalPins.TryGetValue(id, out PortalPin existing))
                { if (existing.Created && (instantiatedPins == null || instantiatedPins.Contains(existing.Pin))) map.RemovePin(existing.Pin); _portalPins.Remove(id); }
                continue;
            }
            // Dismissals with a stale name are cleared first. A portal still dismissed under its
            // current name gets no pin and no tracking.
            if (world != 0L) { ClearPortalDismissals(world, position, name, true); if (IsPortalDismissed(world, position, name)) { _portalPins.Remove(id); continue; } }
            // While the tracked pin is still on the map, only pins this plugin added follow a
            // renamed portal; adopted pins keep their own name. If the pin has left the map list,
            // tracking is dropped and the portal is matched again below.
            if (_portalPins.TryGetValue(id, out PortalPin tracked)) { if (instantiatedPins == null || instantiatedPins.Contains(tracked.Pin)) { if (tracked.Created) tracked.Pin.m_name = name; continue; } _portalPins.Remove(id); }
            var matching = FindPortalPin(instantiatedPins, position, name);
            // A saved portal pin within 3 m blocks adding a new one. It is adopted (Created false)
            // only if its name is identical, so pins that already exist are never renamed or
            // removed when the portal loses its name.
            if (matching != null) { if (string.Equals(matching.m_name, name, StringComparison.Ordinal)) _portalPins[id] = new PortalPin { Pin = matching }; continue; }
            var pin = map.AddPin(position, Minimap.PinType.Icon4, name, true, false);
            _portalPins[id] = new PortalPin { Pin = pin, Created = true };
        }
    }
    private void RemovePortalMarker(ZDOMan manager, ZDOID id)
    {
        bool tracked = _portalPins.TryGetValue(id, out PortalPin existing);
        ZDO zdo = null;
        if (!tracked)
        {
            // For an untracked ZDO, only destroyed portal prefabs are handled.
            zdo = manager.GetZDO(id); if (zdo == null || Game.instance == null || !Game.instance.PortalPrefabHash.Contains(zdo.GetPrefab())) return;
        }
        // Dismissals at a destroyed portal's spot are cleared, so a new portal there with the same
        // name gets a pin again.
        long world = CurrentWorldId(); if (world != 0L) ClearPortalDismissals(world, tracked ? existing.Pin.m_pos : zdo.GetPosition(), null, false);
        var map = Minimap.instance; if (map == null) { _portalPins.Remove(id); return; }
        var pins = MinimapPinsField?.GetValue(map) as List<Minimap.PinData>;
        if (tracked) { if (pins == null || pins.Contains(existing.Pin)) map.RemovePin(existing.Pin); _portalPins.Remove(id); return; }
        string name = zdo.GetString(ZDOVars.s_tag, string.Empty); if (string.IsNullOrWhiteSpace(name)) return;
        // For an untracked portal, only a pin with the exact same name within 3 m is removed.
        var matching = FindPortalPin(pins, zdo.GetPosition(), name); if (matching != null && string.Equals(matching.m_name, name, StringComparison.Ordinal)) map.RemovePin(matching);
    }
    private static Minimap.PinData FindPortalPin(List<Minimap.PinData> pins, Vector3 position, string name)
    {
        if (pins == null) return null; Minimap.PinData best = null; float bestDistance = 3f * 3f; int bestNameScore = 1;
        foreach (var pin in pins)
        {
            if (!pin.m_save || pin.m_type != Minimap.PinType.Icon4) continue;
            float distance = HorizontalDistanceSquared(pin.m_pos, position); int nameScore = string.Equals(pin.m_name, name, StringComparison.Ordinal) ? 0 : 1;
            if (distance > 3f * 3f) continue;
            // An exact name match always beats distance. For example, a same-named pin 2 m away
            // wins over a differently named pin 0.5 m away. Among equal name scores the closer pin
            // wins, and nothing beyond 3 m is considered.
            if (best == null || nameScore < bestNameScore || (nameScore == bestNameScore && distance < bestDistance)) { best = pin; bestDistance = distance; bestNameScore = nameScore; }
        }
        return best;
    }
    private void ScanKnownResourceNodes(Vector3 playerPosition, float radiusSquared)
    {
        _knownResourceNodes.RemoveWhere(node => node == null);
        foreach (var node in _knownResourceNodes)
        {
            string displayName = GetResourceNodeDisplayName(node);
            if (string.IsNullOrEmpty(displayName)) continue;
            var position = node.transform.position;
            float dx = playerPosition.x - position.x, dz = playerPosition.z - position.z;
            if (dx * dx + dz * dz > radiusSquared) continue;
            string key = BuildLocationKey(displayName, position);
            if (MarkOnMap.Value && !_markedLocations.Contains(key) && Minimap.instance != null)
            {
                var icon = ResolveMarkerIcon(node.name, string.Empty, displayName, Minimap.PinType.Icon3);
                AddMapMarker(position, displayName, icon); _markedLocations.Add(key);
            }
            if (ShowNotification.Value && !_announcedLocations.Contains(key) && MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, displayName + " found!"); _announcedLocations.Add(key);
            }
        }
    }
    private void RegisterResourceNode(GameObject gameObject)
    {
        if (gameObject == null) return;
        foreach (var transform in gameObject.transform.root.GetComponentsInChildren<Transform>(true))
        {
            // The whole root hierarchy is searched, because the copper or silver node may be a
            // child of the object that was spawned.
            var node = transform.gameObject; if (IsKnownResourceNode(node) && _knownResourceNodes.Add(node)) RequestScan();
        }
    }
    private void IndexLoadedMineRocks()
    {
        // This runs once per world, after indexing, to catch rocks that were loaded before the
        // spawn patch could see them.
        if (_loadedMineRocksIndexed) return;
        foreach (var node in FindObjectsByType<MineRock>(FindObjectsSortMode.None)) RegisterResourceNode(node.gameObject);
        foreach (var node in FindObjectsByType<MineRock5>(FindObjectsSortMode.None)) RegisterResourceNode(node.gameObject);
        _loadedMineRocksIndexed = true;
    }
    private static string GetResourceNodeDisplayName(GameObject gameObject)
    {
        if (gameObject == null) return null;
        string name = gameObject.name;
        if (MarkCopperDeposits != null && MarkCopperDeposits.Value && IsCopperDeposit(name)) return "Copper Deposit";
        if (MarkSilverVeins != null && MarkSilverVeins.Value && name.IndexOf("SilverVein", StringComparison.OrdinalIgnoreCase) >= 0) return "Silver Vein";
        return null;
    }
    private static bool IsKnownResourceNode(GameObject gameObject)
    {
        if (gameObject == null) return false;
        string name = gameObject.name; return IsCopperDeposit(name) || name.IndexOf("SilverVein", StringComparison.OrdinalIgnoreCase) >= 0;
    }
    private static bool IsCopperDeposit(string name) => name.StartsWith("rock4_copper", StringComparison.OrdinalIgnoreCase) || name.StartsWith("MineRock_Copper", StringComparison.OrdinalIgnoreCase) || name.StartsWith("CopperDeposit", StringComparison.OrdinalIgnoreCase);
    private static int ResolveLocationBiome(string sourceName, string prefabName, int biome)
    {
        // When the biome is unknown, Ashlands is inferred from the name so that Ashlands rules can
        // still match network-spawned locations.
        if (biome != (int)Heightmap.Biome.None) return biome;
        string text = sourceName + " " + prefabName;
        if (text.IndexOf("MorgenHole", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("CharredFortress", StringComparison.OrdinalIgnoreCase) >= 0) return (int)Heightmap.Biome.AshLands;
        return biome;
    }
    private void RegisterNetworkLocation(Location location)
    {
        if (location == null || location.gameObject == null) return;
        RegisterLoadedLocation(location.gameObject.name, location.gameObject.name, location.transform.position, ReadBiome(location, LocationBiomeField));
    }
    private void RegisterZoneLocation(ZoneSystem.ZoneLocation zoneLocation, Vector3 position)
    {
        if (zoneLocation == null) return;
        string name = ReadString(zoneLocation, NameField), prefabName = ReadString(zoneLocation, PrefabNameField);
        RegisterLoadedLocation(name, prefabName, position, ReadBiome(zoneLocation));
    }
    private void RegisterLocationProxy(LocationProxy proxy)
    {
        if (proxy == null || LocationProxyInstanceField == null) return;
        var instance = LocationProxyInstanceField.GetValue(proxy) as GameObject;
        if (instance == null) { DebugLog("Location proxy spawned without an instantiated location object."); return; }
        RegisterNetworkLocation(instance.GetComponentInChildren<Location>(true));
    }
    private void RegisterLoadedLocation(string sourceName, string prefabName, Vector3 position, int biome)
    {
        if (IsExcludedLocation(sourceName, prefabName)) return;
        if (string.IsNullOrWhiteSpace(sourceName)) sourceName = prefabName;
        if (string.IsNullOrWhiteSpace(sourceName)) return;
        biome = ResolveLocationBiome(sourceName, prefabName, biome);
        var cached = new CachedLocation { SourceName = sourceName, PrefabName = prefabName, Position = position, IsDungeon = IsDungeon(sourceName, prefabName), Biome = biome };
        _networkLocationCount++; DebugLog(string.Format(CultureInfo.InvariantCulture, "Registered server location '{0}' / '{1}' at ({2:0}, {3:0}), biome={4}, dungeon={5}, accepted={6}.", sourceName, prefabName, position.x, position.z, biome, cached.IsDungeon, ShouldTrack(cached)));
        // Until the grid of the current world session exists, the location is queued and added when
        // that grid is created.
        if (_locationBuckets == null || !ReferenceEquals(_indexedZoneSystem, ZoneSystem.instance)) { _pendingNetworkLocations.Add(cached); RequestScan(); return; }
        AddCachedLocation(cached); RequestScan();
    }
    private void RequestScan() => _scanRequested = true;
    private static Vector2Int GetLocationCell(Vector3 position) => new Vector2Int(Mathf.FloorToInt(position.x / LocationCellSize), Mathf.FloorToInt(position.z / LocationCellSize));
    private static float HorizontalDistanceSquared(Vector3 first, Vector3 second) { float dx = first.x - second.x, dz = first.z - second.z; return dx * dx + dz * dz; }
    private static void AddMapMarker(Vector3 position, string shortName, Minimap.PinType icon)
    {
        var map = Minimap.instance;
        // No pin is added when the minimap already reports a similar pin at this spot.
        if (HaveSimilarPinMethod != null && (bool)HaveSimilarPinMethod.Invoke(map, new object[] { position, icon, shortName, true })) return;
        map.AddPin(position, icon, shortName, true, false);
    }
    private bool ShouldTrack(CachedLocation location) => ShouldTrack(location, out _);
    private bool ShouldTrack(CachedLocation location, out bool builtIn)
    {
        builtIn = true;
        if (IsExcludedLocation(location.SourceName, location.PrefabName)) return false;
        // Flametal locations are accepted whatever their biome, before any rule is checked.
        if (MarkFlametalOreVeins != null && MarkFlametalOreVeins.Value && IsFlametalLocation(location)) return true;
        string text = GetSearchText(location.SourceName, location.PrefabName);
        if (MarkTraders != null && MarkTraders.Value && MatchesLocation(text, TraderLocations)) return true;
        if (MarkBosses != null && MarkBosses.Value && MatchesLocation(text, BossLocations)) return true;
        foreach (var rule in _poiRules) if (rule.Enabled.Value && rule.Matches(location.Biome, location.SourceName, location.PrefabName)) return true;
        // builtIn is false only for matches from the additional names, which then default to
        // Icon2.
        builtIn = false; return MatchesAdditionalPoiFilter(location);
    }
    private static Minimap.PinType GetDefaultLocationIcon(CachedLocation location)
    {
        string text = GetSearchText(location.SourceName, location.PrefabName);
        if (text.IndexOf("FireHole", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("Surtling", StringComparison.OrdinalIgnoreCase) >= 0) return Minimap.PinType.Icon0;
        foreach (string resourceName in ResourceLocationNames) if (text.IndexOf(resourceName, StringComparison.OrdinalIgnoreCase) >= 0) return Minimap.PinType.Icon3;
        return Minimap.PinType.Icon2;
    }
    private Minimap.PinType ResolveMarkerIcon(string sourceName, string prefabName, string displayName, Minimap.PinType defaultIcon)
    {
        string text = MarkerOverrides?.Value ?? string.Empty;
        // The override text is parsed again only when the config string changes. Otherwise the
        // cached list is reused on every call.
        if (!string.Equals(text, _markerOverridesText, StringComparison.Ordinal))
        {
            _markerOverridesText = text; _markerOverrides.Clear();
            foreach (string entry in text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // This accepts a name followed by whitespace, "=" or ":" and then 1, 2 or 3,
                // optionally quoted. Examples are `rock4_copper "1"`, `SunkenCrypt4=2` and
                // `TarPit: 3`. Entries that do not match are ignored.
                Match match = Regex.Match(entry, "^\\s*(?<name>.+?)(?:\\s+|=|:)\\s*\"?(?<icon>[123])\"?\\s*$");
                if (!match.Success) continue;
                string overrideName = NormalizeMarkerName(match.Groups["name"].Value); if (overrideName.Length == 0) continue;
                char icon = match.Groups["icon"].Value[0];
                // Digit 1 becomes Icon3, 2 becomes Icon2 and 3 becomes Icon0.
                _markerOverrides.Add(new MarkerOverride { Name = overrideName, Icon = icon == '2' ? Minimap.PinType.Icon2 : icon == '1' ? Minimap.PinType.Icon3 : Minimap.PinType.Icon0 });
            }
        }
        var resolved = defaultIcon; int bestLength = 0;
        // Both the source name and the prefab name are tried against each override.
        string normalizedSourceName = NormalizeMarkerName(sourceName), normalizedPrefabName = NormalizeMarkerName(prefabName);
        foreach (var configured in _markerOverrides)
        {
            // The longest matching override wins. Because only shorter names are skipped, a later
            // entry of equal length replaces an earlier one.
            if (configured.Name.Length < bestLength) continue;
            if (MatchesMarkerPrefab(configured.Name, normalizedSourceName) || MatchesMarkerPrefab(configured.Name, normalizedPrefabName)) { resolved = configured.Icon; bestLength = configured.Name.Length; }
        }
        // Matching against the display name is a fallback used only when no prefab or source name
        // matched. It needs an exact, case-insensitive match, and the last matching entry wins.
        if (bestLength > 0) return resolved;
        string legacyDisplayName = NormalizeMarkerName(displayName);
        foreach (var configured in _markerOverrides)
            if (string.Equals(configured.Name, legacyDisplayName, StringComparison.OrdinalIgnoreCase)) resolved = configured.Icon;
        return resolved;
    }
    private static string NormalizeMarkerName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return string.Empty;
        // This strips surrounding quotes, any path and a "(Clone)" suffix. For example,
        // "Assets/SunkenCrypt4(Clone)" becomes "SunkenCrypt4".
        name = name.Trim().Trim('"').Trim();
        int separator = Math.Max(name.LastIndexOf('/'), name.LastIndexOf('\\'));
        if (separator >= 0) name = name.Substring(separator + 1);
        const string cloneSuffix = "(Clone)";
        if (name.EndsWith(cloneSuffix, StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - cloneSuffix.Length).TrimEnd();
        return name;
    }
    private static bool MatchesMarkerPrefab(string configuredName, string prefabName)
    {
        if (string.Equals(configuredName, prefabName, StringComparison.OrdinalIgnoreCase)) return true;
        // The prefix form applies only when the configured name does not end in a digit and
        // everything after it is digits. "SunkenCrypt" matches "SunkenCrypt4", but "SunkenCrypt4"
        // does not match "SunkenCrypt45", and "rock4_copper" does not match "rock4_copper_frac".
        if (configuredName.Length == 0 || prefabName.Length <= configuredName.Length || char.IsDigit(configuredName[configuredName.Length - 1]) || !prefabName.StartsWith(configuredName, StringComparison.OrdinalIgnoreCase)) return false;
        for (int index = configuredName.Length; index < prefabName.Length; index++) if (!char.IsDigit(prefabName[index])) return false;
        return true;
    }
    private static bool IsFlametalLocation(CachedLocation location) => location.SourceName.StartsWith("LeviathanLava", StringComparison.OrdinalIgnoreCase) || location.PrefabName.StartsWith("LeviathanLava", StringComparison.OrdinalIgnoreCase);
    private static bool MatchesLocation(string name, string[] locations) { foreach (string location in locations) if (name.IndexOf(location, StringComparison.OrdinalIgnoreCase) >= 0) return true; return false; }
    private bool MatchesAdditionalPoiFilter(CachedLocation location)
    {
        if (AdditionalPoiNames == null || string.IsNullOrWhiteSpace(AdditionalPoiNames.Value)) return false;
        string name = GetSearchText(location.SourceName, location.PrefabName);
        foreach (string fragment in AdditionalPoiNames.Value.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            if (!string.IsNullOrWhiteSpace(fragment) && name.IndexOf(fragment.Trim(), StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }
    private static string GetSearchText(string sourceName, string prefabName)
    {
        string text = sourceName + " " + prefabName;
        // Infested-mine entrances get an extra "InfestedMine" token, so the Infested Mines rule
        // and icon matching also catch DvergrTownEntrance names.
        if (!IsInfestedMineEntrance(sourceName, prefabName)) return text;
        return text + " InfestedMine";
    }
    private static bool IsDungeon(string name, string prefabName)
    {
        string lookup = (name + " " + prefabName).ToLowerInvariant();
        foreach (string token in new[] { "crypt", "cave", "dungeon", "mine", "catacomb", "tomb", "burial", "sunken", "infested", "morgenhole", "thedarkesthole", "thehole", "dvergrtownentrance", "hildir_plainsfortress" })
            if (lookup.Contains(token)) return true; return false;
    }
    private static bool IsInfestedMineEntrance(string sourceName, string prefabName)
    {
        string text = sourceName + " " + prefabName;
        return text.IndexOf("DvergrTownEntrance", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("InfestedMine", StringComparison.OrdinalIgnoreCase) >= 0;
    }
    private static string GetDisplayName(string sourceName, string prefabName)
    {
        string name = sourceName + " " + prefabName;
        if (sourceName.StartsWith("LeviathanLava", StringComparison.OrdinalIgnoreCase) || prefabName.StartsWith("LeviathanLava", StringComparison.OrdinalIgnoreCase)) return "Flametal Ore Vein";
        if (name.IndexOf("Mistlands_GuardTower", StringComparison.OrdinalIgnoreCase) >= 0) return "Guard Tower";
        if (name.IndexOf("Mistlands_Giant1", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Mistlands_Giant2", StringComparison.OrdinalIgnoreCase) >= 0) return "Giant Remains";
        if (name.IndexOf("Vendor_BlackForest", StringComparison.OrdinalIgnoreCase) >= 0) return "Haldor";
        if (name.IndexOf("Hildir_camp", StringComparison.OrdinalIgnoreCase) >= 0) return "Hildir";
        if (name.IndexOf("BogWitch_Camp", StringComparison.OrdinalIgnoreCase) >= 0) return "Bog Witch";
        if (IsInfestedMineEntrance(sourceName, prefabName)) return "Infested Mine";
        if (name.IndexOf("MorgenHole", StringComparison.OrdinalIgnoreCase) < 0 && name.IndexOf("PutridHole", StringComparison.OrdinalIgnoreCase) < 0)
            return MakeShortName(sourceName);
        return "Putrid Hole";
    }
    private static bool IsExcludedLocation(string sourceName, string prefabName)
    {
        string name = sourceName + " " + prefabName;
        return name.IndexOf("InfestedTree", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Infested Tree", StringComparison.OrdinalIgnoreCase) >= 0;
    }
    private static string MakeShortName(string name)
    {
        int separatorIndex = Math.Max(name.LastIndexOf('/'), name.LastIndexOf('\\'));
        if (separatorIndex >= 0 && separatorIndex + 1 < name.Length) name = name.Substring(separatorIndex + 1);
        name = Regex.Replace(name, "\\s*\\(Clone\\)\\s*$", string.Empty, RegexOptions.IgnoreCase);
        // Digits are removed, capitals get a space in front, and underscores or dashes become
        // spaces. For example, "Mistlands_Excavation1" becomes "Mistlands Excavation" and
        // "SunkenCrypt4(Clone)" becomes "Sunken Crypt".
        name = Regex.Replace(name, "\\d+", string.Empty); name = Regex.Replace(name, "(?<!^)([A-Z])", " $1"); name = Regex.Replace(name, "[_-]+", " "); name = Regex.Replace(name, "\\s+", " ").Trim();
        // The result is capped at 28 characters. A name that ends up empty becomes "Unknown
        // location".
        if (name.Length > 28) name = name.Substring(0, 28).TrimEnd(); return string.IsNullOrWhiteSpace(name) ? "Unknown location" : name;
    }
    /// <summary>
    /// The key is the short name plus the position rounded to whole metres, for example "Sunken
    /// Crypt|1234|-567". Digits are stripped from the name, so SunkenCrypt3 and SunkenCrypt4 at the
    /// same rounded spot share one key. The same location reported by both the world list and a
    /// network spawn also collapses to one key.
    /// </summary>
    private static string BuildLocationKey(string name, Vector3 position) => string.Format(CultureInfo.InvariantCulture, "{0}|{1:0}|{2:0}", MakeShortName(name), position.x, position.z);
    private static int ReadBiome(object zoneLocation) => ReadBiome(zoneLocation, BiomeField);
    private static int ReadBiome(object instance, FieldInfo field)
    {
        if (instance == null || field == null) return 0;
        object value = field.GetValue(instance); if (value == null) return 0;
        return Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }
    private static string ReadString(object instance, FieldInfo field) => (field == null ? null : field.GetValue(instance) as string) ?? string.Empty;
    private static FieldInfo FindNestedField(string nestedTypeName, string fieldName)
    {
        var type = typeof(ZoneSystem).GetNestedType(nestedTypeName, BindingFlags.NonPublic | BindingFlags.Public); return type == null ? null : type.GetField(fieldName, InstanceAny);
    }
    /// <summary>
    /// NaN or infinite values fall back to 100 m. Everything else is clamped to the range 1 to 1000
    /// m.
    /// </summary>
    private static float SanitizeRadius(float value) => float.IsNaN(value) || float.IsInfinity(value) ? 100f : Mathf.Clamp(value, 1f, 1000f);
    [HarmonyPatch(typeof(ResourceRoot), "Awake")]
    private static class ResourceRootAwakePatch { private static void Postfix(ResourceRoot __instance) { Instance?.RegisterYggdrasilRoot(__instance); } }
    [HarmonyPatch(typeof(ZNetScene), "CreateObject", new[] { typeof(ZDO) })]
    private static class ZNetSceneCreateObjectPatch { private static void Postfix(GameObject __result) { Instance?.RegisterYggdrasilRoot(__result); Instance?.RegisterResourceNode(__result); } }
    [HarmonyPatch(typeof(TeleportWorld), "Awake")]
    private static class TeleportWorldAwakePatch { private static void Postfix(TeleportWorld __instance) { Instance?.RegisterPortal(__instance); } }
    /// <summary>
    /// Argument 0 is the new portal text.
    /// </summary>
    [HarmonyPatch(typeof(TeleportWorld), "SetText")]
    private static class TeleportWorldSetTextPatch { private static void Postfix(TeleportWorld __instance, string __0) { Instance?.PortalNameEntered(__instance, __0); } }
    [HarmonyPatch(typeof(Minimap), "RemovePin", new[] { typeof(Vector3), typeof(float) })]
    private static class MinimapRemovePinAtPositionPatch
    {
        // The flag is true only while the position-based RemovePin overload is running, which
        // tells RememberPortalPinRemoval which removals to record.
        private static void Prefix() { if (Instance != null) Instance._removingMapPin = true; }
        private static void Postfix() { if (Instance != null) Instance._removingMapPin = false; }
    }
    [HarmonyPatch(typeof(Minimap), "RemovePin", new[] { typeof(Minimap.PinData) })]
    private static class MinimapRemovePinDataPatch { private static void Prefix(Minimap __instance, Minimap.PinData __0) { Instance?.RememberPortalPinRemoval(__instance, __0); } }
    /// <summary>
    /// A prefix lets the pin cleanup run before the game handles the destroyed ZDO.
    /// </summary>
    [HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
    private static class ZDOManHandleDestroyedZDOPatch { private static void Prefix(ZDOMan __instance, ZDOID __0) { Instance?.RemovePortalMarker(__instance, __0); } }
    [HarmonyPatch(typeof(Location), "Awake")]
    private static class LocationAwakePatch { private static void Postfix(Location __instance) { Instance?.RegisterNetworkLocation(__instance); } }
    [HarmonyPatch(typeof(LocationProxy), "SpawnLocation")]
    private static class LocationProxySpawnPatch { private static void Postfix(LocationProxy __instance) { Instance?.RegisterLocationProxy(__instance); } }
    /// <summary>
    /// Argument 0 is the zone location and argument 2 is the spawn position.
    /// </summary>
    [HarmonyPatch(typeof(ZoneSystem), "CreateLocationProxy")]
    private static class CreateLocationProxyPatch { private static void Postfix(ZoneSystem.ZoneLocation __0, Vector3 __2) { Instance?.RegisterZoneLocation(__0, __2); } }
    [HarmonyPatch(typeof(ZoneSystem), "SpawnLocation")]
    private static class SpawnLocationPatch { private static void Postfix(ZoneSystem.ZoneLocation __0, Vector3 __2) { Instance?.RegisterZoneLocation(__0, __2); } }
    private sealed class CachedLocation
    {
        internal object ZoneLocation;
        internal string SourceName, PrefabName;
        internal Vector3 Position;
        internal bool IsDungeon;
        internal int Biome;
    }
    /// <summary>
    /// A biome-scoped switch that matches case-insensitive name fragments against the combined
    /// search text.
    /// </summary>
    private sealed class PoiRule
    {
        internal int Biome;
        internal ConfigEntry<bool> Enabled;
        internal string[] NameFragments;
        internal bool Matches(int biome, string sourceName, string prefabName)
        {
            // The biome must be exactly equal. A location whose biome reads as 0 never matches any
            // biome rule.
            if (Biome != biome) return false;
            string searchText = GetSearchText(sourceName, prefabName);
            foreach (string fragment in NameFragments) if (searchText.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }
    }
    private sealed class MarkerOverride
    {
        internal string Name;
        internal Minimap.PinType Icon;
    }
    /// <summary>
    /// Created is true only for pins this plugin added. Adopted pins are never renamed.
    /// </summary>
    private sealed class PortalPin
    {
        internal Minimap.PinData Pin;
        internal bool Created;
    }
    /// <summary>
    /// A portal pin removed by the player, identified by world id, horizontal position and exact
    /// name.
    /// </summary>
    private sealed class PortalDismissal
    {
        internal long World;
        internal Vector3 Position;
        internal string Name;
    }
}
