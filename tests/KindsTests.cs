using System.Linq;
using UnityEngine;
using ValvaRel;
using ValvaRel.Power;
using Xunit;

public class GeneratorTests : World
{
    readonly Generator generator;
    readonly GameObject starter;

    public GeneratorTests()
    {
        generator = Spawn<Generator>("Generator", new Vector3(0f, 1.1f, 1.3f));
        // Every pull in these tests is made with the right hand attached to the starter, the one
        // handle part whose sliding flag is false.
        starter = Part<Handles.Handle>(generator, h => !h.sliding).gameObject;
        Right.m_CurrentAttachedGO = starter;
    }

    void Pull(float speed)
    {
        // The hand moves along the generator frame's local x for two frames, then stops for one
        // more; in the stub TransformDirection only rotates, so the world speed equals the given
        // speed.
        Right.rb.velocity = generator.frame.TransformDirection(Vector3.right) * speed;
        Host.Frames(2);
        Right.rb.velocity = Vector3.zero;
        Host.Frames(1);
    }

    [Fact]
    public void AHardPullStartsIt()
    {
        Pull(Generator.HardPull + 0.1f);
        Assert.True(generator.Running);
        Assert.Equal(1f, generator.Level(0));
        Assert.Contains(generator.body.GetComponentsInChildren<AudioSource>(), s => s.isPlaying && s.clip.name.EndsWith("generator_run"));
    }

    [Fact]
    public void ASlowerPullStartsItOnTheSecondTry()
    {
        // Half of HardPull falls short on its own, yet a second such pull is expected to start it,
        // so earlier pulls count toward later ones.
        Pull(Generator.HardPull * 0.5f);
        Assert.False(generator.Running);
        Assert.Equal(0f, generator.Level(0));
        Pull(Generator.HardPull * 0.5f);
        Assert.True(generator.Running);
    }

    [Fact]
    public void TouchingTheRedButtonStopsIt()
    {
        Pull(Generator.HardPull + 0.1f);
        // The left palm is put at a fixed point of the generator's frame; one frame later the
        // running generator is expected to have stopped.
        Left.palmPositionTransform.position = generator.frame.TransformPoint(new Vector3(0.2f, 0.36f, 0.19f));
        Host.Frames(1);
        Assert.False(generator.Running);
    }

    [Fact]
    public void StopAllGeneratorsStopsThemAll()
    {
        var other = Spawn<Generator>("Generator", new Vector3(30f, 0f, 0f));
        // The second generator, far off at x 30, is started through its bus by writing 1 on
        // channel 0 rather than by a pull; the menu entry must stop both.
        ScriptBus.Find(other.body).Write(0, 1f);
        Pull(Generator.HardPull + 0.1f);
        Host.Press("Electricity/Stop all generators");
        Assert.False(generator.Running);
        Assert.False(other.Running);
    }
}

public class DimmerTests : World
{
    readonly Dimmer dimmer;

    public DimmerTests() => dimmer = Spawn<Dimmer>("Dimmer", new Vector3(-10f, 0f, 0f));

    /// <summary>
    /// Attaches the left hand to the dimmer and holds the primary axis at 1 for the given frames,
    /// then releases and runs one more frame so the release is seen.
    /// </summary>
    void Hold(int frames)
    {
        Left.m_CurrentAttachedGO = dimmer.body.gameObject;
        Left.Controller._primaryAxis = 1f;
        Host.Frames(frames);
        Left.Controller._primaryAxis = 0f;
        Host.Frames(1);
    }

    [Fact]
    public void AHoldTurnsTheKnobAndTheNextHoldTurnsItBack()
    {
        // Each hold turns the other way: 60 frames bring the knob from 1 into 0.5 to 0.8, 30 more
        // move it back up, and 200 run it down to 0, where it stays on.
        Hold(60);
        float turned = dimmer.Knob;
        Assert.InRange(turned, 0.5f, 0.8f);
        Hold(30);
        Assert.True(dimmer.Knob > turned);
        Hold(200);
        Assert.Equal(0f, dimmer.Knob);
        Assert.True(dimmer.On);
    }

    [Fact]
    public void ATapSwitchesItOffAndOn()
    {
        // A 3-frame hold counts as a tap: it switches off without moving the knob from 1, and a
        // second tap switches it back on.
        Hold(3);
        Assert.False(dimmer.On);
        Assert.Equal(1f, dimmer.Knob);
        Hold(3);
        Assert.True(dimmer.On);
    }

    [Fact]
    public void ItPassesOnItsFeedScaledByTheKnob()
    {
        var lamp = Spawn<Lamp>("Lamp", new Vector3(-12f, 0f, 0f));
        Feed(dimmer);
        PlugInto(lamp.feed, dimmer.sockets[0]);
        var controls = ScriptBus.Find(dimmer.body);
        // Channel 1 sets the knob to 0.4, so the lamp gets 0.4 of the full feed and channel 2
        // reports the same; writing 0 on channel 0 then cuts the lamp's feed to 0.
        controls.Write(1, 0.4f);
        Assert.Equal(0.4f, lamp.Fed(), 3);
        Assert.Equal(0.4f, controls.Read(2), 3);
        controls.Write(0, 0f);
        Assert.Equal(0f, lamp.Fed());
    }
}

public class LampTests : World
{
    [Fact]
    public void TheLampLightsFromItsFeedAndSwitches()
    {
        var lamp = Spawn<Lamp>("Lamp", new Vector3(-20f, 0f, 0f));
        var light = Part<Light>(lamp);
        // The bulb renderer is the one placed at that local position; its emission texture is
        // checked by name later.
        var bulb = Part<Renderer>(lamp, r => r.transform.localPosition == new Vector3(0f, 0.3f, 0.04f));
        Host.Frames(1);
        Assert.False(light.enabled);
        var generator = Feed(lamp);
        // Settings are menu paths ending in name=value; the new brightness and reach show after
        // the next frame.
        Host.Press("Electricity/Settings/Lamp: brightness=3");
        Host.Press("Electricity/Settings/Lamp: reach of its light (m)=9");
        Host.Frames(1);
        Assert.True(light.enabled);
        Assert.Equal(3f, light.intensity);
        Assert.Equal(9f, light.range);
        Assert.True(bulb.sharedMaterial.GetTexture("_EmissionMap").name == "lamp_bulb");
        Trigger(Left, lamp.body.gameObject);
        Assert.False(light.enabled);
        // The second trigger switches the lamp back on, so the final off comes from the generator
        // stopping, not from the switch.
        Trigger(Left, lamp.body.gameObject);
        generator.Stop();
        Host.Frames(1);
        Assert.False(light.enabled);
    }

    [Fact]
    public void TheBulbPlugsItselfInLightsAndSwitches()
    {
        var generator = Spawn<Generator>("Generator", new Vector3(-30f, 0f, 0f));
        ScriptBus.Find(generator.body).Write(0, 1f);
        var bulb = Spawn<Bulb>("Bulb", new Vector3(-28f, 0f, 0f));
        var light = Part<Light>(bulb);
        // The bulb's feed goes into socket 1 of a generator already started through its bus, and
        // must become that socket's plug.
        PlugInto(bulb.feed, generator.sockets[1]);
        Assert.Same(bulb.feed, generator.sockets[1].plug);
        Host.Frames(1);
        Assert.Equal(Bulb.Brightness, light.intensity);
        B(Left, bulb.body.gameObject);
        Assert.False(light.enabled);
        Assert.Equal(0f, ScriptBus.Find(bulb.body).Read(0));
        // A trigger with the left hand takes the bulb's feed out again, leaving socket 1 empty.
        Trigger(Left, bulb.body.gameObject);
        Assert.Null(generator.sockets[1].plug);
    }
}

public class MotorTests : World
{
    readonly Motor motor;

    public MotorTests() => motor = Spawn<Motor>("Motor", new Vector3(20f, 0f, 0f));

    [Fact]
    public void BFixesWhatTouchesTheFlangeAndTheDriveFollowsTheFeed()
    {
        var generator = Feed(motor);
        // The wheel sits 0.1 along the motor frame's z; the other motor test starts one at 0.3,
        // where nothing is joined.
        var wheel = Thing(motor.frame.TransformPoint(new Vector3(0f, 0f, 0.1f)));
        B(Left, motor.body.gameObject);
        var joint = wheel.GetComponent<ConfigurableJoint>();
        Assert.True(joint.connectedBody == motor.body);
        Assert.Equal(ConfigurableJointMotion.Free, joint.angularXMotion);
        Assert.Equal(ConfigurableJointMotion.Locked, joint.angularYMotion);
        // The target is TopSpeed turned from revolutions per minute into radians per second: for
        // 60 it would be 2π, about 6.28, compared to two places.
        Assert.Equal(Motor.TopSpeed * 2f * Mathf.PI / 60f, joint.targetAngularVelocity.x, 2);
        Assert.Equal(Motor.Torque, joint.angularXDrive.maximumForce);
        Assert.Equal(Motor.TopSpeed, ScriptBus.Find(motor.body).Read(0));
        generator.Stop();
        Host.Frames(1);
        Assert.Equal(0f, joint.targetAngularVelocity.x);
    }

    [Fact]
    public void BWithNothingAtTheFlangeFixesNothing()
    {
        var wheel = Thing(motor.frame.TransformPoint(new Vector3(0f, 0f, 0.3f)));
        B(Left, motor.body.gameObject);
        // Moving the wheel in and running a frame does not join it by itself; only the following
        // call adds the joint.
        wheel.position = motor.frame.TransformPoint(new Vector3(0f, 0f, 0.1f));
        Host.Frames(1);
        Assert.True(wheel.GetComponent<ConfigurableJoint>() == null);
        B(Left, motor.body.gameObject);
        Assert.True(wheel.GetComponent<ConfigurableJoint>() != null);
    }
}

public class MotionSensorTests : World
{
    readonly MotionSensor sensor;

    public MotionSensorTests() => sensor = Spawn<MotionSensor>("Motion Sensor", new Vector3(0f, 0f, -60f));
    Vector3 Ahead(float metres) => sensor.frame.TransformPoint(new Vector3(0f, 0f, metres));

    [Fact]
    public void MotionInFrontTurnsItOnUntilTheHoldTimeRunsOut()
    {
        Host.Press("Electricity/Settings/Motion sensor: stays on for (s)=1");
        Assert.Empty(PowerManager.Items.Where(i => i is MotionSensor).SelectMany(i => i.plugs));
        var moving = Thing(Ahead(2f));
        // A body 2 m ahead moving sideways at 1 m/s is expected to raise SignalOut within two
        // frames.
        moving.velocity = Vector3.right;
        Host.Frames(2);
        Assert.True(sensor.SignalOut);
        moving.velocity = Vector3.zero;
        // With the hold set to 1 s, the sensor is still on 50 frames after motion stops and off
        // after 70, with bus channel 0 back at 0.
        Host.Frames(50);
        Assert.True(sensor.On);
        Host.Frames(20);
        Assert.False(sensor.On);
        Assert.Equal(0f, ScriptBus.Find(sensor.body).Read(0));
        Host.Press("Electricity/Settings/Motion sensor: stays on for (s)=3");
    }

    [Fact]
    public void StillBehindOrOutOfRangeDoesNotCount()
    {
        // A still body ahead, a moving one behind and a moving one just past Range must all leave
        // the sensor off.
        Thing(Ahead(1f));
        Thing(Ahead(-1f)).velocity = Vector3.right;
        Thing(Ahead(MotionSensor.Range + 1f)).velocity = Vector3.right;
        Host.Frames(5);
        Assert.False(sensor.On);
    }
}
