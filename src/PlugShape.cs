using UnityEngine;

namespace ValvaRel.Power;

public enum SocketKind { Power, Signal }

// The two plugs: a mains plug and a signal connector. In the plug's frame the tip is at the
// origin and goes in along forward; the cord leaves from the tail, behind it.
public sealed class PlugShape
{
    public SocketKind kind;
    public float mass, gripScale, gripRadius, gripHalf;
    public Vector3 gripAt, tail, tailOut;
    public (Vector3 center, Vector3 size)[] boxes;
    public string model;

    public static readonly PlugShape Power = new PlugShape
    {
        kind = SocketKind.Power, mass = 0.12f, gripScale = 0.8f,
        gripAt = new Vector3(0f, 0f, -0.032f), gripRadius = 0.017f, gripHalf = 0.018f,
        boxes = new[] { (new Vector3(0f, 0f, -0.03f), new Vector3(0.036f, 0.03f, 0.05f)) },
        tail = new Vector3(0f, 0f, -0.058f), tailOut = Vector3.back, model = "plug",
    };

    public static readonly PlugShape Signal = new PlugShape
    {
        kind = SocketKind.Signal, mass = 0.05f, gripScale = 0.6f,
        gripAt = new Vector3(0f, 0f, -0.02f), gripRadius = 0.01f, gripHalf = 0.012f,
        boxes = new[] { (new Vector3(0f, 0f, -0.018f), new Vector3(0.018f, 0.014f, 0.034f)) },
        tail = new Vector3(0f, 0f, -0.036f), tailOut = Vector3.back, model = "connector",
    };
}
