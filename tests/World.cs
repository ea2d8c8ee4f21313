/*
 * Base class that builds one world for each test. It creates a "World" GameObject carrying
 * ZoneSystem, Minimap, MessageHud, ZNet, Game and ZNetScene, and a local player. It also redirects
 * console output into a buffer and points the config path at a new temp folder. Tests call Load to
 * add the plugin, then At to move the player and run frames, and then read pins, messages and
 * output through the helpers. Dispose destroys every GameObject, restores the console and deletes
 * the config folder. Test parallelization is disabled because the console and Paths.ConfigPath are
 * process-wide.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The host's part for one test: a world through the stand-ins, the plugin loaded as the loader does, and frames.</summary>
public abstract class World : IDisposable
{
    /// <summary>
    /// The console writer from before the test is kept so that Dispose can put it back.
    /// </summary>
    private readonly TextWriter _console = Console.Out;
    private readonly StringWriter _output = new StringWriter();
    protected readonly ZoneSystem ZoneSystem;
    protected readonly ZNetScene Scene;
    protected readonly ZDOMan ZdoMan = new ZDOMan();
    protected AutoPOIMarkerPlugin Plugin;

    protected World()
    {
        // Each test gets a unique folder, so a config written or edited by one test never reaches
        // another.
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "poi-tests-" + Guid.NewGuid().ToString("N"));
        Console.SetOut(_output);
        var world = new GameObject("World");
        // The location list counts as generated by default; tests set LocationsGenerated to false
        // to cover the other case.
        ZoneSystem = world.AddComponent<ZoneSystem>(); ZoneSystem.LocationsGenerated = true;
        world.AddComponent<Minimap>(); world.AddComponent<MessageHud>(); world.AddComponent<ZNet>().m_worldUID = 7; world.AddComponent<Game>();
        Scene = world.AddComponent<ZNetScene>();
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
    }

    protected string ConfigFile => Path.Combine(Paths.ConfigPath, AutoPOIMarkerPlugin.PluginGuid + ".cfg");
    protected static List<Minimap.PinData> Pins => Minimap.instance.m_pins;
    protected string Output => _output.ToString();

    protected void Load() => Plugin = new GameObject("BepInEx_Manager").AddComponent<AutoPOIMarkerPlugin>();
    protected void Unload() => UnityEngine.Object.Destroy(Plugin.gameObject);

    /// <summary>
    /// Rewrites every line that starts with "key = " and keeps all other lines. The file must
    /// already exist, so this is called after a Load has written it, as between Unload and Load in
    /// the tests.
    /// </summary>
    protected void EditConfig(string key, string value) =>
        File.WriteAllLines(ConfigFile, File.ReadAllLines(ConfigFile).Select(line => line.StartsWith(key + " = ") ? key + " = " + value : line));

    protected static ZoneSystem.ZoneLocation Location(string name, Heightmap.Biome biome) => new ZoneSystem.ZoneLocation { m_name = name, m_prefabName = name, m_biome = biome };

    protected void AddLocation(string name, Heightmap.Biome biome, float x, float z = 0f) =>
        ZoneSystem.GetLocationList().Add(new ZoneSystem.LocationInstance { m_location = Location(name, biome), m_position = new Vector3(x, 0f, z) });

    protected static GameObject Prefab(string name)
    {
        var prefab = new GameObject(name); prefab.SetActive(false);
        return prefab;
    }

    /// <summary>
    /// Registers the prefab with the scene, creates a ZDO at (x, 0, z) for it, and lets the scene
    /// instantiate the object from that ZDO.
    /// </summary>
    protected GameObject Create(GameObject prefab, float x, float z = 0f) => Scene.CreateObject(ZdoMan.CreateNewZDO(new Vector3(x, 0f, z), Scene.AddPrefab(prefab)));

    /// <summary>Moves the player there and runs frames of 0.1 s.</summary>
    protected void At(float x, float z = 0f, float y = 0f, int frames = 1)
    {
        Player.m_localPlayer.transform.position = new Vector3(x, y, z);
        // Each frame advances 0.1 s, so for example frames = 3 runs 0.3 s with the player held at
        // the same spot.
        for (int frame = 0; frame < frames; frame++) Engine.RunFrame(0.1f);
    }

    protected string[] PinNames => Pins.Select(pin => pin.m_name).ToArray();
    /// <summary>
    /// Assert.Single fails unless exactly one pin has that name.
    /// </summary>
    protected Minimap.PinData Pin(string name) => Assert.Single(Pins, pin => pin.m_name == name);
    /// <summary>
    /// Counts output lines that contain the text, so a line that holds it twice still counts once.
    /// </summary>
    protected int Lines(string text) => Output.Split(Environment.NewLine).Count(line => line.Contains(text));
    protected int Messages(string text) => Lines("[Center] " + text);

    public void Dispose()
    {
        // Iterates over a copy of s_all, not the live list, while destroying every object.
        foreach (var gameObject in GameObject.s_all.ToArray()) UnityEngine.Object.Destroy(gameObject);
        Console.SetOut(_console);
        if (Directory.Exists(Paths.ConfigPath)) Directory.Delete(Paths.ConfigPath, true);
    }
}
