/*
 * Places world locations through the shared World fixture, moves the player with At, and checks
 * the map pins and centre messages that result. The tests cover the walk-by flow, which
 * biome-bound or global rule claims a location, which icon a location gets, when a scan is due,
 * and that each output is sent once when its switch is on and its target exists.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using static AutoPOIMarkerPlugin;
using Biome = Heightmap.Biome;

public class LocationTests : World
{
    /// <summary>
    /// Counts the plugin's debug scan lines; the test that uses it turns EnableDebugLogging on
    /// before counting.
    /// </summary>
    private int Scans => Lines("[Info   :Auto POI Marker] [POI Debug] Scan at");

    [Fact]
    public void WalkingPastWorldLocationsPinsAndAnnouncesEachEnabledOneOnce()
    {
        AddLocation("Crypt3", Biome.BlackForest, 100f); AddLocation("TrollCave02", Biome.BlackForest, 250f); AddLocation("SunkenCrypt4", Biome.Swamp, 400f);
        AddLocation("GoblinCamp2", Biome.Plains, 550f); AddLocation("Vendor_BlackForest", Biome.BlackForest, 700f);
        Load();
        for (float x = 0f; x <= 750f; x += 10f) At(x);
        for (float x = 750f; x >= 0f; x -= 10f) At(x);
        // Pins appear in the order of the outward walk. The trader at 700 gets none because
        // MarkTraders defaults to false, and the walk back adds no second message.
        Assert.Equal(new[] { "Crypt", "Troll Cave", "Sunken Crypt", "Goblin Camp" }, PinNames);
        Assert.Equal(new Vector3(400f, 0f, 0f), Pin("Sunken Crypt").m_pos);
        foreach (string name in PinNames) Assert.Equal(1, Messages(name + " found!"));
        Assert.Equal(0, Messages("Haldor found!"));
    }

    [Fact]
    public void BiomeRulesMatchTheirOwnBiomeWhileTradersBossesFlametalAndAdditionalNamesMatchAnywhere()
    {
        AddLocation("SunkenCrypt4", Biome.Meadows, 0f, 10f); AddLocation("Vendor_BlackForest", Biome.Plains, 0f, -10f); AddLocation("Eikthyrnir", Biome.Meadows, 10f, 0f);
        AddLocation("Runestone_Meadows", Biome.Meadows, -10f, 0f); AddLocation("InfestedTree01", Biome.Mistlands, 5f, 5f);
        AddLocation("Crypt3", Biome.BlackForest, 20f, 20f); AddLocation("Crypt4", Biome.BlackForest, 20.2f, 20.1f);
        AddLocation("LeviathanLava", Biome.Ocean, 90f, 0f); AddLocation("TrollCave02", Biome.BlackForest, 60f, 0f);
        AddLocation("LeviathanLava", Biome.Ocean, -480f, 0f);
        Load();
        MarkTraders.Value = true; MarkBosses.Value = true; AdditionalPoiNames.Value = "Shipwreck; Runestone, Infested, ";
        At(0f);
        // Crypt3 and Crypt4, about 0.22 m apart, give a single Crypt pin. SunkenCrypt4 in the
        // Meadows gets none. The trader, the boss and the Ocean flametal vein 90 m away are pinned
        // whatever biome they stand in.
        Assert.Equal(new[] { "Crypt", "Eikthyrnir", "Flametal Ore Vein", "Haldor", "Runestone Meadows" }, PinNames.OrderBy(name => name));

        MarkFlametalOreVeins.Value = false; At(-500f);
        Assert.DoesNotContain(Pins, pin => pin.m_pos.x < -400f);
    }

    [Fact]
    public void IconsFollowTheLocationKindAndTheLongestMatchingOverride()
    {
        AddLocation("FireHole", Biome.Swamp, 10f); AddLocation("Mistlands_Giant1", Biome.Mistlands, 5f, 5f); AddLocation("GoblinCamp2", Biome.Plains, 0f, 20f);
        AddLocation("TarPit1", Biome.Plains, -10f); AddLocation("Crypt3", Biome.BlackForest, 0f, 10f); AddLocation("SunkenCrypt4(Clone)", Biome.Swamp, 0f, -10f);
        Load();
        MarkerOverrides.Value = "TarPit: 3, Crypt=1, SunkenCrypt4 \"1\", SunkenCrypt 3, junk";
        At(0f);
        Assert.Equal(Minimap.PinType.Icon0, Pin("Fire Hole").m_type);
        Assert.Equal(Minimap.PinType.Icon3, Pin("Giant Remains").m_type);
        Assert.Equal(Minimap.PinType.Icon2, Pin("Goblin Camp").m_type);
        Assert.Equal(Minimap.PinType.Icon0, Pin("Tar Pit").m_type);
        Assert.Equal(Minimap.PinType.Icon3, Pin("Crypt").m_type);
        Assert.Equal(Minimap.PinType.Icon3, Pin("Sunken Crypt").m_type);
    }

    [Fact]
    public void AScanWaitsForTheIndexThenRunsAfterSixteenMetresOfHorizontalMovementOrInANewWorld()
    {
        for (int index = 0; index < 120; index++) AddLocation("TrollCave02", Biome.BlackForest, 5000f + index * 200f);
        AddLocation("Crypt3", Biome.BlackForest, 60f); AddLocation("TrollCave02", Biome.BlackForest, 1022f); AddLocation("SunkenCrypt4", Biome.Swamp, 1040f); AddLocation("GoblinCamp2", Biome.Plains, -150f);
        Load(); EnableDebugLogging.Value = true;
        At(0f, frames: 2);
        // The scan waits for the location index, so the two frames at 0 run none and the third
        // frame runs the first.
        Assert.Equal(0, Scans);
        At(0f);
        Assert.Equal(1, Scans);
        At(0f, y: 300f); At(15f);
        // Climbing 300 m and then stepping to x = 15 start no scan, since only horizontal movement
        // counts and 15 is under 16. At x = 16 the Crypt at 60, now 44 m off, is pinned.
        Assert.Equal(1, Scans);
        Assert.Empty(Pins);
        At(16f);
        Assert.Equal(2, Scans);
        Assert.Equal(new[] { "Crypt" }, PinNames);

        DetectionRadius.Value = float.NaN; At(-60f);
        DetectionRadius.Value = 5000f; At(32f);
        // The Troll Cave at 1022, which is 990 m from x = 32, is pinned while the Sunken Crypt
        // 1008 m away is not, so a radius of 5000 acts as something below 1008.
        Assert.Equal(new[] { "Crypt", "Goblin Camp", "Troll Cave" }, PinNames);

        Object.Destroy(ZoneSystem);
        var next = new GameObject("Next world").AddComponent<ZoneSystem>(); next.LocationsGenerated = true;
        next.GetLocationList().Add(new ZoneSystem.LocationInstance { m_location = Location("FireHole", Biome.Swamp), m_position = new Vector3(32f, 0f, 10f) });
        // The player is still at 32, so this scan and the Fire Hole 10 m away come only from the
        // new ZoneSystem that replaced the destroyed one.
        At(32f);
        Assert.Equal("Fire Hole", PinNames.Last());
    }

    [Fact]
    public void EachOutputIsDeliveredOnceWhenItsSwitchIsOnAndItsTargetExists()
    {
        AddLocation("Crypt3", Biome.BlackForest, 0f); AddLocation("TrollCave02", Biome.BlackForest, 200f);
        AddLocation("SunkenCrypt4", Biome.Swamp, 400f); AddLocation("GoblinCamp2", Biome.Plains, 600f);
        var hud = MessageHud.instance; Object.Destroy(hud);
        Load(); At(0f);
        Assert.Equal(new[] { "Crypt" }, PinNames);
        // With the HUD destroyed, the Crypt is pinned but not announced. Once a MessageHud exists,
        // the next scan announces it exactly once.
        Assert.Equal(0, Messages("Crypt found!"));
        Minimap.instance.gameObject.AddComponent<MessageHud>(); At(20f);
        Assert.Equal(1, Messages("Crypt found!"));

        ShowNotification.Value = false; At(200f);
        Assert.Equal(new[] { "Crypt", "Troll Cave" }, PinNames);
        Assert.Equal(0, Messages("Troll Cave found!"));

        ShowNotification.Value = true; MarkOnMap.Value = false; At(400f);
        Assert.Equal(1, Messages("Sunken Crypt found!"));
        Assert.DoesNotContain("Sunken Crypt", PinNames);

        // A player-made Goblin Camp pin 0.4 m from the camp prevents a second pin, yet the message
        // is still shown.
        MarkOnMap.Value = true; Minimap.instance.AddPin(new Vector3(600.4f, 0f, 0f), Minimap.PinType.Icon2, "Goblin Camp", true, false); At(600f);
        Assert.Single(Pins, pin => pin.m_name == "Goblin Camp");
        Assert.Equal(1, Messages("Goblin Camp found!"));
    }
}
