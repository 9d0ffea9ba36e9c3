/*
 * Checks what start-up leaves in place and the item controls scripts use: a spawn page and a crate
 * for each kind, spawning through the menu, refusing an early spawn, ScriptBus reads and writes,
 * and how new items pick their cord colour.
 */
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;
using ValvaRel;
using ValvaRel.Power;
using Xunit;

public class StartTests : World
{
    [Fact]
    public void TheStartBuildsTheMenuAndRegistersEveryKind()
    {
        foreach (var kind in PowerManager.Kinds)
        {
            // Each kind has a spawn entry, and its barcode resolves to a crate titled with the
            // kind.
            Assert.IsType<FunctionElement>(Page.Root.Find("Electricity/Spawn/" + kind));
            Assert.True(AssetWarehouse.Instance.TryGetCrate(PowerManager.Barcodes[kind], out var crate));
            Assert.Equal(kind, crate.Title);
        }
        Assert.NotNull(Page.Root.Find("Electricity/Settings/Lamp: brightness"));
    }

    [Fact]
    public void SpawningThroughTheMenuBuildsTheItem()
    {
        string log = Log(() => Host.Press("Electricity/Spawn/Power Strip"));
        Assert.Contains("Power Strip built", log);
        Assert.DoesNotContain("ERROR", log);
        var strip = Assert.IsType<PowerStrip>(Assert.Single(PowerManager.Items));
        // Menu spawns appear at this fixed point.
        Assert.Equal(new Vector3(0f, 1.1f, 0.8f), strip.body.position);
    }

    [Fact]
    public void ASpawnBeforeTheCrateStoreIsReadyIsRefused()
    {
        // Both values were captured in World's static constructor, before Host.Ready.
        Assert.Contains("The electricity items are not ready yet", BeforeReady);
        Assert.Equal(0, BuiltBeforeReady);
    }

    [Fact]
    public void ScriptsFindReadAndWriteAnItemsControls()
    {
        var strip = Spawn<PowerStrip>("Power Strip", Vector3.zero);
        var controls = ScriptBus.Find(strip.body);
        // The strip exposes On, which scripts may write, and Power, which is read-only.
        Assert.Equal(new[] { "On", "Power" }, controls.names);
        Assert.Equal(new[] { true, false }, controls.writable);
        Assert.Equal(1f, controls.Read(0));
        controls.Write(0, 0f);
        Assert.False(strip.On);
        // Indices 7 and -1 are out of range and 1 is read-only, so none of these writes turns the
        // strip back on.
        controls.Write(7, 1f);
        controls.Write(-1, 1f);
        controls.Write(1, 1f);
        Assert.False(strip.On);
        // An out-of-range read gives 0.
        Assert.Equal(0f, controls.Read(7));

        Host.Press("Electricity/Remove all electricity items");
        // A removed item's body no longer finds its controls.
        Assert.Null(ScriptBus.Find(strip.body));
    }

    [Fact]
    public void NewCordsCycleThePaletteUntilAColourIsChosen()
    {
        // While EachDifferent is on, each call gives the next palette index, wrapping back to the
        // first after a full cycle.
        int first = PowerManager.ColourForNew();
        for (int i = 1; i < ElectricAssets.Colours.Length; i++)
            Assert.Equal((first + i) % ElectricAssets.Colours.Length, PowerManager.ColourForNew());
        Assert.Equal(first, PowerManager.ColourForNew());

        // Choosing a colour turns EachDifferent off, and new items of any kind take index 4.
        Host.Press("Electricity/Cord colours/New cords: Red");
        Assert.False(PowerManager.EachDifferent);
        Assert.Equal(4, Spawn<PowerStrip>("Power Strip", Vector3.zero).Colour);
        Assert.Equal(4, Spawn<ExtensionCord>("Extension Cord", Vector3.zero).Colour);
    }

    [Fact]
    public void PaintWrapsAnyNumberIntoThePalette()
    {
        var strip = Spawn<PowerStrip>("Power Strip", Vector3.zero);
        // Paint wraps any integer, negative included: -1 lands on 9 and 23 on 3, as with a palette
        // of ten.
        strip.Paint(-1);
        Assert.Equal(9, strip.Colour);
        strip.Paint(23);
        Assert.Equal(3, strip.Colour);
    }
}
