using System.Collections.Generic;
using UnityEngine;

namespace ValvaRel.Power;

// The cord from an item to its plug: it pays out as the plug is pulled away, never past Longest,
// and is drawn along its length, sagging by its slack.
public class Cable
{
    private const int Points = 12;
    private static float longest = 6f;
    /// <summary>The cables of the level, each held to Longest.</summary>
    private static readonly List<Cable> all = new List<Cable>();

    /// <summary>The longest a cord pulls out, in metres.</summary>
    public static float Longest
    {
        get => longest;
        set
        {
            longest = value;
            foreach (var cable in all) cable.Hold();
        }
    }

    private readonly Transform ownerFrame, plugFrame;
    private readonly Vector3 from, tail;
    private readonly LineRenderer line;
    private readonly ConfigurableJoint joint;

    /// <summary>How much cord is out.</summary>
    public float Length { get; private set; }

    public Cable(Rigidbody ownerBody, Transform ownerFrame, Vector3 from, Rigidbody plugBody, Transform plugFrame,
        Vector3 tail, Material material)
    {
        this.ownerFrame = ownerFrame;
        this.plugFrame = plugFrame;
        this.from = from;
        this.tail = tail;
        var drawn = new GameObject("ValneLioCable") { layer = ownerFrame.gameObject.layer };
        drawn.transform.SetParent(ownerFrame, false);
        line = drawn.AddComponent<LineRenderer>();
        line.sharedMaterial = material;
        line.startWidth = line.endWidth = 0.008f;
        line.positionCount = Points;
        joint = plugBody.gameObject.AddComponent<ConfigurableJoint>();
        joint.connectedBody = ownerBody;
        joint.autoConfigureConnectedAnchor = false;
        joint.anchor = plugBody.transform.InverseTransformPoint(End);
        joint.connectedAnchor = ownerBody.transform.InverseTransformPoint(Start);
        joint.xMotion = joint.yMotion = joint.zMotion = ConfigurableJointMotion.Limited;
        Length = Mathf.Min(Span, longest);
        all.Add(this);
        Hold();
        Draw();
    }

    private Vector3 Start => ownerFrame.TransformPoint(from);
    private Vector3 End => plugFrame.TransformPoint(tail);
    /// <summary>The straight distance between its ends.</summary>
    public float Span => (End - Start).magnitude;

    private void Hold() => joint.linearLimit = new SoftJointLimit { limit = longest };

    public void Tick()
    {
        if (line == null || plugFrame == null) return;
        Length = Mathf.Min(Mathf.Max(Length, Span), longest);
        Draw();
    }

    /// <summary>Takes in the slack.</summary>
    public void Tidy()
    {
        Length = Mathf.Min(Span, longest);
        Draw();
    }

    private void Draw()
    {
        Vector3 start = Start, end = End;
        float sag = Mathf.Max(0f, Length - Span) * 0.5f;
        for (int i = 0; i < Points; i++)
        {
            float t = i / (Points - 1f);
            line.SetPosition(i, Vector3.Lerp(start, end, t) + Vector3.down * (sag * 4f * t * (1f - t)));
        }
    }

    /// <summary>Forgets the level's cables, which go with it.</summary>
    public static void ForgetLevel() => all.Clear();

    public void Destroy()
    {
        all.Remove(this);
        if (line != null) Object.Destroy(line.gameObject);
        if (joint != null) Object.Destroy(joint);
    }
}
