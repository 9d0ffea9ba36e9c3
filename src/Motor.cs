/*
 * Builds a small motor on a prop: a capsule with a handle, a model, a child pivot for the flange
 * and a plug asked for behind it. Each Tick spins the flange at the fed speed and, on a B press by
 * the hand holding it, fixes or lets go a body at the flange. While a body is fixed, its joint's
 * drive is reset every tick to the current speed and Torque. Destroy removes that joint before the
 * base teardown.
 */
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using ValvaRel.Tools;

namespace ValvaRel.Power;

// An apple-sized motor: its flange turns at TopSpeed times its feed. B while held fixes what
// touches the flange to it, by a joint free about the motor's axis and driven at that speed with
// Torque as the drive's most force; B again lets it go.
public class Motor : PowerItem
{
    private const float Mass = 0.4f;
    private static readonly Vector3 FlangeAt = new Vector3(0f, 0f, 0.058f);
    private static readonly Vector3 Axis = Vector3.forward;

    public static float TopSpeed = 600f; // turns a minute
    public static float Torque = 10f;    // N m

    private readonly Transform flange;
    private readonly AudioSource sound;
    /// <summary>
    /// One result buffer shared by every motor, made on first use; it holds 16 hits, so colliders
    /// past that are not seen.
    /// </summary>
    private static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Collider> found;
    private ConfigurableJoint drive;

    public Motor(GameObject prop, Rigidbody body) : base("Motor", prop, body, Mass, 1f)
    {
        var can = Capsule(Vector3.zero, 0.04f, 0.1f, 2);
        shell.RecalculateMass();
        Handle(Vector3.zero, Axis, Vector3.up, 0.04f, 0.02f, can);
        HandlesDone();
        var material = ElectricAssets.Lit(shell.template, "motor");
        if (Model(frame, "motor", material) == null)
            MelonLogger.Warning("Motor model is missing (packed in the mod: electric/motor.mesh)");
        var pivot = new GameObject("ValneLioMotorFlange") { layer = layer };
        pivot.transform.SetParent(frame, false);
        pivot.transform.localPosition = FlangeAt;
        flange = pivot.transform;
        Model(flange, "motor_flange", material);
        AskForPlug(new Vector3(0f, 0f, -0.05f), Vector3.back);
        sound = ElectricAssets.Source(body.gameObject);
    }

    /// <summary>Turns a minute, as fed.</summary>
    public float Speed => TopSpeed * Fed();

    protected override void Controls(List<ScriptControl> list)
    {
        list.Add(Control("Speed", () => Speed, null));
        list.Add(Control("Power", () => Fed(0), null));
    }

    public override void Tick(float dt)
    {
        if (ButtonPressed(HoldingHand()))
        {
            if (drive != null) Let();
            else Fix();
        }
        float speed = Speed;
        // One turn a minute is 6 degrees a second, so at 600 turns a minute and dt 0.02 the flange
        // turns 72 degrees this tick.
        flange.localRotation = flange.localRotation * Quaternion.AngleAxis(speed * 6f * dt, Axis);
        if (drive == null) return;
        // Turns a minute to radians a second about the joint's x axis: 600 gives about 62.8.
        drive.targetAngularVelocity = new Vector3(speed * 2f * Mathf.PI / 60f, 0f, 0f);
        // A velocity drive works through the damper; maximumForce caps it at Torque.
        drive.angularXDrive = new JointDrive { positionDamper = 1000f, maximumForce = Torque };
    }

    /// <summary>Fixes the first body touching the flange to it; nothing there, nothing fixed.</summary>
    private void Fix()
    {
        Vector3 at = flange.position;
        found ??= new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Collider>(16);
        int count = Physics.OverlapSphereNonAlloc(at, 0.03f, found, ~0, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            var thing = found[i] != null ? found[i].attachedRigidbody : null;
            // Skips loose colliders, the motor itself and kinematic bodies.
            if (thing == null || thing == body || thing.isKinematic) continue;
            // Never fixes any part of the player's rig.
            if (thing.GetComponentInParent<Il2CppSLZ.Marrow.RigManager>() != null) continue;
            // The joint sits on the other body, joined to the motor, with both anchors at the
            // flange's point.
            drive = thing.gameObject.AddComponent<ConfigurableJoint>();
            drive.connectedBody = body;
            drive.autoConfigureConnectedAnchor = false;
            drive.anchor = thing.transform.InverseTransformPoint(at);
            drive.connectedAnchor = body.transform.InverseTransformPoint(at);
            // The motor's axis, put in the other body's space, becomes the joint's x axis, so the
            // one free angle is the turn about it.
            drive.axis = thing.transform.InverseTransformDirection(frame.TransformDirection(Axis));
            drive.xMotion = drive.yMotion = drive.zMotion = ConfigurableJointMotion.Locked;
            drive.angularYMotion = drive.angularZMotion = ConfigurableJointMotion.Locked;
            drive.angularXMotion = ConfigurableJointMotion.Free;
            JointFirm.Add(drive);
            ElectricAssets.Play(sound, "plug_in", 0.6f);
            return;
        }
    }

    private void Let()
    {
        if (drive != null) Object.Destroy(drive);
        drive = null;
        ElectricAssets.Play(sound, "plug_out", 0.6f);
    }

    public override void Destroy()
    {
        // The drive lives on another body and would outlast the motor if left.
        if (drive != null) Object.Destroy(drive);
        base.Destroy();
    }
}
