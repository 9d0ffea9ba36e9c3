/*
 * Pulls rigidbodies towards the magnet's face and holds what reaches it, scaled by the power it is
 * fed. The constructor builds one of two shapes, small or large, and sets the face point,
 * direction, reach and force figures that the rest reads. Tick handles the switch and the colour
 * button, works out level from the power fed times Strength, and when level crosses the threshold
 * it drops what is held, plays a sound and starts or stops the hum. FixedTick, on every other
 * physics step, finds colliders in a sphere in front of the face, filters them, and then either
 * pulls them with equal and opposite impulses or sticks them with a locked joint kept in stuck.
 * The metal answers are cached in a static dictionary shared by every magnet, and ForgetLevel
 * empties it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValvaRel.Power
{
    // An electromagnet (or a small one on a grip).
    //
    // While it is on and fed it pulls things towards its face, harder the nearer, and what
    // reaches the face sticks, held by a joint until the magnet goes off.  The small one is
    // on while its trigger is held; the large one is switched by its trigger and has its
    // own port.
    //
    // Metal only, by default; it can be switched to pick up anything.
    public class Electromagnet : PowerItem
    {
        private readonly bool small;
        private readonly Vector3 face;          // where the field comes out, in here
        private readonly Vector3 facing;        // the way it faces, in here
        /// <summary>
        /// Fixed per size in the constructor: reach in metres, the face's half-width for sticking,
        /// pull per kilogram, a force cap, and the break force of the holding joints.
        /// </summary>
        private readonly float range, faceRadius, pull, mostForce, holdForce;
        /// <summary>
        /// Only the large magnet has a port; the small one passes null to Allowed.
        /// </summary>
        private readonly Socket port;
        /// <summary>
        /// Made only when the small magnet's fixed handle could not be made.
        /// </summary>
        private readonly HandHold hold;
        private readonly AudioSource hum, noises;
        /// <summary>
        /// Keyed by the held body's native pointer. A value reads as null once its joint has broken
        /// and Unity has destroyed it.
        /// </summary>
        private readonly Dictionary<System.IntPtr, ConfigurableJoint> stuck =
            new Dictionary<System.IntPtr, ConfigurableJoint>();
        /// <summary>
        /// Cleared on each pull step, so a body with several colliders is pulled only once.
        /// </summary>
        private readonly HashSet<System.IntPtr> seen = new HashSet<System.IntPtr>();
        /// <summary>
        /// One buffer shared by every magnet, so each query looks at no more than 128 colliders.
        /// </summary>
        private static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Collider> found;
        /// <summary>
        /// active means the field is running (level above 0.02), which is separate from On, the
        /// switch. scripted is a script's request to turn the small magnet on.
        /// </summary>
        private bool active, scripted;
        private float level;
        private bool skip;                      // the pull runs every other step

        public bool On { get; private set; }

        /// <summary>
        /// Static, so it applies to every magnet at once. Strength scales level, and so the pull,
        /// the hold and the hum.
        /// </summary>
        public static bool MetalOnly = true;    // off: it picks up anything
        public static float Strength = 1f;

        public Electromagnet(GameObject prop, Rigidbody body, bool small) :
            base(small ? "Small Electromagnet" : "Electromagnet", prop, body,
                 small ? 2.5f : 150f, small ? 1.3f : 1f, !small)
        {
            this.small = small;
            Material made = ElectricAssets.PaletteMaterial(shell.template);
            if (small)
            {
                // A frame of its own, tilted with the handle.
                GameObject origin = new GameObject("ValneLioMagnetOrigin");
                origin.layer = layer;
                frame = origin.transform;
                frame.SetParent(shell.parts, false);
                Collider grip = Box(Vector3.zero, new Vector3(0.032f, 0.11f, 0.042f),
                    Quaternion.Euler(-14f, 0f, 0f));
                Collider trigger = Capsule(new Vector3(0f, 0.07f, -0.01f), 0.03f, 0.15f, 2);
                Capsule(new Vector3(0f, 0.07f, 0.1f), 0.05f, 0.1f, 2);
                shell.RecalculateMass();
                // A non-null handle means the grip worked. handled then decides whether the ball
                // grip is hidden and whether the fallback HandHold is needed.
                bool handled = Handles.Fixed(body, frame, Vector3.zero,
                    Quaternion.Euler(-14f, 0f, 0f) * Vector3.up, Vector3.forward,
                    0.018f, 0.035f, new List<Collider> { grip }) != null;
                Handles.Sliding(body, frame, new Vector3(0f, 0.07f, -0.02f),
                    Vector3.forward, Vector3.up, 0.03f, 0.04f, new List<Collider> { trigger });
                if (handled) shell.HideBallGrip();
                if (Model(frame, "magnet_small", made) == null)
                    MelonLoader.MelonLogger.Warning(
                        "Small electromagnet model is missing (packed in the mod: electric/magnet_small.mesh)");
                if (!handled)
                    hold = new HandHold(body, frame, Vector3.zero, colliders,
                        () => 1f, () => 0f);
                // Low down the handle, facing down.
                AskForPlug(new Vector3(0f, -0.068f, -0.013f), Vector3.down);
                face = new Vector3(0f, 0.07f, 0.1431f);
                facing = Vector3.forward;
                range = 0.9f; faceRadius = 0.045f; pull = 35f; mostForce = 350f; holdForce = 1500f;
            }
            else
            {
                // Four magnet blocks round the shaft, sharing the body.
                for (int i = 0; i < 4; i++)
                    Box(Vector3.zero, new Vector3(0.6f, 0.2f, 0.25f), Quaternion.Euler(0f, i * 45f, 0f));
                Box(new Vector3(0f, 0.165f, 0f), new Vector3(0.13f, 0.13f, 0.17f));
                Collider shaft = Capsule(new Vector3(0f, 0.2f, 0f), 0.045f, 0.14f, 0);
                Handles.Sliding(body, frame, new Vector3(0f, 0.2f, 0f), Vector3.right,
                    Vector3.up, 0.045f, 0.04f, new List<Collider> { shaft });
                Box(new Vector3(0.17f, 0.132f, 0f), new Vector3(0.12f, 0.06f, 0.09f));
                shell.RecalculateMass();
                if (Model(frame, "magnet_large", made) == null)
                    MelonLoader.MelonLogger.Warning(
                        "Electromagnet model is missing (packed in the mod: electric/magnet_large.mesh)");
                port = AddPort(new Vector3(0.17f, 0.132f, 0.045f), Vector3.forward, false);
                AskForPlug(new Vector3(0.252f, 0.132f, 0f), Vector3.right);
                // More solver iterations keep the locked joints holding heavy loads stiffer.
                body.solverIterations = Mathf.Max(body.solverIterations, 20);
                face = new Vector3(0f, -0.103f, 0f);
                facing = Vector3.down;
                range = 2f; faceRadius = 0.28f; pull = 60f; mostForce = 9000f; holdForce = 40000f;
                On = true;  // the big one starts on
            }
            // A looping hum that starts silent; Tick sets its volume from level. noises plays the
            // one-shot sounds.
            hum = ElectricAssets.Source(body.gameObject, 0.6f, small ? 10f : 20f);
            hum.clip = ElectricAssets.Clip("magnet_hum");
            hum.loop = true;
            hum.volume = 0f;
            noises = ElectricAssets.Source(body.gameObject, 0.6f, 12f);
        }

        protected override void Controls(List<ScriptControl> list)
        {
            if (small)
                list.Add(Control("On", () => Of(On), value => scripted = value > 0.5f));
            else
                list.Add(Control("On", () => Of(On), delegate(float value)
                {
                    bool now = value > 0.5f;
                    if (now == On) return;
                    On = now;
                    ElectricAssets.Play(noises, "switch", 0.7f);
                }));
            list.Add(Control("Power", () => Fed(), null));
        }

        /// <summary>
        /// Clears the metal answers, so answers keyed by pointers from an earlier level are not
        /// used again.
        /// </summary>
        public static void ForgetLevel() { metal.Clear(); }

        // Whether a body is one of the plugs of our own things.
        private static bool Own(Rigidbody thing)
        {
            foreach (PowerItem item in PowerManager.Items)
                foreach (Plug plug in item.plugs)
                    if (plug.body == thing) return true;
            return false;
        }

        private static readonly Dictionary<System.IntPtr, bool> metal =
            new Dictionary<System.IntPtr, bool>();

        // Whether a thing is made of metal, by what its surfaces are made of -- read once
        // apiece.  Our own generators, motors, magnets and warning lights count as metal.
        private static bool IsMetal(Rigidbody thing)
        {
            bool said;
            if (metal.TryGetValue(thing.Pointer, out said)) return said;
            bool yes = false;
            foreach (PowerItem item in PowerManager.Items)
                if (item.body == thing)
                {
                    yes = item is Generator || item is Motor || item is Electromagnet
                        || item is WarningLight;
                    metal[thing.Pointer] = yes;
                    return yes;
                }
            try
            {
                foreach (Il2CppSLZ.Marrow.ImpactProperties impact in thing.GetComponentsInChildren<Il2CppSLZ.Marrow.ImpactProperties>())
                {
                    if (impact == null) continue;
                    Il2CppSLZ.Data.SurfaceData surface = impact.surfaceData;
                    // Falls back to the cached surface data when none is set.
                    if (surface == null) surface = impact._cachedSurfaceData;
                    string name = surface != null ? surface.name : "";
                    if (surface != null && surface.physicMaterial != null)
                        name += " " + surface.physicMaterial.name;
                    if (Metallic(name)) { yes = true; break; }
                }
                if (!yes)
                    foreach (Collider collider in thing.GetComponentsInChildren<Collider>())
                        if (collider != null && collider.sharedMaterial != null
                            && Metallic(collider.sharedMaterial.name))
                        { yes = true; break; }
            }
            catch { }
            metal[thing.Pointer] = yes;
            return yes;
        }

        private static bool Metallic(string name)
        {
            // A case-insensitive substring match. For example, "SteelPlate" matches "steel", and
            // "alumin" covers both aluminium and aluminum.
            name = (name ?? "").ToLowerInvariant();
            foreach (string word in new[] { "metal", "steel", "iron", "alumin", "chrome", "copper", "brass" })
                if (name.Contains(word)) return true;
            return false;
        }

        public override void Tick(float dt)
        {
            Il2CppSLZ.Marrow.Hand hand;
            if (small)
            {
                if (hold != null) hold.Tick(dt);
                hand = HoldingHand();
                float pulled = hand != null && hand.Controller != null ? hand.Controller._primaryAxis : 0f;
                // Hysteresis: the trigger must go past 0.6 to turn the magnet on and drop below
                // 0.35 to turn it off. A hold at 0.5 keeps whatever state it is already in.
                On = pulled > (On ? 0.35f : 0.6f) || scripted;
            }
            else
            {
                hand = HoldingHand();
                if (TriggerPulled(hand)) { On = !On; ElectricAssets.Play(noises, "switch", 0.7f); }
            }
            if (ButtonPressed(hand)) NextColour();
            // For example, with half power fed and Strength 1, level is 0.5: the magnet is active
            // and the hum plays at 0.225.
            level = On && Allowed(port) ? Fed() * Strength : 0f;
            bool now = level > 0.02f;
            if (now != active)
            {
                active = now;
                // Turning off releases everything held.
                if (!now) Drop();
                ElectricAssets.Play(noises, now ? "plug_in" : "plug_out", 0.7f, small ? 0.7f : 0.45f);
            }
            // With no hum clip the loop is skipped entirely. A level above 1 caps the volume at
            // 0.45.
            if (hum.clip != null)
            {
                if (active && !hum.isPlaying) hum.Play();
                else if (!active && hum.isPlaying) hum.Stop();
                hum.volume = active ? Mathf.Clamp01(level) * 0.45f : 0f;
            }
        }

        // Runs every other physics step, with twice the step.  Everything near enough that
        // is metal, not ours and not on a rig is pulled towards the face, harder the nearer:
        // mass*pull*the square of how near, capped at mostForce, times how well it is fed.
        // What reaches the face sticks.
        public override void FixedTick(float dt)
        {
            if (!active) return;
            // Doubling dt keeps the impulse per applied step equal to that of running on every
            // step.
            skip = !skip;
            if (skip) return;
            dt *= 2f;
            // Forget the joints that have broken.
            List<System.IntPtr> gone = null;
            // Broken joints are collected first and removed afterwards, because the dictionary
            // cannot change while it is being enumerated.
            foreach (KeyValuePair<System.IntPtr, ConfigurableJoint> held in stuck)
                if (held.Value == null)
                    (gone ??= new List<System.IntPtr>()).Add(held.Key);
            if (gone != null)
                foreach (System.IntPtr pointer in gone)
                    stuck.Remove(pointer);
            Vector3 source = frame.TransformPoint(face);
            Vector3 forwards = frame.TransformDirection(facing);
            // What it can reach: a sphere out in front of the face.
            if (found == null)
                found = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Collider>(128);
            // The sphere is centred 0.45 of range ahead and has a radius of 0.6 of range, so it
            // reaches 0.15 of range behind the face and 1.05 of range ahead. For the large magnet
            // that is 0.9 m ahead with a 1.2 m radius. All layers are searched and triggers are
            // ignored.
            int matches = Physics.OverlapSphereNonAlloc(source + forwards * (range * 0.45f),
                range * 0.6f, found, ~0, QueryTriggerInteraction.Ignore);
            seen.Clear();
            for (int i = 0; i < matches; i++)
            {
                Collider collider = found[i];
                Rigidbody thing = collider != null ? collider.attachedRigidbody : null;
                if (thing == null || thing == body || thing.isKinematic) continue;
                if (!seen.Add(thing.Pointer)) continue;
                if (stuck.ContainsKey(thing.Pointer)) continue;
                if (Own(thing)) continue;
                // Anything under a player rig is skipped.
                if (thing.GetComponentInParent<Il2CppSLZ.Marrow.RigManager>() != null) continue;
                if (MetalOnly && !IsMetal(thing)) continue;
                Vector3 near = collider.ClosestPoint(source);
                Vector3 towards = source - near;
                // How far in front of the face the nearest point is.
                float ahead = -Vector3.Dot(towards, forwards);
                if (ahead < -0.03f) continue;   // well behind the face: out of the running
                float toward = towards.magnitude;
                if (toward > range) continue;
                float across = Vector3.ProjectOnPlane(near - source, forwards).magnitude;
                // Sticks when the nearest point is less than 2.5 cm ahead and within faceRadius
                // plus 4 cm sideways; for the small magnet that is 8.5 cm.
                if (ahead < 0.025f && across < faceRadius + 0.04f) { Stick(thing); continue; }
                // For example, on the large magnet a 10 kg body 1 m away gives a falloff of 0.5
                // and a force of 10 × 60 × 0.25 = 150 N at level 1, well under the 9000 cap.
                float falloff = 1f - toward / range;
                float force = Mathf.Min(thing.mass * pull * falloff * falloff * level,
                    mostForce * level);
                // The thing is pulled towards its centre of mass, so it gets no torque. The magnet
                // takes the opposite impulse at its face, which means a light magnet is drawn
                // towards heavy things.
                Vector3 direction = (source - thing.worldCenterOfMass).normalized;
                thing.AddForce(direction * force * dt, ForceMode.Impulse);
                body.AddForceAtPosition(-direction * force * dt, source, ForceMode.Impulse);
            }
        }

        private void Stick(Rigidbody thing)
        {
            ConfigurableJoint joint = thing.gameObject.AddComponent<ConfigurableJoint>();
            joint.connectedBody = body;
            joint.xMotion = joint.yMotion = joint.zMotion = ConfigurableJointMotion.Locked;
            joint.angularXMotion = joint.angularYMotion = joint.angularZMotion = ConfigurableJointMotion.Locked;
            joint.enableCollision = false;
            // The break force scales with level, with a floor of 0.1. For example, the large
            // magnet at level 0.5 holds until 20000 force and 6000 torque.
            joint.breakForce = holdForce * Mathf.Max(level, 0.1f);
            joint.breakTorque = holdForce * 0.3f * Mathf.Max(level, 0.1f);
            ValvaRel.Tools.JointFirm.Add(joint, false);
            stuck[thing.Pointer] = joint;
            ElectricAssets.Play(noises, "plug_in", 0.5f, small ? 0.6f : 0.4f);
        }

        private void Drop()
        {
            foreach (ConfigurableJoint joint in stuck.Values)
                if (joint != null) Object.Destroy(joint);
            stuck.Clear();
        }

        public override void Destroy()
        {
            // Lets go of what is held and of the hand hold before the base class tears down the
            // rest.
            Drop();
            if (hold != null) hold.Let();
            base.Destroy();
        }
    }
}
