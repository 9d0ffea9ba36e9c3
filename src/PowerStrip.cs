using BoneLib;
using MelonLoader;
using UnityEngine;

namespace ValvaRel.Power;

// A power strip: four sockets, a rocker switch that cuts all of them together, and a cord that ends
// in a plug. While the switch is off, whatever is plugged into the strip gets no power.
public class PowerStrip : PowerItem
{
    private const float Mass = 0.7f;
    private const float Tilt = 7f;

    // socket positions along the strip
    private static readonly float[] SocketsAlong = { -0.1066f, -0.0467f, 0.0135f, 0.0734f };
    private static readonly Vector3 SwitchAt = new Vector3(0.1175f, 0.0175f, -0.0004f);
    private static readonly Vector3 CordFrom = new Vector3(0.134f, -0.01f, 0f);

    private readonly Transform rocker;
    private readonly Renderer rockerRenderer;
    private readonly Material rockerDark, rockerGlowing;
    private readonly AudioSource sound;
    private bool lit;

    public bool On { get; private set; } = true;

    public PowerStrip(GameObject prop, Rigidbody body) : base("Power Strip", prop, body, Mass, 1f)
    {
        // the grip: a box over the body, with a handle along it to hold it by
        var brick = Box(Vector3.zero, new Vector3(0.277f, 0.039f, 0.071f));
        // The mass is recalculated from the grip box before the handle is added, so the handle
        // does not weigh in.
        shell.RecalculateMass();
        Handle(Vector3.zero, Vector3.right, Vector3.up, 0.024f, 0.105f, brick);
        HandlesDone();

        if (Model(frame, "strip", Tinted()) == null) MelonLogger.Warning("Power strip model is missing (packed in the mod: electric/strip.mesh)");

        // Each socket faces up along the strip; their order follows SocketsAlong.
        foreach (var x in SocketsAlong) AddSocket(new Vector3(x, 0f, 0.0008f), Vector3.up, Vector3.right);

        // the rocker switch; it glows through an emission colour while the strip carries power
        rockerDark = ElectricAssets.PaletteMaterial(shell.template, -1);
        rockerGlowing = ElectricAssets.Glowing(rockerDark, null, new Color(1f, 0.12f, 0.06f) * 1.6f);
        var switchParent = new GameObject("ValneLioStripSwitch");
        switchParent.layer = layer;
        switchParent.transform.SetParent(frame, false);
        switchParent.transform.localPosition = SwitchAt;

        var rockerModel = Model(switchParent.transform, "strip_switch", rockerDark);
        if (rockerModel != null)
        {
            rocker = switchParent.transform;
            rockerRenderer = rockerModel.GetComponent<Renderer>();
        }
        Rock();

        sound = ElectricAssets.Source(body.gameObject);

        // the cord ends in a plug
        AskForPlug(CordFrom, Vector3.right);
    }

    // 0 while the rocker is off: everything plugged in here goes dark without being unplugged
    public override float Level(int depth) => On ? Fed(depth) : 0f;

    protected override void Controls(System.Collections.Generic.List<ScriptControl> list)
    {
        list.Add(Control("On", () => Of(On), value =>
        {
            var wanted = value > 0.5f;
            // Setting the same state again does nothing, so no switch sound plays for it.
            if (wanted == On) return;
            On = wanted;
            Rock();
            ElectricAssets.Play(sound, "switch", 0.7f);
        }));
        list.Add(Control("Power", () => Level(0), null));
    }

    public override void Tick(float dt)
    {
        var handed = HoldingHand();
        if (TriggerPulled(handed))
        {
            // A trigger pull by the holding hand flips the switch; the face button cycles the
            // colour instead.
            On = !On;
            Rock();
            ElectricAssets.Play(sound, "switch", 0.7f);
        }
        if (ButtonPressed(handed)) NextColour();

        // The rocker lights only above a trickle of 0.01, so a strip that is switched on but unfed
        // stays dark.
        var glows = Level(0) > 0.01f;
        // The material is swapped only when the lit state changes, and never when the rocker model
        // or its glowing material is missing.
        if (glows != lit && rockerRenderer != null && rockerGlowing != null)
        {
            lit = glows;
            rockerRenderer.sharedMaterial = glows ? rockerGlowing : rockerDark;
        }
    }

    // tilt the rocker one way for on and the other way for off
    private void Rock()
    {
        // Without a rocker model there is nothing to tilt, and the state still changes.
        if (rocker != null) rocker.localRotation = Quaternion.Euler(On ? Tilt : -Tilt, 0f, 0f);
    }
}
