/*
 * Tests that locations the game reports as spawned, either through ZoneSystem.SpawnLocation or
 * through a LocationProxy, become map pins and centre messages. Each test builds on World: it
 * loads the plugin, reports spawns, and then runs a frame with At so that pending spawns are
 * handled. It then checks the pins, the "found!" messages or the log output.
 */
using UnityEngine;
using Xunit;
using static AutoPOIMarkerPlugin;
using Biome = Heightmap.Biome;

public class SpawnTests : World
{
    [Fact]
    public void LocationsTheGameSpawnsArePinnedWhenTheWorldListIsNotGenerated()
    {
        // With the location list marked as not generated, the pin checked below can only come from
        // the spawn reports.
        ZoneSystem.LocationsGenerated = false;
        Load(); At(0f);
        ZoneSystem.SpawnLocation(Location("SunkenCrypt4", Biome.Swamp), 0, new Vector3(10f, 0f, 0f));
        // Two Sunken Crypt spawns are reported, but only the swamp one at x=10 is expected as a
        // pin, so the Meadows one must be left out.
        ZoneSystem.SpawnLocation(Location("SunkenCrypt3", Biome.Meadows), 0, new Vector3(-10f, 0f, 0f));
        At(0f);
        Assert.Equal(new Vector3(10f, 0f, 0f), Pin("Sunken Crypt").m_pos);
        Assert.Single(Pins);
        Assert.Equal(1, Messages("Sunken Crypt found!"));

        // MarkSunkenCrypts is turned off and the plugin reloaded, so the new swamp crypt at z=20
        // must add no pin; the single pin left is the one from before.
        Unload(); EditConfig("MarkSunkenCrypts", "false"); Load();
        ZoneSystem.SpawnLocation(Location("SunkenCrypt4", Biome.Swamp), 0, new Vector3(0f, 0f, 20f));
        At(0f);
        Assert.Single(Pins);
    }

    [Fact]
    public void ALocationSpawnedBeforeTheFirstIndexWaitsAndOneReportedTwiceIsPinnedOnce()
    {
        // The same crypt at x=10 is both in the location list and reported as spawned, yet only
        // one pin and one message are expected.
        AddLocation("SunkenCrypt4", Biome.Swamp, 10f);
        Load();
        ZoneSystem.SpawnLocation(Location("SunkenCrypt4", Biome.Swamp), 0, new Vector3(10f, 0f, 0f));
        ZoneSystem.SpawnLocation(Location("Crypt3", Biome.BlackForest), 0, new Vector3(-10f, 0f, 0f));
        At(0f);
        Assert.Equal(new[] { "Crypt", "Sunken Crypt" }, PinNames);
        Assert.Equal(1, Messages("Sunken Crypt found!"));

        // The next world session: its locations can spawn before its player exists.
        Object.Destroy(Player.m_localPlayer.gameObject);
        // A Crypt reported by a new ZoneSystem while no local player exists must still give a
        // second "Crypt found!" once a player runs a frame.
        new GameObject("Next world").AddComponent<ZoneSystem>().SpawnLocation(Location("Crypt3", Biome.BlackForest), 0, new Vector3(0f, 0f, 10f));
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>(); At(0f);
        Assert.Equal(2, Messages("Crypt found!"));
    }

    [Fact]
    public void AProxyLocationOfUnknownBiomeIsInferredAsAshlandsAndAProxyWithoutInstanceOnlyLogs()
    {
        ZoneSystem.LocationsGenerated = false;
        Load(); EnableDebugLogging.Value = true;
        // MorgenHole1 with Biome.None is expected to be pinned as "Putrid Hole".
        ZoneSystem.CreateLocationProxy(Location("MorgenHole1", Biome.None), 0, new Vector3(10f, 0f, 0f)).SpawnLocation();
        // A proxy that has no location instance must only write the debug line checked below and
        // add no pin.
        new GameObject("Empty proxy").AddComponent<LocationProxy>().SpawnLocation();
        At(0f);
        Assert.Equal(new[] { "Putrid Hole" }, PinNames);
        Assert.Contains("[POI Debug] Location proxy spawned without an instantiated location object.", Output);
    }
}
