// The host's part: builds a small world through the stand-ins, loads the plugin as the loader does,
// walks the player past the points of interest and prints what the plugin did.
using System;
using UnityEngine;
using Biome = Heightmap.Biome;

var world = new GameObject("World");
var zoneSystem = world.AddComponent<ZoneSystem>();
world.AddComponent<Minimap>(); world.AddComponent<MessageHud>(); world.AddComponent<ZNet>().m_worldUID = 42;
var game = world.AddComponent<Game>(); var scene = world.AddComponent<ZNetScene>(); var zdoMan = new ZDOMan();
Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();

ZoneSystem.ZoneLocation Location(string name, Biome biome) => new ZoneSystem.ZoneLocation { m_name = name, m_prefabName = name, m_biome = biome };
void AddLocation(string name, Biome biome, float x) => zoneSystem.GetLocationList().Add(new ZoneSystem.LocationInstance { m_location = Location(name, biome), m_position = new Vector3(x, 0f, 10f) });
AddLocation("Crypt3", Biome.BlackForest, 100f);
AddLocation("TrollCave02", Biome.BlackForest, 250f);
AddLocation("SunkenCrypt4", Biome.Swamp, 400f);
AddLocation("GoblinCamp2", Biome.Plains, 550f);
AddLocation("Vendor_BlackForest", Biome.BlackForest, 700f);
zoneSystem.LocationsGenerated = true;

// The loader: a manager object and the class that carries BepInPlugin.
new GameObject("BepInEx_Manager").AddComponent<AutoPOIMarkerPlugin>();

// What the game spawns and the network sends: a Fire Geyser location, a root, a copper deposit and a portal.
zoneSystem.SpawnLocation(Location("FireHole", Biome.Swamp), 0, new Vector3(850f, 0f, -10f));
GameObject Prefab(string name) { var prefab = new GameObject(name); prefab.SetActive(false); return prefab; }
var root = Prefab("YggdrasilRoot"); root.AddComponent<ResourceRoot>();
var copper = Prefab("rock4_copper"); copper.AddComponent<MineRock5>();
var portal = Prefab("portal_wood"); portal.AddComponent<ZNetView>(); portal.AddComponent<TeleportWorld>();
scene.CreateObject(zdoMan.CreateNewZDO(new Vector3(1000f, 0f, 20f), scene.AddPrefab(root)));
scene.CreateObject(zdoMan.CreateNewZDO(new Vector3(1150f, 0f, 0f), scene.AddPrefab(copper)));
int portalHash = scene.AddPrefab(portal); game.PortalPrefabHash.Add(portalHash);
scene.CreateObject(zdoMan.CreateNewZDO(new Vector3(5f, 0f, 5f), portalHash)).GetComponent<TeleportWorld>().SetText("Home");

for (float x = 0f; x <= 1200f; x += 4f)
{
    Player.m_localPlayer.transform.position = new Vector3(x, 0f, 0f);
    Engine.RunFrame(0.1f);
}
foreach (var pin in Minimap.instance.m_pins) Console.WriteLine($"Pin: {pin.m_name}, {pin.m_type}, ({pin.m_pos.x:0}, {pin.m_pos.z:0})");
