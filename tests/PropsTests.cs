/*
 * Checks how each kind is built onto its prop and how held items respond to the trigger, the B
 * button and a free hand. It also covers grip handles, reading art from placeholder files, and
 * removal. A test that builds an item checks that the prop's own renderer and box collider are
 * turned off and that the visible parts sit under shell.parts. Removal must undo this, while a
 * level unload only forgets the items. The magnet tests in this file share a fed magnet set up by
 * their constructor and drop plain bodies under its face.
 */
using System.Collections.Generic;
using System.Linq;
using BoneLib;
using UnityEngine;
using ValvaRel;
using ValvaRel.Power;
using Xunit;

public class PropsTests : World
{
    /// <summary>
    /// Each kind with the mass its body must end up with.
    /// </summary>
    [Theory]
    [InlineData("Power Strip", 0.7f)]
    [InlineData("Extension Cord", 0.25f)]
    [InlineData("Warning Light", 0.6f)]
    [InlineData("Electromagnet", 150f)]
    [InlineData("Small Electromagnet", 2.5f)]
    [InlineData("Switch", 0.15f)]
    [InlineData("Signal Cable", 0.05f)]
    public void EachKindIsBuiltOnItsProp(string kind, float mass)
    {
        var item = Spawn<PowerItem>(kind, Vector3.zero);
        var prop = item.body.gameObject;
        Assert.False(prop.GetComponent<MeshRenderer>().enabled);
        Assert.False(prop.GetComponent<BoxCollider>().enabled);
        // The parts root drops the spaces from the kind, while the material names below keep them.
        Assert.Equal("ValneLio" + kind.Replace(" ", ""), item.shell.parts.name);
        Assert.Equal(mass, item.body.mass, 3);
        Assert.NotEmpty(item.colliders);
        // Every collider the item lists must belong to its built parts, not to the prop.
        Assert.All(item.colliders, c => Assert.Contains(c, item.shell.parts.GetComponentsInChildren<Collider>()));
        var materials = item.shell.parts.GetComponentsInChildren<Renderer>().Select(r => r.sharedMaterial).ToList();
        Assert.NotEmpty(materials);
        // Each renderer uses a material distinct from the shell's template, named after the kind.
        Assert.All(materials, m => { Assert.NotSame(item.shell.template, m); Assert.Equal("ValneLio" + kind, m?.name); });
    }

    [Fact]
    public void HeldTheTriggerSwitchesTheStripWhoseRockerGlowsOnlyWhileFed()
    {
        var strip = Spawn<PowerStrip>("Power Strip", Vector3.zero);
        // The rocker is the renderer whose parent is the strip's switch node, so the test can read
        // that node's tilt.
        var rocker = Part<Renderer>(strip, r => r.transform.parent != null && r.transform.parent.name == "ValneLioStripSwitch");
        // The strip spawns switched on, so the first pull turns it off and tilts the rocker to -7
        // degrees about x, within half a degree.
        Trigger(Left, strip.body.gameObject);
        Assert.False(strip.On);
        Assert.True(Quaternion.Angle(Quaternion.Euler(-7f, 0f, 0f), rocker.transform.parent.localRotation) < 0.5f);
        Trigger(Left, strip.body.gameObject);
        Assert.True(strip.On);
        // Switched on but unfed, the rocker does not glow; one frame after Feed it does.
        Assert.False(rocker.sharedMaterial.IsKeywordEnabled("_EMISSION"));
        Feed(strip);
        Host.Frames(1);
        Assert.True(rocker.sharedMaterial.IsKeywordEnabled("_EMISSION"));
    }

    [Fact]
    public void HeldTheTriggerSwitchesTheWarningLightAndTheBigMagnet()
    {
        var light = Spawn<WarningLight>("Warning Light", Vector3.zero);
        var magnet = Spawn<Electromagnet>("Electromagnet", new Vector3(5f, 0f, 0f));
        Trigger(Left, light.body.gameObject);
        // One hand each; a single pull leaves both off.
        Trigger(Right, magnet.body.gameObject);
        Assert.False(light.On);
        Assert.False(magnet.On);
    }

    [Fact]
    public void BChangesTheColourOfTheStripTheCordAndTheMagnet()
    {
        foreach (var kind in new[] { "Power Strip", "Extension Cord", "Electromagnet" })
        {
            var item = Spawn<PowerItem>(kind, Vector3.zero);
            int was = item.Colour;
            B(Left, item.body.gameObject);
            // B steps the colour by one and wraps, so the last palette entry goes back to 0.
            Assert.Equal((was + 1) % ElectricAssets.Colours.Length, item.Colour);
            var cord = item.shell.parts.GetComponentsInChildren<LineRenderer>().Single();
            // The item's only LineRenderer, its cord, takes the palette colour through the
            // material's _BaseColor.
            Assert.True(ElectricAssets.Colours[item.Colour].Colour == cord.sharedMaterial.GetColor("_BaseColor"));
        }
    }

    [Fact]
    public void TheSmallMagnetIsOnWhileItsTriggerIsHeld()
    {
        var magnet = Spawn<Electromagnet>("Small Electromagnet", Vector3.zero);
        // The small magnet reacts to a held trigger: on within three frames while the axis is 1,
        // off one frame after it drops to 0.
        Left.m_CurrentAttachedGO = magnet.body.gameObject;
        Left.Controller._primaryAxis = 1f;
        Host.Frames(3);
        Assert.True(magnet.On);
        Left.Controller._primaryAxis = 0f;
        Host.Frames(1);
        Assert.False(magnet.On);
    }

    [Fact]
    public void AFreeHandOnTheSwitchFlipsItOncePerTouch()
    {
        var button = Spawn<WallSwitch>("Switch", new Vector3(3f, 1f, 0f));
        // A point 0.02 m in front of the switch frame along its local z.
        var plate = button.frame.TransformPoint(new Vector3(0f, 0f, 0.02f));
        Right.palmPositionTransform.position = plate;
        Host.Frames(5);
        Assert.True(button.On);
        // Taking the palm away ends the touch, so putting it back counts as a new touch and flips
        // the switch off again.
        Right.palmPositionTransform.localPosition = Vector3.zero;
        Host.Frames(1);
        Right.palmPositionTransform.position = plate;
        Host.Frames(1);
        Assert.False(button.On);
    }

    [Fact]
    public void NoHandleIsMadeWithoutASolidColliderOfTheBody()
    {
        // High above the level, so nothing else touches it.
        var body = Thing(new Vector3(0f, 10f, 0f));
        // With an empty collider list there is no solid collider of the body, so Sliding gives
        // null, while Fixed given the body's box collider makes a handle.
        Assert.Null(Handles.Sliding(body, body.transform, Vector3.zero, Vector3.up, Vector3.right, 0.02f, 0.05f,
            new List<Collider>()));
        Assert.NotNull(Handles.Fixed(body, body.transform, Vector3.zero, Vector3.up, Vector3.right, 0.02f, 0.05f,
            new List<Collider> { body.GetComponent<Collider>() }));
    }

    [Fact]
    public void TheOldGripHoldsTheBodyAtTheMenusDepthAndTilt()
    {
        // Depth 1 and tilt 30 degrees, read through the getters passed to HandHold below.
        Host.Press("Electricity/Cords and plugs/(Old grip only) plug: palm 0 .. fingers 1=1");
        Host.Press("Electricity/Cords and plugs/(Old grip only) plug: tip up (degrees)=30");
        var body = Thing(new Vector3(0f, 10f, 0f));
        var collider = body.GetComponent<Collider>();
        var hold = new HandHold(body, body.transform, new Vector3(0f, 0f, -0.02f), new List<Collider> { collider },
            () => HandHold.PlugDepth, () => HandHold.PlugTilt);
        Left.palmPositionTransform.rotation = Quaternion.Euler(0f, 90f, 0f);
        Left.m_CurrentAttachedGO = body.gameObject;
        hold.Tick(0.02f);
        var palm = Left.palmPositionTransform;
        // The anchor point in body space must lie 0.09 m along the palm's forward, within 1e-4.
        Assert.True((palm.position + palm.forward * 0.09f - body.transform.TransformPoint(new Vector3(0f, 0f, -0.02f))).magnitude < 1e-4f);
        // The body's rotation is the palm's rotation tipped -30 degrees about x, matching the tilt
        // setting.
        Assert.True(Quaternion.Angle(palm.rotation * Quaternion.Euler(-30f, 0f, 0f), body.rotation) < 0.5f);
        // While held, the body and the hand do not collide; Let restores this.
        Assert.True(Physics.GetIgnoreCollision(collider, Left.GetComponent<Collider>()));
        hold.Let();
        Assert.False(Physics.GetIgnoreCollision(collider, Left.GetComponent<Collider>()));
        // The World constructor does not reset these two settings, so the test puts them back to
        // 0.5 and 15 itself.
        Host.Press("Electricity/Cords and plugs/(Old grip only) plug: palm 0 .. fingers 1=0.5");
        Host.Press("Electricity/Cords and plugs/(Old grip only) plug: tip up (degrees)=15");
    }

    [Fact]
    public void ArtIsReadFromThePlaceholders()
    {
        // The placeholder mesh is one triangle.
        var mesh = ElectricAssets.Mesh("plug");
        Assert.Equal("ValneLioElectric_plug", mesh.name);
        Assert.Equal(3, mesh.vertices.Length);
        Assert.Equal(new[] { 0, 1, 2 }, mesh.triangles);
        var palette = ElectricAssets.Palette(4);
        // The palette texture is 16 pixels wide and carries colour 4 and white at the pixels
        // checked.
        Assert.Equal(16, palette.width);
        Assert.True(palette.GetPixel(1, 14) == ElectricAssets.Colours[4].Colour);
        Assert.True(palette.GetPixel(2, 13) == Color.white);
        // Passing true asks for linear colour space.
        Assert.True(ElectricAssets.Texture("palette_mas", true).linear);
        var clip = ElectricAssets.Clip("switch");
        Assert.Equal(800, clip.samples);
        Assert.Equal(8000, clip.frequency);
    }

    [Fact]
    public void AMissingFileIsWarnedAboutOnceAndGivesNull()
    {
        string log = Log(() =>
        {
            Assert.Null(ElectricAssets.Mesh("nowhere"));
            Assert.Null(ElectricAssets.Clip("nowhere"));
            Assert.Null(ElectricAssets.Mesh("nowhere"));
        });
        // Asking twice for the same missing mesh gives one warning; counting the pieces from Split
        // minus one counts the path's occurrences.
        Assert.Equal(1, log.Split("electric/nowhere.mesh").Length - 1);
        Assert.Contains("electric/nowhere.wav", log);
    }

    [Fact]
    public void RemovingAllRestoresEachPropAndDespawnsIt()
    {
        var strip = Spawn<PowerStrip>("Power Strip", Vector3.zero);
        // The plug body is kept so its state can be checked after the strip is gone.
        var plug = strip.feed.body;
        Host.Press("Electricity/Remove all electricity items");
        var prop = strip.body.gameObject;
        Assert.False(prop.activeSelf);
        Assert.False(plug.gameObject.activeSelf);
        // Removal turns the prop's own renderer and box collider back on, drops the parts and sets
        // the mass back to 1 before despawning it.
        Assert.True(prop.GetComponent<MeshRenderer>().enabled);
        Assert.True(prop.GetComponent<BoxCollider>().enabled);
        Assert.True(strip.shell.parts == null);
        Assert.Equal(1f, strip.body.mass);
    }

    [Fact]
    public void ALevelUnloadForgetsTheItemsWithoutTouchingTheirProps()
    {
        var strip = Spawn<PowerStrip>("Power Strip", Vector3.zero);
        // The items are forgotten but the prop is left as built: still active, renderer still off.
        Hooking.LevelUnloaded();
        Assert.Empty(PowerManager.Items);
        Assert.True(strip.body.gameObject.activeSelf);
        Assert.False(strip.body.GetComponent<MeshRenderer>().enabled);
    }
}

/// <summary>
/// xUnit makes a new instance for each test, so each magnet test gets its own freshly fed magnet
/// after World has cleared the level.
/// </summary>
public class MagnetTests : World
{
    readonly Electromagnet magnet;
    readonly Vector3 face;

    public MagnetTests()
    {
        magnet = Spawn<Electromagnet>("Electromagnet", new Vector3(-50f, 5f, 0f));
        Feed(magnet);
        // The face point lies 0.103 m below the frame along its local y.
        face = magnet.frame.TransformPoint(new Vector3(0f, -0.103f, 0f));
    }

    [Fact]
    public void AFedMagnetPullsMetalSticksItAtItsFaceAndDropsItWhenOff()
    {
        // A body 0.6 m under the face, named as steel through its physic material.
        var steel = Thing(face + Vector3.down * 0.6f, "Steel");
        Host.Frames(4);
        Assert.True(steel.velocity.y > 0f);
        // Close enough to the face to be stuck on with a joint to the magnet body.
        steel.position = face + Vector3.down * 0.06f;
        Host.Frames(4);
        var joint = steel.GetComponent<ConfigurableJoint>();
        Assert.True(joint.connectedBody == magnet.body);
        // Writing 0 to control 0 switches the magnet off, and its hold is released one frame
        // later.
        ValvaRel.ScriptBus.Find(magnet.body).Write(0, 0f);
        Host.Frames(1);
        Assert.True(joint == null);
    }

    [Fact]
    public void ItPullsNoNonMetalWhileMetalOnlyAndNeverTheRigOrPlugs()
    {
        var wood = Thing(face + new Vector3(0.2f, -0.6f, 0f), "Wood");
        var rigged = Thing(face + new Vector3(-0.2f, -0.6f, 0f), "Steel");
        // Parented under the hand's parent so it counts as part of the rig.
        rigged.transform.SetParent(Left.transform.parent, true);
        var cord = Spawn<ExtensionCord>("Extension Cord", new Vector3(9f, 0f, 0f));
        cord.feed.body.position = face + new Vector3(0f, -0.6f, 0.2f);
        Host.Frames(4);
        // With metal only on, the World default, wood is not pulled.
        Assert.Equal(Vector3.zero, wood.velocity);
        // This entry switches metal only off, so wood is pulled; the rig body and the plug stay
        // still all the same.
        Host.Press("Electricity/Settings/Magnets: pull only metal");
        Host.Frames(4);
        Assert.True(wood.velocity.y > 0f);
        Assert.Equal(Vector3.zero, rigged.velocity);
        Assert.Equal(Vector3.zero, cord.feed.body.velocity);
    }

    [Fact]
    public void MetalIsJudgedByTheSurfaceOrTheKind()
    {
        var plated = Thing(face + Vector3.down * 0.6f);
        // Named by nothing of its own; an impact surface named Chrome Plate is what should make it
        // metal.
        plated.gameObject.AddComponent<Il2CppSLZ.Marrow.ImpactProperties>().surfaceData =
            new Il2CppSLZ.Data.SurfaceData { name = "Chrome Plate" };
        // The motor is judged by its kind, not by a surface.
        var motor = Spawn<Motor>("Motor", face + new Vector3(0.3f, -0.6f, 0f));
        Host.Frames(4);
        Assert.True(plated.velocity.y > 0f);
        Assert.True(motor.body.velocity.y > 0f);
    }
}
