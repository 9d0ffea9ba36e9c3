using System;
using System.Collections.Generic;
using BoneLib;
using UnityEngine;
using Hand = Il2CppSLZ.Marrow.Hand;

namespace ValvaRel;

// The old grip, for an item with no handle: while a hand grips the body it is held in that hand,
// a depth from the palm (0) to the fingertips (1), its tip turned up by a tilt.
public class HandHold
{
    /// <summary>Menu settings for plugs held this way.</summary>
    public static float PlugDepth = 0.5f;
    public static float PlugTilt = 15f;
    /// <summary>From the palm to the fingertips, along the palm's forward.</summary>
    private const float Fingers = 0.09f;

    private readonly Rigidbody body;
    private readonly Transform frame;
    private readonly Vector3 at;
    private readonly List<Collider> colliders;
    private readonly Func<float> depth, tilt;
    private Hand holding;

    /// <summary>The hand gripping the body, or null.</summary>
    public static Hand HandOn(Rigidbody body)
    {
        if (body == null) return null;
        foreach (var hand in new[] { Player.LeftHand, Player.RightHand })
        {
            var held = hand != null ? hand.m_CurrentAttachedGO : null;
            if (held != null && held.GetComponentInParent<Rigidbody>() == body) return hand;
        }
        return null;
    }

    public HandHold(Rigidbody body, Transform frame, Vector3 at, List<Collider> colliders, Func<float> depth,
        Func<float> tilt)
    {
        this.body = body;
        this.frame = frame;
        this.at = at;
        this.colliders = colliders;
        this.depth = depth;
        this.tilt = tilt;
    }

    public void Tick(float dt)
    {
        var hand = HandOn(body);
        if (hand != holding)
        {
            Let();
            holding = hand;
            Ignore(true);
        }
        if (hand == null || hand.palmPositionTransform == null) return;
        var palm = hand.palmPositionTransform;
        // The frame's point goes to the held spot, its forward along the fingers, tipped up.
        Quaternion want = palm.rotation * Quaternion.Euler(-tilt(), 0f, 0f);
        Quaternion turn = Quaternion.Inverse(body.rotation) * frame.rotation;
        Vector3 local = body.transform.InverseTransformPoint(frame.TransformPoint(at));
        body.rotation = want * Quaternion.Inverse(turn);
        body.position = palm.position + palm.forward * (Mathf.Clamp01(depth()) * Fingers) - body.rotation * local;
        body.velocity = hand.rb != null ? hand.rb.velocity : Vector3.zero;
    }

    /// <summary>Lets go: the hand collides with the item again.</summary>
    public void Let()
    {
        Ignore(false);
        holding = null;
    }

    private void Ignore(bool ignore)
    {
        if (holding == null || holding.rb == null) return;
        foreach (var own in holding.rb.GetComponentsInChildren<Collider>())
            foreach (var collider in colliders)
                if (collider != null) Physics.IgnoreCollision(collider, own, ignore);
    }
}
