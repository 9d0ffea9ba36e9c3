using System.Collections.Generic;
using BoneLib;
using UnityEngine;
using ValvaRel.Tools;

namespace ValvaRel.Power;

// A plug: on its owner's own body, or on a prop of its own joined to the owner by a cord. Held,
// the trigger pushes it into the nearest free socket of its kind within reach, or pulls it out; a
// joint holds it in the socket.
public class Plug
{
    /// <summary>The stock prop the game spawns for a corded plug to be built on.</summary>
    public static string PropBarcode = "Stock.Spawnable.SmallBlock";
    private const float Reach = 0.1f;
    /// <summary>How long a corded plug waits for its prop.</summary>
    private const float Wait = 5f;

    public readonly PowerItem owner;
    public readonly PlugShape shape;
    public Rigidbody body { get; private set; }
    public Socket socket { get; private set; }
    public Cable cable { get; private set; }

    private Transform frame;
    private PropShell shell;
    private HandHold hold;
    private ConfigurableJoint joint;
    private AudioSource sound;
    private bool waiting, triggerWas;
    private float askedAt;

    /// <summary>A plug on the owner's own body, held the old way unless it has a widened grip.</summary>
    public Plug(PowerItem owner, PlugShape shape, Transform frame, List<Collider> colliders, bool widened)
    {
        this.owner = owner;
        this.shape = shape;
        this.frame = frame;
        body = owner.body;
        if (!widened) hold = OldGrip(body, frame, shape, colliders);
        sound = ElectricAssets.Source(body.gameObject);
    }

    /// <summary>A fixed handle around the shape's grip, with the ball grip hidden; false where none can be made.</summary>
    public static bool Widen(Rigidbody body, PropShell shell, Transform frame, PlugShape shape, List<Collider> colliders)
    {
        bool widened = Handles.Fixed(body, frame, shape.gripAt, Vector3.forward, Vector3.up, shape.gripRadius,
            shape.gripHalf, colliders) != null;
        if (widened) shell.HideBallGrip();
        return widened;
    }

    /// <summary>The old grip, at the menu's plug depth and tilt.</summary>
    private static HandHold OldGrip(Rigidbody body, Transform frame, PlugShape shape, List<Collider> colliders) =>
        new HandHold(body, frame, shape.gripAt, colliders, () => HandHold.PlugDepth, () => HandHold.PlugTilt);

    private Plug(PowerItem owner, PlugShape shape)
    {
        this.owner = owner;
        this.shape = shape;
    }

    /// <summary>
    /// A plug on a prop of its own, asked for from the game, at the end of a cord from the owner's
    /// frame; null where it cannot be asked for.
    /// </summary>
    public static Plug Corded(PowerItem owner, PlugShape shape, Rigidbody body, Transform frame, Vector3 from,
        Vector3 cordOut, Material material)
    {
        if (body == null || frame == null) return null;
        var plug = new Plug(owner, shape) { waiting = true, askedAt = Time.time };
        Vector3 start = frame.TransformPoint(from), way = frame.TransformDirection(cordOut).normalized;
        HelperMethods.SpawnCrate(PropBarcode, start + way * 0.1f, Quaternion.LookRotation(way, frame.up),
            prop => plug.Came(prop, body, frame, from, material));
        return plug;
    }

    private void Came(GameObject prop, Rigidbody ownerBody, Transform ownerFrame, Vector3 from, Material material)
    {
        var rb = prop.GetComponent<Rigidbody>();
        // A prop that comes after the wait is left as it is: its plug has been given up.
        if (!waiting || NeverCame || rb == null) return;
        waiting = false;
        body = rb;
        shell = new PropShell(prop, rb, shape.gripScale, shape.mass, "ValneLioPlug");
        frame = shell.parts;
        var colliders = new List<Collider>();
        foreach (var (center, size) in shape.boxes)
            colliders.Add(PropShell.MakeBox(frame, center, Quaternion.identity, size, null, shell.layer).GetComponent<Collider>());
        shell.RecalculateMass();
        var model = ElectricAssets.Mesh(shape.model);
        if (model != null) PropShell.MakeMesh(frame, Vector3.zero, model, material, shell.layer);
        if (!Widen(rb, shell, frame, shape, colliders)) hold = OldGrip(rb, frame, shape, colliders);
        sound = ElectricAssets.Source(prop);
        cable = new Cable(ownerBody, ownerFrame, from, rb, frame, shape.tail, material);
    }

    /// <summary>False once its prop is gone or inactive; true while it waits for one.</summary>
    public bool IsAlive => waiting || body != null && body.gameObject.activeInHierarchy;

    /// <summary>No prop came for it in time.</summary>
    public bool NeverCame => waiting && Time.time - askedAt > Wait;

    public void Tick(float dt)
    {
        if (body == null) return;
        cable?.Tick();
        hold?.Tick(dt);
        bool was = triggerWas;
        triggerWas = PowerItem.TriggerHeld(HandHold.HandOn(body), was);
        if (!triggerWas || was) return;
        if (socket != null) Unplug(true);
        else
        {
            var free = Nearest();
            if (free != null) PlugInto(free);
        }
    }

    public void FixedTick(float dt)
    {
        // A socket whose item has gone lets its plug go.
        if (socket != null && !socket.owner.IsAlive) Unplug(false);
    }

    private Socket Nearest()
    {
        Socket best = null;
        float nearest = Reach;
        foreach (var item in PowerManager.Items)
            foreach (var free in item.sockets)
            {
                if (free.plug != null || free.kind != shape.kind) continue;
                float away = (free.Face - frame.position).magnitude;
                if (away < nearest) { nearest = away; best = free; }
            }
        return best;
    }

    private void PlugInto(Socket into)
    {
        socket = into;
        into.plug = this;
        // Seated: the tip at the socket's face, going in against its normal.
        Quaternion turn = Quaternion.Inverse(body.rotation) * frame.rotation;
        Vector3 tip = body.transform.InverseTransformPoint(frame.position);
        body.rotation = Quaternion.LookRotation(-into.Normal, into.Up) * Quaternion.Inverse(turn);
        body.position = into.Face - body.rotation * tip;
        body.velocity = into.owner.body.velocity;
        joint = body.gameObject.AddComponent<ConfigurableJoint>();
        joint.connectedBody = into.owner.body;
        joint.xMotion = joint.yMotion = joint.zMotion = ConfigurableJointMotion.Locked;
        joint.angularXMotion = joint.angularYMotion = joint.angularZMotion = ConfigurableJointMotion.Locked;
        joint.enableCollision = false;
        JointFirm.Add(joint);
        ElectricAssets.Play(sound, "plug_in", 0.6f);
    }

    public void Unplug(bool withSound)
    {
        if (socket == null) return;
        socket.plug = null;
        socket = null;
        if (joint != null) Object.Destroy(joint);
        joint = null;
        if (withSound) ElectricAssets.Play(sound, "plug_out", 0.6f);
    }

    public void Destroy()
    {
        Unplug(false);
        hold?.Let();
        cable?.Destroy();
        // Only a plug on a prop of its own gives that prop back; the owner's body is the owner's.
        if (shell == null || body == null) return;
        shell.Restore();
        if (body.gameObject.activeInHierarchy) PropShell.Discard(PropShell.Owner(body));
    }
}
