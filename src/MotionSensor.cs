using System.Collections.Generic;
using MelonLoader;
using UnityEngine;

namespace ValvaRel.Power;

// A motion sensor, with no power of its own: it signals on, on its orange port, while something
// moves in front of it within Range, and for HoldTime seconds after.
public class MotionSensor : PowerItem
{
    private const float Mass = 0.2f;
    private const float Moving = 0.05f; // m/s, below which a body is at rest
    private static readonly Vector3 EyeAt = new Vector3(0f, 0f, 0.021f);

    public static float Range = 5f;    // m
    public static float HoldTime = 3f; // s

    private static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Collider> found;
    private float left;

    public bool On => left > 0f;

    public MotionSensor(GameObject prop, Rigidbody body) : base("Motion Sensor", prop, body, Mass, 1f)
    {
        var box = Box(Vector3.zero, new Vector3(0.07f, 0.07f, 0.04f));
        shell.RecalculateMass();
        Handle(Vector3.zero, Vector3.up, Vector3.right, 0.03f, 0.025f, box);
        HandlesDone();
        if (Model(frame, "sensor", ElectricAssets.Lit(shell.template, "sensor")) == null)
            MelonLogger.Warning("Motion sensor model is missing (packed in the mod: electric/sensor.mesh)");
        AddPort(new Vector3(0f, -0.035f, -0.01f), Vector3.down, true);
    }

    public override bool SignalOut => On;

    protected override void Controls(List<ScriptControl> list)
    {
        list.Add(Control("On", () => Of(On), null));
    }

    public override void FixedTick(float dt)
    {
        left = Mathf.Max(0f, left - dt);
        Vector3 eye = frame.TransformPoint(EyeAt), ahead = frame.TransformDirection(Vector3.forward);
        found ??= new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Collider>(64);
        // a ball reaching from the eye out to the range, in front
        int count = Physics.OverlapSphereNonAlloc(eye + ahead * (Range / 2f), Range / 2f, found, ~0,
            QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            var thing = found[i] != null ? found[i].attachedRigidbody : null;
            if (thing == null || thing == body) continue;
            Vector3 to = found[i].ClosestPoint(eye) - eye;
            if (Vector3.Dot(to, ahead) <= 0f || to.magnitude > Range) continue;
            if ((thing.velocity - body.velocity).magnitude <= Moving) continue;
            left = HoldTime;
            return;
        }
    }
}
