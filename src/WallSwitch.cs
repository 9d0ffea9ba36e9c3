using BoneLib;
using MelonLoader;
using UnityEngine;

namespace ValvaRel.Power;

// A wall switch: a rocker with one port out the back, no power of its own. It signals its on/off
// state to whatever is wired to it.
public class WallSwitch : PowerItem
{
    private const float Mass = 0.15f;
    private const float Tilt = 8f;

    private static readonly Vector3 RockerAt = new Vector3(0f, 0f, 0.007f);
    private static readonly Vector3 PressAt = new Vector3(0f, 0f, 0.02f); // where the touch trigger sits

    private readonly Transform rocker;
    private readonly AudioSource sound;
    private bool touched; // last frame's touch from the free hand, for edges

    public bool On { get; private set; }

    public WallSwitch(GameObject prop, Rigidbody body) : base("Switch", prop, body, Mass, 1f)
    {
        // the square faceplate is the grip
        var plate = Box(new Vector3(0f, 0f, -0.0085f), new Vector3(0.088f, 0.088f, 0.043f));
        shell.RecalculateMass();
        Handle(new Vector3(0f, 0f, -0.012f), Vector3.up, Vector3.right, 0.026f, 0.022f, plate);
        HandlesDone();
        var material = ElectricAssets.PaletteMaterial(shell.template, -1);
        if (Model(frame, "switch", material) == null)
            MelonLogger.Warning("Switch model is missing (packed in the mod: electric/switch.mesh)");

        var rockerPivot = new GameObject("ValneLioSwitchRocker");
        rockerPivot.layer = layer;
        rockerPivot.transform.SetParent(frame, false);
        rockerPivot.transform.localPosition = RockerAt;
        rocker = rockerPivot.transform;
        Model(rocker, "switch_rocker", material);

        // The port's last argument marks it as an output, so a signal cable plugged here reads
        // SignalOut.
        AddPort(new Vector3(0f, -0.042f, -0.017f), Vector3.down, true);
        sound = ElectricAssets.Source(body.gameObject);
        Rock();
    }

    // signals on while the switch is on
    public override bool SignalOut => On;

    protected override void Controls(System.Collections.Generic.List<ScriptControl> list)
    {
        list.Add(Control("On", () => Of(On), value =>
        {
            var wanted = value > 0.5f;
            // Setting the same state again does nothing and plays no sound.
            if (wanted == On) return;
            On = wanted;
            Rock();
            ElectricAssets.Play(sound, "switch", 0.7f);
        }));
    }

    public override void Tick(float dt)
    {
        var handed = HoldingHand();
        // when nobody holds it, a free hand's touch flips it once per touch
        bool touching = handed == null && PowerItem.Touched(frame.TransformPoint(PressAt), 0.022f);
        // A touch counts only on the frame it starts, so holding a hand on the plate flips the
        // switch once. A trigger pull from the holding hand flips it as well.
        bool pressed = touching && !touched || TriggerPulled(handed);
        touched = touching;

        if (!pressed) return;
        On = !On;
        Rock();
        ElectricAssets.Play(sound, "switch", 0.7f);
    }

    /// <summary>
    /// The tilt is opposite to the power strip's rocker: on tilts to minus Tilt. The rocker is
    /// always built here, so it is never null.
    /// </summary>
    private void Rock() => rocker.localRotation = Quaternion.Euler(On ? -Tilt : Tilt, 0f, 0f);
}
