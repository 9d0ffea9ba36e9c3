// The game's part, played on the stand-ins in stubs/: the player and its rig, the game's own stock
// crates, the loader loading the mod, the start-up hooks, menu presses and frames.
using System;
using System.Globalization;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using UnityEngine;

public static class Host
{
    static bool booted;

    /// <summary>Builds the player, stocks the game's crates and loads the mod, once.</summary>
    public static void Boot()
    {
        if (booted) return;
        booted = true;
        Player.Head = new GameObject("Head").transform;
        Player.Head.position = new Vector3(0f, 1.6f, 0f);
        var rig = new GameObject("Rig");
        rig.AddComponent<RigManager>();
        Player.LeftHand = Hand(rig, "LeftHand", -0.25f);
        Player.RightHand = Hand(rig, "RightHand", 0.25f);
        AssetWarehouse.Instance.AddCrate(new SpawnableCrate { Barcode = "Stock.Spawnable.SmallBlock", Title = "Small Block" });
        Melons.Load(typeof(ValvaRel.Power.ElectricityMod).Assembly);
    }

    static Hand Hand(GameObject rig, string name, float x)
    {
        var body = new GameObject(name);
        body.transform.SetParent(rig.transform, false);
        body.transform.localPosition = new Vector3(x, 1.1f, 0.2f);
        var hand = body.AddComponent<Hand>();
        hand.rb = body.AddComponent<Rigidbody>();
        hand.rb.isKinematic = true;
        body.AddComponent<SphereCollider>().radius = 0.04f;
        hand.Controller = new BaseController();
        var palm = new GameObject(name + "Palm");
        palm.transform.SetParent(body.transform, false);
        hand.palmPositionTransform = palm.transform;
        return hand;
    }

    /// <summary>The game's start-up hook: its crate store has loaded.</summary>
    public static void Ready() => AssetWarehouse.MarkReady();

    /// <summary>Presses a menu entry by its path; "path=value" sets a toggle or a number.</summary>
    public static void Press(string entry)
    {
        var parts = entry.Split('=');
        switch (Page.Root.Find(parts[0]))
        {
            case FunctionElement function: function.Press(); break;
            case BoolElement toggle: toggle.Set(parts.Length > 1 ? bool.Parse(parts[1]) : !toggle.Value); break;
            case FloatElement number when parts.Length > 1:
                number.Set(float.Parse(parts[1], CultureInfo.InvariantCulture)); break;
            default: Console.WriteLine("No menu entry " + entry); break;
        }
    }

    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++) Melons.Frame();
    }
}
