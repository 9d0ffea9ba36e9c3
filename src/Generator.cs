using System.Collections.Generic;
using MelonLoader;
using UnityEngine;

namespace ValvaRel.Power;

// A petrol generator: a pull on its starter cord at HardPull or faster starts it, a slower pull
// starts it on the second try; touching its red button stops it. Running, every socket is live.
public class Generator : PowerItem
{
    private const float Mass = 45f;
    /// <summary>Slower than this along the cord is no pull at all (m/s).</summary>
    private const float SlowPull = 0.5f;
    private static readonly Vector3 StarterAt = new Vector3(0.27f, 0.3f, 0f);
    private static readonly Vector3 StarterOut = Vector3.right;
    private static readonly Vector3 ButtonAt = new Vector3(0.2f, 0.36f, 0.19f);

    public static float HardPull = 3f; // m/s

    private readonly GameObject starter;
    private readonly AudioSource sound, engine;
    private bool pulling;
    private int tries;

    public bool Running { get; private set; }

    public Generator(GameObject prop, Rigidbody body) : base("Generator", prop, body, Mass, 1f)
    {
        Box(new Vector3(0f, 0.2f, 0f), new Vector3(0.5f, 0.4f, 0.36f));
        var bar = Capsule(new Vector3(0f, 0.46f, 0f), 0.016f, 0.44f, 0);
        shell.RecalculateMass();
        Handle(new Vector3(0f, 0.46f, 0f), Vector3.right, Vector3.up, 0.016f, 0.18f, bar);
        HandlesDone();
        if (Model(frame, "generator", ElectricAssets.Lit(shell.template, "generator")) == null)
            MelonLogger.Warning("Generator model is missing (packed in the mod: electric/generator.mesh)");

        AddSocket(new Vector3(-0.08f, 0.3f, 0.181f), Vector3.forward, Vector3.up);
        AddSocket(new Vector3(0.02f, 0.3f, 0.181f), Vector3.forward, Vector3.up);

        // the starter cord's grip; where no handle can be made the hand takes the grip itself
        var grip = Sphere(StarterAt, 0.02f);
        starter = Handles.Fixed(body, frame, StarterAt, StarterOut, Vector3.up, 0.015f, 0.03f,
            new List<Collider> { grip });
        if (starter == null) starter = grip.gameObject;

        sound = ElectricAssets.Source(body.gameObject);
        engine = ElectricAssets.Source(body.gameObject, 1f, 25f);
        engine.clip = ElectricAssets.Clip("generator_run");
        engine.loop = true;
    }

    public override float Level(int depth) => Running ? 1f : 0f;

    protected override void Controls(List<ScriptControl> list)
    {
        list.Add(Control("Running", () => Of(Running), value =>
        {
            if (value > 0.5f) Start();
            else Stop();
        }));
        list.Add(Control("Power", () => Level(0), null));
    }

    public override void Tick(float dt)
    {
        // how fast the hand on the starter pulls it away from the generator
        float speed = 0f;
        foreach (var hand in new[] { BoneLib.Player.LeftHand, BoneLib.Player.RightHand })
            if (hand != null && hand.rb != null && hand.m_CurrentAttachedGO == starter)
                speed = Vector3.Dot(hand.rb.velocity - body.velocity, frame.TransformDirection(StarterOut));

        if (!Running && speed > SlowPull)
        {
            pulling = true;
            if (speed >= HardPull) Start();
        }
        else if (pulling && speed <= SlowPull)
        {
            // a pull that never got hard enough counts as a try
            pulling = false;
            if (!Running && ++tries >= 2) Start();
        }

        if (Running && Touched(frame.TransformPoint(ButtonAt), 0.025f)) Stop();
    }

    private void Start()
    {
        pulling = false;
        tries = 0;
        if (Running) return;
        Running = true;
        ElectricAssets.Play(sound, "generator_start", 0.8f);
        if (engine.clip != null) engine.Play();
    }

    public void Stop()
    {
        tries = 0;
        if (!Running) return;
        Running = false;
        engine.Stop();
        ElectricAssets.Play(sound, "switch", 0.7f);
    }
}
