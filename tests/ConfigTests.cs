/*
 * Checks how the plugin's config file round-trips. A first load writes every section and key with
 * its default. An edit made while the plugin is unloaded takes effect on the next load, and the
 * plugin keeps that edited value when it rewrites the file.
 */
using System.IO;
using System.Linq;
using Xunit;

public class ConfigTests : World
{
    [Fact]
    public void ConfigFileListsEveryKeyWithItsDefaultAndEditedValuesApplyOnTheNextLoad()
    {
        AddLocation("Vendor_BlackForest", Heightmap.Biome.BlackForest, 10f);
        Load(); At(0f);
        string[] lines = File.ReadAllLines(ConfigFile);
        Assert.Equal(new[] { "[General]", "[Black Forest]", "[Swamp]", "[Mountains]", "[Plains]", "[Mistlands]", "[Ashlands]", "[Deep North]", "[Traders and Bosses]", "[Additional POIs]", "[Display]", "[Portals]", "[Debug]" }, lines.Where(line => line.StartsWith("[")));
        Assert.Equal(35, lines.Count(line => line.Contains(" = ")));
        Assert.Contains("## Mark trader camps in any biome.", lines);
        Assert.Contains("DetectionRadius = 50", lines);
        Assert.Contains("MarkTraders = false", lines);
        Assert.Contains("MarkerOverrides = ", lines);
        Assert.Empty(Pins);

        Unload(); EditConfig("MarkTraders", "true"); Load(); At(0f);
        Assert.Equal(new[] { "Haldor" }, PinNames);

        // With Enable set to false, even the trader pin that MarkTraders would give is held back,
        // and the rewrite on load keeps MarkTraders at its edited value of true.
        Unload(); Pins.Clear(); EditConfig("Enable", "false"); Load(); At(0f);
        Assert.Empty(Pins);
        Assert.Contains("MarkTraders = true", File.ReadAllLines(ConfigFile));
    }
}
