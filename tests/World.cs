/*
 * Shared base for the test classes. A static constructor boots the game once, presses a spawn
 * before the crate store is ready to record what happens, then marks it ready. Each test
 * instance's constructor clears items and test bodies, resets both hands and puts the settings
 * tests change back to their defaults. The helpers then drive the menu, the hands and frames the
 * way a player would. Tests run one at a time because this state is static and shared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BoneLib;
using Il2CppSLZ.Marrow;
using UnityEngine;
using ValvaRel;
using ValvaRel.Power;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The game as the example plays it, booted once; each test starts from an empty level.
public abstract class World
{
    /// <summary>
    /// Console output from the spawn pressed before Host.Ready.
    /// </summary>
    public static readonly string BeforeReady;
    /// <summary>
    /// How many items existed right after that early spawn.
    /// </summary>
    public static readonly int BuiltBeforeReady;
    /// <summary>
    /// Static so that bodies made by one test are destroyed by the next test's constructor.
    /// </summary>
    static readonly List<GameObject> things = new List<GameObject>();

    static World()
    {
        Host.Boot();
        // Must come between Boot and Ready to test the refusal.
        BeforeReady = Log(() => Host.Press("Electricity/Spawn/Power Strip"));
        BuiltBeforeReady = PowerManager.Items.Count;
        Host.Ready();
    }

    protected World()
    {
        // Clears the items before destroying plain test bodies they might still hold.
        Host.Press("Electricity/Remove all electricity items");
        foreach (var thing in things) UnityEngine.Object.Destroy(thing);
        things.Clear();
        foreach (var hand in new[] { Player.LeftHand, Player.RightHand })
        {
            hand.m_CurrentAttachedGO = null;
            hand.Controller._primaryAxis = 0f;
            hand.Controller.bButton = false;
            hand.rb.velocity = Vector3.zero;
            hand.palmPositionTransform.localPosition = Vector3.zero;
        }
        // Defaults every test relies on; the magnet and cord tests assume metal only and a 6 m
        // longest cord.
        Cable.Longest = 6f;
        Electromagnet.MetalOnly = true;
        PowerManager.EachDifferent = true;
        Plug.PropBarcode = "Stock.Spawnable.SmallBlock";
    }

    public static string Log(Action act)
    {
        var was = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        // The finally puts Console.Out back even when the action throws, so later output is not
        // lost.
        try { act(); } finally { Console.SetOut(was); }
        return log.ToString();
    }

    /// <summary>Spawns a kind through the menu, where it is put.</summary>
    public static T Spawn<T>(string kind, Vector3 at) where T : PowerItem
    {
        Host.Press("Electricity/Spawn/" + kind);
        // Relies on the newest item being last in Items; the cast throws if the kind is not a T.
        var item = (T)PowerManager.Items.Last();
        item.body.position = at;
        return item;
    }

    /// <summary>A plain body with a box collider, made of the named material.</summary>
    public static Rigidbody Thing(Vector3 at, string material = null, float size = 0.1f)
    {
        var thing = new GameObject("Thing");
        things.Add(thing);
        thing.transform.position = at;
        var box = thing.AddComponent<BoxCollider>();
        box.size = Vector3.one * size;
        // Only the material's name is set; the magnet tests judge metal by it.
        if (material != null) box.sharedMaterial = new PhysicMaterial { name = material };
        return thing.AddComponent<Rigidbody>();
    }

    public static Hand Left => Player.LeftHand;
    public static Hand Right => Player.RightHand;

    public static void Trigger(Hand hand, GameObject held)
    {
        // One frame with the trigger fully pressed, then one with it released: a single pull.
        hand.m_CurrentAttachedGO = held;
        hand.Controller._primaryAxis = 1f;
        Host.Frames(1);
        hand.Controller._primaryAxis = 0f;
        Host.Frames(1);
    }

    public static void B(Hand hand, GameObject held)
    {
        // Same press-and-release shape as Trigger, for the B button.
        hand.m_CurrentAttachedGO = held;
        hand.Controller.bButton = true;
        Host.Frames(1);
        hand.Controller.bButton = false;
        Host.Frames(1);
    }

    /// <summary>Takes the plug to the socket and pulls the trigger on it, then lets go.</summary>
    public static void PlugInto(Plug plug, Socket socket)
    {
        plug.body.position = socket.Face;
        Trigger(Left, plug.body.gameObject);
        // Lets go so the left hand does not keep holding the plug in the next step.
        Left.m_CurrentAttachedGO = null;
    }

    /// <summary>A running generator far off, with the item plugged into it.</summary>
    public static Generator Feed(PowerItem item)
    {
        // Placed far from the other test items.
        var generator = Spawn<Generator>("Generator", new Vector3(40f, 0f, 40f));
        // Control 0 switches the generator on before the item is plugged in.
        ScriptBus.Find(generator.body).Write(0, 1f);
        PlugInto(item.feed, generator.sockets[0]);
        return generator;
    }

    /// <summary>
    /// Returns the first component of T under the item's body that matches the filter, or the first
    /// of any when none is given; First throws if there is none.
    /// </summary>
    public static T Part<T>(PowerItem item, Func<T, bool> which = null) where T : class =>
        item.body.GetComponentsInChildren<T>().First(p => which == null || which(p));
}
