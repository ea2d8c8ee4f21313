/*
 * Checks portal pins. The constructor registers a portal prefab with the scene and with the game's
 * portal hash list, and Portal builds a portal from a fresh ZDO, naming it through SetText. The
 * tests follow a pin through renames, through a player removal saved in a dismissals file, and
 * through destroyed ZDOs.
 */
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;
using Biome = Heightmap.Biome;

public class PortalTests : World
{
    private readonly int _portalHash;

    public PortalTests()
    {
        var portal = Prefab("portal_wood"); portal.AddComponent<ZNetView>(); portal.AddComponent<TeleportWorld>();
        _portalHash = Scene.AddPrefab(portal); Game.instance.PortalPrefabHash.Add(_portalHash);
    }

    private string DismissalsFile => Path.Combine(Paths.ConfigPath, AutoPOIMarkerPlugin.PluginGuid + ".dismissed-portals.dat");

    private TeleportWorld Portal(float x, string name)
    {
        var portal = Scene.CreateObject(ZdoMan.CreateNewZDO(new Vector3(x, 0f, 0f), _portalHash)).GetComponent<TeleportWorld>();
        if (name != null) portal.SetText(name);
        return portal;
    }

    [Fact]
    public void ANamedPortalGetsAPinThatFollowsItsNameWhileTheIndexIsStillBuilt()
    {
        for (int index = 0; index < 200; index++) AddLocation("TrollCave02", Biome.BlackForest, 5000f + index * 200f);
        Load();
        // While the 200 far locations keep the index busy, the named portal at 5 gets an Icon4 pin
        // at its own position and the unnamed one gets none.
        var home = Portal(5f, "Home"); Portal(-5f, null);
        At(0f);
        Assert.Equal(Minimap.PinType.Icon4, Pin("Home").m_type);
        Assert.Equal(new Vector3(5f, 0f, 0f), Pin("Home").m_pos);
        Assert.Single(Pins);

        home.SetText("Swamp base"); At(0f);
        Assert.Equal(new[] { "Swamp base" }, PinNames);

        // Clearing the name removes the pin, which the test checks after 21 frames.
        home.SetText(""); At(0f, frames: 21);
        Assert.Empty(Pins);
    }

    [Fact]
    public void APinThePlayerRemovesStaysRemovedAcrossLoadsUntilThePortalIsRenamed()
    {
        Load();
        var home = Portal(5f, "Home"); At(0f);
        home.SetText(""); At(0f, frames: 21);
        home.SetText("Home"); At(0f);
        Assert.Equal(new[] { "Home" }, PinNames);
        // A pin the plugin removed itself, after the name was cleared, is not a dismissal, so no
        // file exists yet.
        Assert.False(File.Exists(DismissalsFile));

        Minimap.instance.RemovePin(new Vector3(5.5f, 0f, 0f), 2f); At(0f, frames: 21);
        Assert.Empty(Pins);
        // Two malformed lines are put ahead of the saved dismissal. After a reload the dismissal
        // still holds, so such lines are passed over.
        File.WriteAllLines(DismissalsFile, new[] { "not a dismissal", "7|1|2|not base64!" }.Concat(File.ReadAllLines(DismissalsFile)));
        Unload(); Load(); At(0f, frames: 21);
        Assert.Empty(Pins);

        home.SetText("Boat"); At(0f);
        Assert.Equal(new[] { "Boat" }, PinNames);
    }

    [Fact]
    public void ADestroyedPortalLosesItsPinAndAnUntrackedOneOnlyAnExactNameNearby()
    {
        Minimap.instance.AddPin(new Vector3(6f, 0f, 0f), Minimap.PinType.Icon4, "Home", true, false);
        var away = ZdoMan.CreateNewZDO(new Vector3(100f, 0f, 0f), _portalHash); away.Set(ZDOVars.s_tag, "Far");
        Minimap.instance.AddPin(new Vector3(100.5f, 0f, 0f), Minimap.PinType.Icon4, "Other", true, false);
        Minimap.instance.AddPin(new Vector3(102f, 0f, 0f), Minimap.PinType.Icon4, "Far", true, false);
        var other = ZdoMan.CreateNewZDO(new Vector3(200f, 0f, 0f), _portalHash); other.Set(ZDOVars.s_tag, "Gone");
        Minimap.instance.AddPin(new Vector3(200.5f, 0f, 0f), Minimap.PinType.Icon4, "Else", true, false);
        Load();
        var home = Portal(5f, "Home"); At(0f);
        // The existing Home pin 1 m from the new portal is kept without a second one being added,
        // and the three pins near unloaded ZDOs stay.
        Assert.Equal(new[] { "Home", "Other", "Far", "Else" }, PinNames);

        ZdoMan.HandleDestroyedZDO(home.GetComponent<ZNetView>().GetZDO().m_uid); At(0f, frames: 21);
        Assert.Equal(new[] { "Other", "Far", "Else" }, PinNames);
        ZdoMan.HandleDestroyedZDO(away.m_uid); ZdoMan.HandleDestroyedZDO(other.m_uid);
        // Destroying the unloaded portal ZDOs removes only Far, which carries its ZDO's exact name
        // 2 m away. Other at the same spot and Else beside Gone remain, and no frame runs before
        // this assert.
        Assert.Equal(new[] { "Other", "Else" }, PinNames);
    }
}
