using System.Collections.Generic;
using MelonLoader;
using UnityEngine;

namespace ValvaRel.Power;

// A lamp holder with an LED bulb that is itself a power plug: held to a socket, the trigger plugs
// it in (again takes it out); B switches it. It lights from the socket it is in.
public class Bulb : PowerItem
{
    private static readonly Vector3 BulbAt = new Vector3(0f, 0f, -0.09f);

    public static float Brightness = 1f;

    private readonly Lamp.Shine shine;
    private readonly AudioSource sound;

    public bool On { get; private set; } = true;

    public Bulb(GameObject prop, Rigidbody body) : base("Bulb", prop, body, PlugShape.Power.mass + 0.05f,
        PlugShape.Power.gripScale)
    {
        var origin = new GameObject("ValneLioPlugOrigin") { layer = layer };
        frame = origin.transform;
        frame.SetParent(shell.parts, false);
        // the grip sits at the body's origin, as on the signal cable
        frame.localPosition = -PlugShape.Power.gripAt;

        foreach (var (center, size) in PlugShape.Power.boxes) Box(center, size);
        Sphere(BulbAt, 0.03f);
        shell.RecalculateMass();
        if (Model(frame, "bulb", ElectricAssets.Lit(shell.template, "bulb")) == null)
            MelonLogger.Warning("Bulb model is missing (packed in the mod: electric/bulb.mesh)");
        bool widened = Plug.Widen(body, shell, frame, PlugShape.Power, colliders);

        feed = new Plug(this, PlugShape.Power, frame, colliders, widened);
        plugs.Add(feed);
        var dark = ElectricAssets.Lit(shell.template, "lamp_bulb");
        shine = new Lamp.Shine(frame, "lamp_bulb", dark, Model(frame, "lamp_bulb", dark, BulbAt), BulbAt);
        sound = ElectricAssets.Source(body.gameObject);
    }

    protected override void Controls(List<ScriptControl> list)
    {
        list.Add(Control("On", () => Of(On), value => On = value > 0.5f));
        list.Add(Control("Power", () => Fed(0), null));
    }

    public override void Tick(float dt)
    {
        if (ButtonPressed(HoldingHand()))
        {
            On = !On;
            ElectricAssets.Play(sound, "switch", 0.4f);
        }
        shine.Show(On ? Fed() : 0f, Brightness, Lamp.Range);
    }
}
