using System.Collections.Generic;
using BoneLib;
using UnityEngine;

namespace ValvaRel.Tools;

// Keeps chains of configurable joints stable: it sets up joint projection, raises the solver
// iterations of the joined bodies, and sets each joint's mass scales from its bodies' masses
// against the heaviest body in their chain.
public static class JointFirm
{
    private const float MostBoost = 500f; // the largest boost Scale allows (its floor of 0.002)

    // The joints being balanced. Dead ones are dropped every fixed frame, and all of them when the
    // level unloads.
    private static readonly List<Firm> joints = new List<Firm>();
    private static bool hooked;

    private class Firm
    {
        public ConfigurableJoint joint;
        public Rigidbody body;
    }

    // project: set up the joint's projection; without it the projection is left as built
    public static void Add(ConfigurableJoint joint, bool project = true)
    {
        if (joint == null) return;
        if (!hooked)
        {
            hooked = true;
            // drop all joints when a level unloads
            Hooking.OnLevelUnloaded += () => joints.Clear();
        }

        var body = joint.GetComponent<Rigidbody>();
        // A joint without a Rigidbody on its own object is neither tracked nor balanced.
        if (body == null) return;

        // a joint without projection gets distance 0.005 and angle 1; every one is then clamped
        // into a stable range
        if (project)
        {
            // Defaults apply only to a joint that had no projection; an existing one keeps its
            // values and is then clamped. For example, a distance of 0.05 becomes 0.01.
            if (joint.projectionMode == JointProjectionMode.None)
            {
                joint.projectionDistance = 0.005f;
                joint.projectionAngle = 1f;
            }
            joint.projectionMode = JointProjectionMode.PositionAndRotation;
            joint.projectionDistance = Mathf.Clamp(joint.projectionDistance, 0.001f, 0.01f);
            joint.projectionAngle = Mathf.Clamp(joint.projectionAngle, 0.5f, 2f);
        }
        Thorough(body);
        Thorough(joint.connectedBody);

        joints.Add(new Firm { joint = joint, body = body });
        // Every Add rebalances all tracked joints, so a new joint rescales the chain it joins at
        // once.
        Balance();
    }

    // the impulse boost a joint's mass scale gives its own body
    public static float Boost(ConfigurableJoint joint)
        => joint != null && joint.massScale > 0f ? 1f / joint.massScale : 1f;

    // raise a body's solver iterations to at least 30 and its velocity iterations to at least 10
    private static void Thorough(Rigidbody body)
    {
        if (body == null) return;
        if (body.solverIterations < 30) body.solverIterations = 30;
        if (body.solverVelocityIterations < 10) body.solverVelocityIterations = 10;
    }

    // drop joints whose joint or body is gone, then rebalance the rest
    public static void FixedUpdate()
    {
        for (var i = joints.Count - 1; i >= 0; i--)
        {
            var firm = joints[i];
            if (firm.joint == null || firm.body == null) joints.RemoveAt(i);
        }
        // Balance runs every fixed frame, so changes in mass or in kinematic state are picked up.
        if (joints.Count > 0) Balance();
    }

    // a body counts when it exists and is not kinematic
    private static bool Moving(Rigidbody body) => body != null && !body.isKinematic;

    // the groups of bodies joined to each other, and the heaviest mass in each group
    private static readonly Dictionary<int, int> group = new Dictionary<int, int>();
    private static readonly Dictionary<int, float> heaviest = new Dictionary<int, float>();

    private static int Root(int id)
    {
        while (group.TryGetValue(id, out var up) && up != id) id = up;
        return id;
    }

    private static void Join(int a, int b)
    {
        if (!group.ContainsKey(a)) group[a] = a;
        if (!group.ContainsKey(b)) group[b] = b;
        var x = Root(a);
        var y = Root(b);
        if (x != y) group[x] = y;
    }

    private static void Balance()
    {
        group.Clear();
        heaviest.Clear();

        foreach (var firm in joints)
        {
            if (firm.joint == null || !Moving(firm.body)) continue;
            var id = firm.body.GetInstanceID();
            var other = firm.joint.connectedBody;
            // Only a moving connected body joins a group. Kinematic bodies, and joints attached to
            // the world, stay apart so they do not merge unrelated chains.
            if (Moving(other)) Join(id, other.GetInstanceID());
            else if (!group.ContainsKey(id)) group[id] = id; // a body alone in its group
        }

        foreach (var firm in joints)
        {
            if (firm.joint == null || !Moving(firm.body)) continue;
            Weigh(firm.body);
            if (Moving(firm.joint.connectedBody)) Weigh(firm.joint.connectedBody);
        }

        foreach (var firm in joints)
        {
            var joint = firm.joint;
            if (joint == null) continue;

            var other = joint.connectedBody;
            float mass = 1f, connected = 1f;
            // A joint with any non-moving end gets scales of 1 on both sides.
            if (Moving(firm.body) && Moving(other))
            {
                // Every moving body here was weighed above, so its root has an entry.
                var most = heaviest[Root(firm.body.GetInstanceID())];
                mass = Scale(firm.body.mass, most);
                connected = Scale(other.mass, most);
            }

            // only a scale that changed by more than 1% is written
            if (Mathf.Abs(joint.massScale - mass) > mass * 0.01f) joint.massScale = mass;
            if (Mathf.Abs(joint.connectedMassScale - connected) > connected * 0.01f) joint.connectedMassScale = connected;
        }
    }

    // keep the heaviest mass seen in the body's group
    private static void Weigh(Rigidbody body)
    {
        var id = Root(body.GetInstanceID());
        if (!heaviest.TryGetValue(id, out var current) || body.mass > current) heaviest[id] = body.mass;
    }

    // a body lighter than the heaviest in its group gets its share of that mass, floored at 0.002;
    // any other body keeps a scale of 1
    private static float Scale(float mass, float most)
    {
        // The heaviest body and zero or negative masses keep a scale of 1, so no division by zero
        // or sign flip can happen.
        if (mass <= 0f || most <= mass) return 1f;
        // For example, a 2 kg body in a group whose heaviest is 50 kg gets 0.04, a boost of 25.
        // The floor caps the boost at 500 for bodies 500 times lighter or more.
        return Mathf.Max(mass / most, 0.002f);
    }

    // a unit vector perpendicular to the axis, in the plane of the axis and world up (or forward
    // when the axis is close to vertical)
    public static Vector3 Square(Vector3 axis)
    {
        // Near vertical, the axis and world up are almost parallel, so their cross product would
        // be unstable; forward is used instead.
        Vector3 up = Mathf.Abs(Vector3.Dot(axis.normalized, Vector3.up)) < 0.9f ? Vector3.up : Vector3.forward;
        return Vector3.Cross(Vector3.Cross(axis, up), axis).normalized;
    }

    // the twist part of a rotation about an axis, with the swing thrown away; identity when the
    // twist is too small to normalise
    public static Quaternion Twist(Quaternion rotation, Vector3 axis)
    {
        // Keeping only the vector part along the axis, together with w, leaves a rotation about
        // that axis alone once it is normalised.
        var part = Vector3.Project(new Vector3(rotation.x, rotation.y, rotation.z), axis);
        var twist = new Quaternion(part.x, part.y, part.z, rotation.w);
        float length = Mathf.Sqrt(
            twist.x * twist.x + twist.y * twist.y + twist.z * twist.z + twist.w * twist.w);
        // A rotation that is a pure 180-degree swing has no twist, and its length is near 0, so
        // identity is returned.
        return length < 0.0001f
            ? Quaternion.identity
            : new Quaternion(twist.x / length, twist.y / length, twist.z / length, twist.w / length);
    }
}
