/*
 * Checks pins for resources that are found as scene objects rather than as world locations: roots,
 * copper and silver deposits, and mineable rocks. The tests include objects created after load,
 * objects placed before it, an object destroyed early, and objects whose switch is off.
 */
using UnityEngine;
using Xunit;
using static AutoPOIMarkerPlugin;

public class ResourceTests : World
{
    private static GameObject Root()
    {
        var root = Prefab("YggdrasilRoot"); root.AddComponent<ResourceRoot>();
        return root;
    }

    [Fact]
    public void RootsAndCopperAndSilverNodesNearThePlayerArePinnedAndAnnounced()
    {
        var spawner = Prefab("Deposit_spawner"); var child = new GameObject("CopperDeposit");
        // The deposit sits 5 m along z inside its spawner, so the spawner created at -10 gives a
        // pin at (-10, 0, 5).
        child.transform.parent = spawner.transform; child.transform.position = new Vector3(0f, 0f, 5f);
        Load(); At(0f);
        Create(Root(), 10f); Create(spawner, -10f); Create(Prefab("silvervein"), 0f, 20f);
        // This root is built directly rather than through Create and lies 200 m away, so it is
        // announced only when the player reaches x = 200.
        new GameObject("YggdrasilRoot").AddComponent<ResourceRoot>().transform.position = new Vector3(200f, 0f, 0f);
        At(0f);
        Assert.Equal(new[] { "Ancient Root", "Copper Deposit", "Silver Vein" }, PinNames);
        Assert.Equal(Minimap.PinType.Icon3, Pin("Ancient Root").m_type);
        Assert.Equal(new Vector3(10f, 0f, 0f), Pin("Ancient Root").m_pos);
        Assert.Equal(new Vector3(-10f, 0f, 5f), Pin("Copper Deposit").m_pos);
        Assert.Equal(1, Messages("Ancient Root found!"));
        Assert.Equal(1, Messages("Silver Vein found!"));

        At(200f);
        Assert.Equal(2, Messages("Ancient Root found!"));
    }

    [Fact]
    public void RocksLoadedBeforeTheIndexAreFoundAndOverridesSwitchesAndDestructionApply()
    {
        new GameObject("rock4_copper").AddComponent<MineRock>().transform.position = new Vector3(10f, 0f, 0f);
        new GameObject("silvervein_big").AddComponent<MineRock5>().transform.position = new Vector3(-10f, 0f, 0f);
        Load(); EnableDebugLogging.Value = true; MarkerOverrides.Value = "rock4_copper \"2\"";
        At(0f);
        Assert.Equal(Minimap.PinType.Icon2, Pin("Copper Deposit").m_type);
        Assert.Equal(Minimap.PinType.Icon3, Pin("Silver Vein").m_type);

        Object.Destroy(Create(Root(), 300f)); At(300f);
        // A root that was destroyed before the scan is not counted among the registered roots.
        Assert.DoesNotContain("Root scan: registered=1", Output);

        MarkCopperDeposits.Value = false; MarkSilverVeins.Value = false; MarkYggdrasilRoots.Value = false;
        Create(Root(), 600f); Create(Prefab("rock4_copper"), 600f, 10f); Create(Prefab("silvervein"), 600f, -10f); At(600f);
        // With all three switches off, the new root, copper and silver add nothing to the two
        // earlier rock pins.
        Assert.Equal(2, Pins.Count);
    }
}
