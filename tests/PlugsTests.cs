/*
 * Tests for plugs, sockets, cords and signal cables. Each test builds items with the World
 * helpers, moves plugs by hand or by setting positions, then advances the game with Host.Frames. A
 * plug counts as in only when the socket and the plug point at each other and a joint ties the
 * plug body to the socket's item. Power and signals are read back through Fed(), Carries and a
 * light's enabled flag. Cable lengths are checked against the menu's longest setting.
 */
using BoneLib;
using UnityEngine;
using ValvaRel.Power;
using Xunit;

public class PlugsTests : World
{
    [Fact]
    public void APlugGoesIntoASocketAndOutAgain()
    {
        var strip = Spawn<PowerStrip>("Power Strip", Vector3.zero);
        // GetComponentsInChildren lists the body's own Transform first, so index 1 is the first
        // child below the plug body.
        Assert.Equal("ValneLioPlug", strip.feed.body.GetComponentsInChildren<Transform>()[1].name);
        // The plug body's first joint tethers it to its own item; a second joint appears only once
        // it is plugged in.
        Assert.True(strip.feed.body.GetComponentsInChildren<ConfigurableJoint>()[0].connectedBody == strip.body);
        var generator = Feed(strip);
        var socket = generator.sockets[0];
        Assert.Same(strip.feed, socket.plug);
        Assert.Same(socket, strip.feed.socket);
        // Kept so the test can see it destroyed after the plug is pulled out.
        var joint = strip.feed.body.GetComponentsInChildren<ConfigurableJoint>()[1];
        Assert.True(joint.connectedBody == generator.body);
        // Fed() reads 1 here because Feed switched the generator on before plugging in.
        Assert.Equal(1f, strip.Fed());

        // A trigger pull on the held plug pulls it out, clearing both links.
        Trigger(Left, strip.feed.body.gameObject);
        Assert.Null(socket.plug);
        Assert.Null(strip.feed.socket);
        // Unity's overloaded == treats a destroyed component as null, which Assert.Null would not
        // see on the remaining C# reference.
        Assert.True(joint == null);
        Assert.Equal(0f, strip.Fed());
    }

    [Fact]
    public void APlugNeverGoesIntoASocketOfAnotherKind()
    {
        var strip = Spawn<PowerStrip>("Power Strip", Vector3.zero);
        var cable = Spawn<SignalCable>("Signal Cable", new Vector3(2f, 0f, 0f));
        var button = Spawn<WallSwitch>("Switch", new Vector3(4f, 0f, 0f));
        // A signal plug offered to a power socket and a power plug offered to a switch's socket
        // must both be refused.
        PlugInto(cable.plugs[0], strip.sockets[1]);
        PlugInto(strip.feed, button.sockets[0]);
        Assert.Null(strip.sockets[1].plug);
        Assert.Null(button.sockets[0].plug);
    }

    [Fact]
    public void TakingAnItemAwayPullsOutThePlugsInItsSockets()
    {
        var strip = Spawn<PowerStrip>("Power Strip", Vector3.zero);
        var lamp = Spawn<Lamp>("Lamp", new Vector3(2f, 0f, 0f));
        PlugInto(lamp.feed, strip.sockets[2]);
        Assert.NotNull(lamp.feed.socket);
        // Deactivating the strip's prop is enough: after one frame its sockets are emptied and the
        // strip leaves PowerManager.Items.
        strip.body.gameObject.SetActive(false);
        Host.Frames(1);
        Assert.Null(lamp.feed.socket);
        Assert.DoesNotContain(strip, PowerManager.Items);
    }

    [Fact]
    public void ACordPaysOutNoFurtherThanTheLongestAndTakesInItsSlack()
    {
        var cord = Spawn<ExtensionCord>("Extension Cord", Vector3.zero);
        var cable = cord.feed.cable;
        cord.feed.body.position = new Vector3(0f, 0f, 2f);
        Host.Frames(1);
        // At 2 m the plug is within reach, so the paid-out length matches Span.
        Assert.Equal(cable.Span, cable.Length, 3);
        cord.feed.body.position = new Vector3(0f, 0f, 10f);
        Host.Frames(1);
        // At 10 m the length stops at 6, the Longest the World constructor sets.
        Assert.Equal(6f, cable.Length, 3);
        // The "=8" suffix sets the menu value, and the plug's joint limit follows it at once.
        Host.Press("Electricity/Cords and plugs/Cord: longest it pulls out (m)=8");
        Assert.Equal(8f, cord.feed.body.GetComponent<ConfigurableJoint>().linearLimit.limit);
        // Moving back to 1 m does not shorten the cord on its own; the slack stays at 6 until the
        // menu entry takes it in.
        cord.feed.body.position = new Vector3(0f, 0f, 1f);
        Host.Frames(1);
        Assert.Equal(6f, cable.Length, 3);
        Host.Press("Electricity/Cords and plugs/Cords: take in the slack");
        Assert.Equal(cable.Span, cable.Length, 3);
    }

    [Fact]
    public void APlugWithNoPropIsDroppedAndItsItemGoesUnfed()
    {
        // A barcode with no spawnable behind it, so the plug's prop never arrives; the World
        // constructor sets the usual one back.
        Plug.PropBarcode = "Stock.Spawnable.Gone";
        var strip = Spawn<PowerStrip>("Power Strip", Vector3.zero);
        // For the first 200 frames the plug is still waited for.
        Host.Frames(200);
        Assert.NotNull(strip.feed);
        string log = Log(() => Host.Frames(200));
        Assert.Contains("Power Strip: no prop came for a plug of it, so it goes without", log);
        Assert.Null(strip.feed);
        // The strip stays registered but, with no feed, reads unfed.
        Assert.Contains(strip, PowerManager.Items);
        Assert.Equal(0f, strip.Fed());
    }

    [Fact]
    public void PowerPassesDownAChainAndALoopGivesNothing()
    {
        var strip = Spawn<PowerStrip>("Power Strip", Vector3.zero);
        var cord = Spawn<ExtensionCord>("Extension Cord", new Vector3(2f, 0f, 0f));
        var lamp = Spawn<Lamp>("Lamp", new Vector3(4f, 0f, 0f));
        Feed(strip);
        PlugInto(cord.feed, strip.sockets[3]);
        PlugInto(lamp.feed, cord.sockets[0]);
        Assert.Equal(1f, lamp.Fed());
        // A trigger pull on the strip turns it off, so nothing reaches the cord or the lamp below
        // it.
        Trigger(Left, strip.body.gameObject);
        Assert.Equal(0f, lamp.Fed());

        var one = Spawn<ExtensionCord>("Extension Cord", new Vector3(6f, 0f, 0f));
        var two = Spawn<ExtensionCord>("Extension Cord", new Vector3(8f, 0f, 0f));
        // Two cords plugged into each other with no generator anywhere must read 0 rather than
        // feeding each other.
        PlugInto(one.feed, two.sockets[0]);
        PlugInto(two.feed, one.sockets[0]);
        Assert.Equal(0f, one.Fed());
    }

    [Fact]
    public void ASignalCableFromASwitchWorksAWarningLight()
    {
        var light = Spawn<WarningLight>("Warning Light", Vector3.zero);
        var button = Spawn<WallSwitch>("Switch", new Vector3(2f, 0f, 0f));
        var cable = Spawn<SignalCable>("Signal Cable", new Vector3(4f, 0f, 0f));
        // The warning light's beam is its spot light; other lights on it are ignored.
        var beam = Part<Light>(light, l => l.type == LightType.Spot);
        Feed(light);
        // With no cable in its socket, a fed light shows its beam.
        Host.Frames(20);
        Assert.True(beam.enabled);
        PlugInto(cable.plugs[0], button.sockets[0]);
        PlugInto(cable.plugs[1], light.sockets[0]);
        Host.Frames(20);
        Assert.False(beam.enabled);
        Assert.False(cable.Carries);
        // Control 0 of the switch is written through the script bus, as a script would do it.
        ValvaRel.ScriptBus.Find(button.body).Write(0, 1f);
        Host.Frames(20);
        Assert.True(beam.enabled);

        // both ends in green ports: nothing is carried, so the light is held off
        var other = Spawn<WarningLight>("Warning Light", new Vector3(6f, 0f, 0f));
        // Pulls that end out of the switch before taking it to the other light.
        Trigger(Left, cable.plugs[0].body.gameObject);
        PlugInto(cable.plugs[0], other.sockets[0]);
        Host.Frames(20);
        Assert.False(cable.Carries);
        Assert.False(beam.enabled);
    }

    [Fact]
    public void ALevelUnloadForgetsTheCables()
    {
        var cord = Spawn<ExtensionCord>("Extension Cord", Vector3.zero);
        var joint = cord.feed.body.GetComponent<ConfigurableJoint>();
        // After the unload the old cord's joint no longer follows the setting and keeps the 6 m it
        // had.
        Hooking.LevelUnloaded();
        Cable.Longest = 12f;
        Assert.Equal(6f, joint.linearLimit.limit);
    }
}
