// Stand-in for Il2CppInterop's arrays and the game's own types (hands, rig, surfaces, crates, pool):
// only the members the mod calls, holding what the host sets on them.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppReferenceArray<T> where T : class
    {
        readonly T[] items;
        public Il2CppReferenceArray(long size) { items = new T[size]; }
        public int Length => items.Length;
        public T this[int i] { get => items[i]; set => items[i] = value; }
    }
}

namespace Il2CppSLZ.Data
{
    public class SurfaceData : UnityEngine.Object
    {
        public PhysicMaterial physicMaterial;
    }
}

namespace Il2CppSLZ.Marrow
{
    /// <summary>A VR controller: its trigger axis and B button, set by whoever plays the host.</summary>
    public class BaseController
    {
        public float _primaryAxis;
        public bool bButton;
        public bool GetBButton() => bButton;
    }

    /// <summary>A player's hand: its controller, body, palm and the object it grips.</summary>
    public class Hand : MonoBehaviour
    {
        public BaseController Controller;
        public Rigidbody rb;
        public Transform palmPositionTransform;
        public GameObject m_CurrentAttachedGO;
    }

    public class RigManager : MonoBehaviour { }

    public class ImpactProperties : MonoBehaviour
    {
        public Il2CppSLZ.Data.SurfaceData surfaceData, _cachedSurfaceData;
    }
}

namespace Il2CppSLZ.Marrow.Warehouse
{
    public class SpawnableCrate
    {
        public string Barcode, Title, Description;
        public Mesh PreviewMesh;
    }

    /// <summary>The game's crate store: ready once the host says so, then it takes and finds crates.</summary>
    public class AssetWarehouse
    {
        static readonly List<Action> waiting = new List<Action>();
        readonly Dictionary<string, SpawnableCrate> crates = new Dictionary<string, SpawnableCrate>();
        public static readonly AssetWarehouse Instance = new AssetWarehouse();
        public static bool ready { get; private set; }

        public static void OnReady(Action then)
        {
            if (ready) then();
            else waiting.Add(then);
        }

        /// <summary>The host's start-up hook: the store has loaded.</summary>
        public static void MarkReady()
        {
            ready = true;
            foreach (var then in waiting.ToArray()) then();
            waiting.Clear();
        }

        public void AddCrate(SpawnableCrate crate) => crates[crate.Barcode] = crate;
        public bool TryGetCrate(string barcode, out SpawnableCrate crate) => crates.TryGetValue(barcode, out crate);
    }
}

namespace Il2CppSLZ.Marrow.Pool
{
    /// <summary>What the game's pool puts on a spawned prop.</summary>
    public class Poolee : MonoBehaviour
    {
        public Il2CppSLZ.Marrow.Warehouse.SpawnableCrate SpawnableCrate;
        public static event Action<Poolee> OnSpawned;
        internal void Spawned() => OnSpawned?.Invoke(this);
        public void Despawn() => gameObject.SetActive(false);
    }
}
