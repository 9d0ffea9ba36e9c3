// Stand-in for Unity's physics: rigidbodies whose AddForce* changes their velocity, colliders with
// real shapes for OverlapSphereNonAlloc and ClosestPoint. No solver: joints hold the values set on them.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum ForceMode { Force, Impulse, VelocityChange, Acceleration }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ConfigurableJointMotion { Locked, Limited, Free }
    public enum JointProjectionMode { None, PositionAndRotation }

    public class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public Vector3 velocity { get; set; }
        public bool isKinematic { get; set; }
        public int solverIterations { get; set; } = 6;
        public int solverVelocityIterations { get; set; } = 1;
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        /// <summary>
        /// Changes velocity at once, scaling by Time.fixedDeltaTime for Force and Acceleration;
        /// Unity gathers the force and applies it in the next physics step.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            velocity += mode == ForceMode.Impulse ? force / mass
                      : mode == ForceMode.VelocityChange ? force
                      : mode == ForceMode.Acceleration ? force * Time.fixedDeltaTime
                      : force / mass * Time.fixedDeltaTime;
        }

        /// <summary>
        /// Ignores the position, so no torque results; in Unity a force acting off the centre of
        /// mass also turns the body.
        /// </summary>
        public void AddForceAtPosition(Vector3 force, Vector3 at, ForceMode mode = ForceMode.Force) => AddForce(force, mode);
    }

    public class PhysicMaterial : Object { }

    public abstract class Collider : Component
    {
        internal static readonly List<Collider> all = new List<Collider>();
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicMaterial sharedMaterial { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        internal override void Added() => all.Add(this);
        internal override void Removed() { all.Remove(this); base.Removed(); }

        /// <summary>The point of the shape nearest the given one; the point itself where it is inside.</summary>
        public Vector3 ClosestPoint(Vector3 point) => transform.TransformPoint(Nearest(transform.InverseTransformPoint(point)));
        protected abstract Vector3 Nearest(Vector3 local);

        protected static Vector3 OnBall(Vector3 local, Vector3 centre, float radius)
        {
            var d = local - centre;
            return d.magnitude <= radius ? local : centre + d.normalized * radius;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        protected override Vector3 Nearest(Vector3 p) => new Vector3(
            Mathf.Clamp(p.x, center.x - size.x / 2, center.x + size.x / 2),
            Mathf.Clamp(p.y, center.y - size.y / 2, center.y + size.y / 2),
            Mathf.Clamp(p.z, center.z - size.z / 2, center.z + size.z / 2));
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        protected override Vector3 Nearest(Vector3 p) => OnBall(p, center, radius);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>0, 1, 2: along x, y, z.</summary>
        public int direction { get; set; } = 1;
        protected override Vector3 Nearest(Vector3 p)
        {
            var axis = direction == 0 ? Vector3.right : direction == 1 ? Vector3.up : Vector3.forward;
            float half = Math.Max(0f, height / 2 - radius);
            float along = Mathf.Clamp(Vector3.Dot(p - center, axis), -half, half);
            return OnBall(p, center + axis * along, radius);
        }
    }

    public static class Physics
    {
        static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();

        public static int OverlapSphereNonAlloc(Vector3 centre, float radius, Il2CppReferenceArray<Collider> results,
            int layerMask, QueryTriggerInteraction triggers)
        {
            int count = 0;
            foreach (var c in all())
            {
                if (count >= results.Length) break;
                if (!c.enabled || !c.gameObject.activeInHierarchy || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && triggers == QueryTriggerInteraction.Ignore) continue;
                if ((c.ClosestPoint(centre) - centre).magnitude <= radius) results[count++] = c;
            }
            return count;
        }

        static List<Collider> all() => new List<Collider>(Collider.all);

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (ignore) ignored.Add((a, b)); else ignored.Remove((a, b));
        }

        public static bool GetIgnoreCollision(Collider a, Collider b) => ignored.Contains((a, b)) || ignored.Contains((b, a));
    }

    public struct SoftJointLimit { public float limit; }

    public struct JointDrive
    {
        public float positionSpring, positionDamper, maximumForce;
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public float breakForce { get; set; } = float.PositiveInfinity;
        public float breakTorque { get; set; } = float.PositiveInfinity;
        public bool enableCollision { get; set; }
        public Vector3 axis { get; set; } = Vector3.right;
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public float massScale { get; set; } = 1f;
        public float connectedMassScale { get; set; } = 1f;
    }

    public class ConfigurableJoint : Joint
    {
        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularXMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularYMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularZMotion { get; set; } = ConfigurableJointMotion.Free;
        public JointProjectionMode projectionMode { get; set; }
        public float projectionDistance { get; set; } = 0.1f;
        public float projectionAngle { get; set; } = 180f;
        public SoftJointLimit linearLimit { get; set; }
        public JointDrive angularXDrive { get; set; }
        public Vector3 targetAngularVelocity { get; set; }
    }
}
