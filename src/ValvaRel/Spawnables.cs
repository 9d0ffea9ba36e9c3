using System;
using System.Collections.Generic;
using BoneLib.Notifications;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace ValvaRel;

// The mod's spawnable kinds: each is registered with the game as a crate once the game's crate
// store is ready, and built into the prop whenever one of its crates spawns.
public static class Spawnables
{
    private const string Prefix = "ValvaRel.Electricity.Spawnable.";
    private static readonly Dictionary<string, Action<GameObject, Rigidbody>> builds =
        new Dictionary<string, Action<GameObject, Rigidbody>>();
    private static bool listening;

    public static void Add(string title, string description, Action<GameObject, Rigidbody> build,
        Action<string> barcodeReady, Func<Mesh> preview)
    {
        string barcode = Prefix + title.Replace(" ", "");
        builds[barcode] = build;
        if (!listening)
        {
            listening = true;
            Poolee.OnSpawned += Spawned;
        }
        AssetWarehouse.OnReady(() =>
        {
            AssetWarehouse.Instance.AddCrate(new SpawnableCrate
            {
                Barcode = barcode, Title = title, Description = description, PreviewMesh = preview?.Invoke()
            });
            barcodeReady(barcode);
        });
    }

    private static void Spawned(Poolee poolee)
    {
        var crate = poolee.SpawnableCrate;
        if (crate == null || !builds.TryGetValue(crate.Barcode, out var build)) return;
        build(poolee.gameObject, poolee.GetComponent<Rigidbody>());
    }

    /// <summary>A notice to the player.</summary>
    public static void Notify(string text) =>
        Notifier.Send(new Notification { Title = "Electricity", Message = text, PopupLength = 3f });
}
