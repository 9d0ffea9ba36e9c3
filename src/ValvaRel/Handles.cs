using System.Collections.Generic;
using UnityEngine;

namespace ValvaRel;

// Grips the hand takes an item by: each goes around a solid collider on the item's frame, either
// sliding along its axis or in one place.
public static class Handles
{
    /// <summary>What a grip is: its axis and half length on the frame, and how the hand takes it.</summary>
    public class Handle : MonoBehaviour
    {
        public Vector3 axis, across;
        public float radius, half;
        public bool sliding, aligned, forcePull;
        public Collider solid;
    }

    public static GameObject Sliding(Rigidbody body, Transform frame, Vector3 centre, Vector3 axis, Vector3 across,
        float radius, float half, List<Collider> parts, bool forcePull = true) =>
        Make(body, frame, centre, axis, across, radius, half, parts, true, false, forcePull);

    /// <summary>aligned: the hand turns to the grip's axis as it takes it.</summary>
    public static GameObject Fixed(Rigidbody body, Transform frame, Vector3 centre, Vector3 axis, Vector3 across,
        float radius, float half, List<Collider> parts, bool aligned = true, bool forcePull = true) =>
        Make(body, frame, centre, axis, across, radius, half, parts, false, aligned, forcePull);

    /// <summary>Null where no grip can be made: no body or frame, or no live solid collider of the body to go around.</summary>
    private static GameObject Make(Rigidbody body, Transform frame, Vector3 centre, Vector3 axis, Vector3 across,
        float radius, float half, List<Collider> parts, bool sliding, bool aligned, bool forcePull)
    {
        if (body == null || frame == null || radius <= 0f) return null;
        var solid = parts.Find(c => c != null && c.enabled && !c.isTrigger && c.attachedRigidbody == body);
        if (solid == null) return null;
        var grip = new GameObject(sliding ? "ValneLioSlidingHandle" : "ValneLioHandle") { layer = frame.gameObject.layer };
        grip.transform.SetParent(frame, false);
        grip.transform.localPosition = centre;
        grip.transform.localRotation = Quaternion.LookRotation(axis, across);
        var reach = grip.AddComponent<CapsuleCollider>();
        reach.isTrigger = true;
        reach.direction = 2;
        reach.radius = radius;
        reach.height = 2f * (half + radius);
        var handle = grip.AddComponent<Handle>();
        handle.axis = axis;
        handle.across = across;
        handle.radius = radius;
        handle.half = half;
        handle.sliding = sliding;
        handle.aligned = aligned;
        handle.forcePull = forcePull;
        handle.solid = solid;
        return grip;
    }
}
