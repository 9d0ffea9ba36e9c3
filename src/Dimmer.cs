using System.Collections.Generic;
using MelonLoader;
using UnityEngine;

namespace ValvaRel.Power;

// A plug-in dimmer with one socket: a held trigger turns its knob, the other way at each new hold;
// a tap switches it off and on. It passes its feed on scaled by the knob.
public class Dimmer : PowerItem
{
    private const float Mass = 0.3f;
    private const float Tap = 0.3f;      // a shorter hold than this is a tap (s)
    private const float Turning = 0.5f;  // of the knob's whole turn a second
    private static readonly Vector3 KnobAt = new Vector3(0f, 0.025f, 0.021f);

    private readonly Transform knob;
    private readonly AudioSource sound;
    private float held;
    private float way = -1f; // the first hold turns it down

    public bool On { get; private set; } = true;
    public float Knob { get; private set; } = 1f;

    public Dimmer(GameObject prop, Rigidbody body) : base("Dimmer", prop, body, Mass, 1f)
    {
        var box = Box(Vector3.zero, new Vector3(0.07f, 0.11f, 0.04f));
        shell.RecalculateMass();
        Handle(Vector3.zero, Vector3.up, Vector3.right, 0.03f, 0.035f, box);
        HandlesDone();
        var material = ElectricAssets.Lit(shell.template, "dimmer");
        if (Model(frame, "dimmer", material) == null)
            MelonLogger.Warning("Dimmer model is missing (packed in the mod: electric/dimmer.mesh)");
        var pivot = new GameObject("ValneLioDimmerKnob") { layer = layer };
        pivot.transform.SetParent(frame, false);
        pivot.transform.localPosition = KnobAt;
        knob = pivot.transform;
        Model(knob, "dimmer_knob", material);
        Turn();

        AddSocket(new Vector3(0f, -0.025f, 0.021f), Vector3.forward, Vector3.up);
        AskForPlug(new Vector3(0f, -0.055f, 0f), Vector3.down);
        sound = ElectricAssets.Source(body.gameObject);
    }

    public override float Level(int depth) => On ? Fed(depth) * Knob : 0f;

    protected override void Controls(List<ScriptControl> list)
    {
        list.Add(Control("On", () => Of(On), value => On = value > 0.5f));
        list.Add(Control("Knob", () => Knob, value => { Knob = Mathf.Clamp01(value); Turn(); }));
        list.Add(Control("Power", () => Level(0), null));
    }

    public override void Tick(float dt)
    {
        if (TriggerHeld(HoldingHand(), held > 0f))
        {
            held += dt;
            if (held > Tap)
            {
                Knob = Mathf.Clamp01(Knob + way * Turning * dt);
                Turn();
            }
        }
        else if (held > 0f)
        {
            if (held <= Tap)
            {
                On = !On;
                ElectricAssets.Play(sound, "switch", 0.5f);
            }
            else way = -way;
            held = 0f;
        }
    }

    private void Turn() => knob.localRotation = Quaternion.Euler(0f, 0f, -270f * Knob);
}
