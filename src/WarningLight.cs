/*
 * A rotating beacon item: the constructor builds its colliders, handles, models, a port and a
 * plug, then a turner carrying two spot beams and a point glow, plus two looping sounds that start
 * muted. Each Tick lets the holding hand's trigger toggle On, takes Fed(0) as the target while On
 * and the port is allowed, and ramps the bright field toward it. That one bright value then drives
 * the light intensities, sound volumes and pitch, spin speed and dome emission. The static
 * settings are shared by every beacon, and shownOn keeps the dome material from being rewritten
 * every frame.
 */
using MelonLoader;
using UnityEngine;
using BoneLib;

namespace ValvaRel.Power;

// An amber rotating beacon: while switched on and fed, it turns two spot beams, lights its dome and
// plays a whir and an alarm.
public class WarningLight : PowerItem
{
    private const float Mass = 0.6f;
    private static readonly Vector3 LampAt = new Vector3(0f, 0.085f, 0f);
    private static readonly Color Amber = new Color(1f, 0.55f, 0.08f);
    private const float Speed = 2.2f; // revolutions per second at full brightness

    /// <summary>
    /// Static, so one value serves every beacon; each beam's intensity is Brightness times bright,
    /// so 5 at a full ramp of 1.
    /// </summary>
    public static float Brightness = 5f; // the beam, stock intensity
    public static bool Alarm = true;    // whether the alarm sound plays
    public static float AlarmVolume = 0.5f;

    private AudioSource alarm, whir;
    private readonly Socket port;
    private readonly Transform turner;
    private readonly Light[] beams = new Light[2];
    private readonly Light glow;
    private readonly Renderer dome;
    private readonly Material domeOff, domeOn;
    private readonly AudioSource sound;
    /// <summary>
    /// angle is the turner's yaw in degrees, wrapped below 360; bright is the ramped level that
    /// every effect in Tick scales by.
    /// </summary>
    private float angle, bright;
    /// <summary>
    /// True while the dome carries domeOn, so the material is swapped only when lit or unlit
    /// changes.
    /// </summary>
    private bool shownOn;

    public bool On { get; private set; } = true;

    public WarningLight(GameObject prop, Rigidbody body) : base("Warning Light", prop, body, Mass, 1f)
    {
        // handles on the mast and on the base
        var foot = Box(new Vector3(0f, 0.02f, 0f), new Vector3(0.112f, 0.04f, 0.112f));
        var mast = Capsule(new Vector3(0f, 0.0975f, 0f), 0.045f, 0.115f, 1);
        shell.RecalculateMass();
        Handle(new Vector3(0f, 0.08f, 0f), Vector3.up, Vector3.forward, 0.045f, 0.02f, mast);
        Handle(new Vector3(0f, 0.022f, 0f), Vector3.up, Vector3.forward, 0.05f, 0.004f, foot);
        HandlesDone();
        var material = ElectricAssets.PaletteMaterial(shell.template, -1);
        if (Model(frame, "beacon", material) == null) MelonLogger.Warning("Warning light model is missing (packed in the mod: electric/beacon.mesh)");

        // the dome is dark while unlit and glows while lit
        domeOff = ElectricAssets.PaletteMaterial(shell.template, -1);
        domeOn = ElectricAssets.Glowing(domeOff, null, Amber);
        var domePart = Model(frame, "beacon_dome", domeOff);
        dome = domePart != null ? domePart.GetComponent<Renderer>() : null;

        port = AddPort(new Vector3(0f, 0.026f, 0.048f), Vector3.forward);
        AskForPlug(new Vector3(0f, 0.02f, -0.057f), Vector3.back);

        // the turner spins two back-to-back spot beams; a point light at the lamp tints what is
        // around it
        var parent = new GameObject("ValneLioBeaconTurner");
        parent.layer = layer;
        parent.transform.SetParent(frame, false);
        parent.transform.localPosition = LampAt;
        turner = parent.transform;

        for (var i = 0; i < 2; ++i)
        {
            var beamObject = new GameObject("ValneLioBeaconBeam") { layer = layer };
            beamObject.transform.SetParent(turner, false);
            // The two beams face +x and -x of the turner, back to back, so turner.right lies along
            // both beam axes, which the glare check relies on.
            beamObject.transform.localRotation = Quaternion.LookRotation(i == 0 ? Vector3.right : Vector3.left);
            var beam = beamObject.AddComponent<Light>();
            beam.type = LightType.Spot;
            beam.spotAngle = 38f;
            beam.range = 12f;
            beam.color = Amber;
            beam.shadows = LightShadows.None;
            beam.enabled = false;
            beams[i] = beam;
        }
        var glowObject = new GameObject("ValneLioBeaconGlow");
        glowObject.layer = layer;
        glowObject.transform.SetParent(turner, false);
        glow = glowObject.AddComponent<Light>();
        glow.type = LightType.Point;
        glow.range = 1.5f;
        glow.color = Amber;
        glow.shadows = LightShadows.None;
        glow.enabled = false;

        sound = ElectricAssets.Source(body.gameObject);
        alarm = Loop(parent, "beacon_alarm", 0.6f, 20f);
        whir = Loop(parent, "beacon_whir", 0.2f, 4f);
    }

    private static AudioSource Loop(GameObject on, string clip, float near, float far)
    {
        var source = ElectricAssets.Source(on, near, far);
        source.clip = ElectricAssets.Clip(clip);
        source.loop = true;
        // Starting at volume 0 keeps the loop silent; Sound only starts playback once a volume
        // above 0.005 is asked for.
        source.volume = 0f;
        return source;
    }

    // start, stop and set a looping sound so it follows the lamp
    private static void Sound(AudioSource source, float volume, float pitch)
    {
        if (source == null || source.clip == null) return;
        var audible = volume > 0.005f;
        if (audible && !source.isPlaying) source.Play();
        else if (!audible && source.isPlaying) source.Stop();
        source.volume = volume;
        source.pitch = pitch;
    }

    protected override void Controls(System.Collections.Generic.List<ScriptControl> list)
    {
        list.Add(Control("On", () => Of(On), value =>
        {
            var wanted = value > 0.5f;
            if (wanted == On) return;
            On = wanted;
            ElectricAssets.Play(sound, "switch", 0.6f);
        }));
        // Reports the feed itself, not the lit state, so it can read above zero while the switch
        // is off.
        list.Add(Control("Power", () => Fed(0), null));
    }

    public override void Tick(float dt)
    {
        var handed = HoldingHand();
        if (TriggerPulled(handed))
        {
            On = !On;
            ElectricAssets.Play(sound, "switch", 0.6f);
        }
        if (ButtonPressed(handed)) NextColour();

        // lit only while switched on and the port is allowed
        float target = On && PowerItem.Allowed(port) ? Fed(0) : 0f;

        // the brightness ramps over 0.2 seconds
        bright = Mathf.MoveTowards(bright, target > 0.2f ? target : 0f, dt / 0.2f);
        var emits = bright > 0.01f;
        foreach (var beam in beams) { beam.enabled = emits; beam.intensity = Brightness * bright; }
        glow.enabled = emits;
        glow.intensity = 0.6f * bright;
        // The whir's pitch rises with brightness, from 0.6 unlit to 1.0 at full brightness.
        Sound(whir, emits ? 0.35f * bright : 0f, 0.6f + 0.4f * bright);
        // The alarm is silent below bright 0.3 and reaches full scale at 1; at bright 0.65 it
        // plays at 0.5 times AlarmVolume, or 0.25 with the stock 0.5.
        Sound(alarm, emits && Alarm ? Mathf.Clamp01(AlarmVolume) * Mathf.Clamp01((bright - 0.3f) / 0.7f) : 0f, 1f);

        if (!emits)
        {
            // On going dark, the unlit material is restored once, and the spin and glare below are
            // skipped.
            if (shownOn && dome != null) dome.sharedMaterial = domeOff;
            shownOn = false;
            return;
        }

        // The spin rate is Speed*360*bright degrees per second: 792 at bright 1, slower while
        // ramping.
        angle = (angle + Speed * 360f * bright * dt) % 360f;
        turner.localRotation = Quaternion.Euler(0f, angle, 0f);

        if (dome == null || domeOn == null) return;
        if (!shownOn)
        {
            dome.sharedMaterial = domeOn;
            shownOn = true;
        }

        // the dome glares brighter when a beam faces the player's head
        var head = Player.Head;
        var facing = 0.5f;
        if (head != null)
        {
            // Flattening onto the plane perpendicular to the beacon's up axis means only the
            // horizontal bearing to the head counts.
            var toward = Vector3.ProjectOnPlane(head.position - turner.position, frame.up).normalized;
            // The absolute value lets either beam count, since one points along right and the
            // other along left.
            facing = Mathf.Abs(Vector3.Dot(turner.right, toward));
        }
        // The sixth power keeps the glare low except near alignment: facing 0.5 gives about 0.375,
        // facing 1 gives 1.95.
        var glare = 0.35f + 1.6f * Mathf.Pow(facing, 6f);
        // This writes into the shared domeOn material each frame, and shaders without an emission
        // colour are skipped.
        if (domeOn.HasProperty("_EmissionColor")) domeOn.SetColor("_EmissionColor", Amber * (glare * bright));
    }
}
