using System.Collections.Generic;
using MelonLoader;
using UnityEngine;

namespace ValvaRel.Power;

// A table lamp on a cord: lit from its feed while switched on; a trigger pull while held switches
// it. Its bulb shows its own colour through an emission map while lit.
public class Lamp : PowerItem
{
    private const float Mass = 1.2f;
    private static readonly Vector3 BulbAt = new Vector3(0f, 0.3f, 0.04f);
    internal static readonly Color Warm = new Color(1f, 0.8f, 0.55f);

    public static float Brightness = 1.5f;
    public static float Range = 6f; // m

    private readonly Shine shine;
    private readonly AudioSource sound;

    public bool On { get; private set; } = true;

    public Lamp(GameObject prop, Rigidbody body) : base("Lamp", prop, body, Mass, 1f)
    {
        Box(new Vector3(0f, 0.012f, 0f), new Vector3(0.15f, 0.024f, 0.15f));
        var stem = Capsule(new Vector3(0f, 0.16f, 0f), 0.014f, 0.28f, 1);
        shell.RecalculateMass();
        Handle(new Vector3(0f, 0.16f, 0f), Vector3.up, Vector3.forward, 0.014f, 0.1f, stem);
        HandlesDone();
        if (Model(frame, "lamp", ElectricAssets.Lit(shell.template, "lamp")) == null)
            MelonLogger.Warning("Lamp model is missing (packed in the mod: electric/lamp.mesh)");
        var dark = ElectricAssets.Lit(shell.template, "lamp_bulb");
        shine = new Shine(frame, "lamp_bulb", dark, Model(frame, "lamp_bulb", dark, BulbAt), BulbAt);
        AskForPlug(new Vector3(0f, 0.012f, -0.075f), Vector3.back);
        sound = ElectricAssets.Source(body.gameObject);
    }

    protected override void Controls(List<ScriptControl> list)
    {
        list.Add(Control("On", () => Of(On), value => On = value > 0.5f));
        list.Add(Control("Power", () => Fed(0), null));
    }

    public override void Tick(float dt)
    {
        if (TriggerPulled(HoldingHand()))
        {
            On = !On;
            ElectricAssets.Play(sound, "switch", 0.5f);
        }
        shine.Show(On ? Fed() : 0f, Brightness, Range);
    }

    /// <summary>A bulb: its model, dark or glowing, and its light.</summary>
    internal sealed class Shine
    {
        private readonly Light light;
        private readonly Renderer bulb;
        private readonly Material dark, glowing;
        private bool shown;

        /// <summary>The bulb's part, made with the dark material, glowing through its own texture.</summary>
        public Shine(Transform frame, string model, Material dark, GameObject part, Vector3 at)
        {
            this.dark = dark;
            glowing = ElectricAssets.Glowing(dark, ElectricAssets.Texture(model), Warm);
            bulb = part != null ? part.GetComponent<Renderer>() : null;
            var glow = new GameObject("ValneLioBulbLight") { layer = frame.gameObject.layer };
            glow.transform.SetParent(frame, false);
            glow.transform.localPosition = at;
            light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = Warm;
            light.shadows = LightShadows.Soft;
            light.enabled = false;
        }

        /// <summary>Lit at the level, times the brightness, out to the range.</summary>
        public void Show(float level, float brightness, float range)
        {
            bool lit = level > 0.01f;
            light.enabled = lit;
            light.intensity = brightness * level;
            light.range = range;
            if (lit == shown || bulb == null || glowing == null) return;
            shown = lit;
            bulb.sharedMaterial = lit ? glowing : dark;
        }
    }
}
