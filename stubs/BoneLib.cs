// Stand-in for BoneLib: the player (set by whoever plays the host), the level hooks, spawning a
// crate as a plain prop, notices, and the menu with pages whose elements the host finds and presses.
using System;
using System.Collections.Generic;
using UnityEngine;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;

namespace BoneLib
{
    public static class Player
    {
        public static Transform Head { get; set; }
        public static Hand LeftHand { get; set; }
        public static Hand RightHand { get; set; }
    }

    public static class Hooking
    {
        public static event Action OnLevelUnloaded;
        /// <summary>The host's hook: the level has unloaded.</summary>
        public static void LevelUnloaded() => OnLevelUnloaded?.Invoke();
    }

    public static class HelperMethods
    {
        /// <summary>
        /// Spawns the crate's prop, a plain one (a body, one renderer with a material, one collider),
        /// and reports it to the pool's listeners and the caller. A barcode the store lacks spawns nothing.
        /// </summary>
        public static void SpawnCrate(string barcode, Vector3 position, Quaternion rotation, Action<GameObject> spawned = null)
        {
            if (!AssetWarehouse.Instance.TryGetCrate(barcode, out var crate)) return;
            var prop = new GameObject(crate.Title);
            prop.transform.position = position;
            prop.transform.rotation = rotation;
            prop.AddComponent<Rigidbody>();
            prop.AddComponent<MeshFilter>().sharedMesh = new Mesh();
            prop.AddComponent<MeshRenderer>().sharedMaterial = new Material { name = crate.Title };
            prop.AddComponent<BoxCollider>().size = Vector3.one * 0.1f;
            var poolee = prop.AddComponent<Poolee>();
            poolee.SpawnableCrate = crate;
            poolee.Spawned();
            spawned?.Invoke(prop);
        }
    }
}

namespace BoneLib.Notifications
{
    public class Notification
    {
        public string Title, Message;
        public float PopupLength = 2f;
    }

    public static class Notifier
    {
        /// <summary>
        /// The stub only writes the title and message to the console and ignores PopupLength,
        /// whereas BoneLib shows the notice to the player as an in-game popup.
        /// </summary>
        public static void Send(Notification notice) => Console.WriteLine($"[Notice] {notice.Title}: {notice.Message}");
    }
}

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        public string ElementName;
        public Color ElementColor;
    }

    public class FunctionElement : Element
    {
        internal Action action;
        public void Press() => action();
    }

    public class BoolElement : Element
    {
        internal Action<bool> changed;
        public bool Value { get; private set; }
        internal BoolElement(bool value) { Value = value; }
        public void Set(bool value) { Value = value; changed(value); }
    }

    public class FloatElement : Element
    {
        internal Action<float> changed;
        public float Value { get; private set; }
        public readonly float Increment, Min, Max;
        internal FloatElement(float value, float increment, float min, float max) { Value = value; Increment = increment; Min = min; Max = max; }
        public void Set(float value) { Value = Mathf.Clamp(value, Min, Max); changed(Value); }
    }

    public class PageLinkElement : Element
    {
        public Page Page;
    }

    public class Page
    {
        public static Page Root { get; } = new Page("Root", Color.white);
        public readonly string Name;
        public readonly Color Color;
        public readonly List<Element> Elements = new List<Element>();

        Page(string name, Color color) { Name = name; Color = color; }

        T Add<T>(T element, string name, Color color) where T : Element
        {
            element.ElementName = name;
            element.ElementColor = color;
            Elements.Add(element);
            return element;
        }

        public Page CreatePage(string name, Color color) =>
            Add(new PageLinkElement { Page = new Page(name, color) }, name, color).Page;

        public FunctionElement CreateFunction(string name, Color color, Action action) =>
            Add(new FunctionElement { action = action }, name, color);

        public BoolElement CreateBool(string name, Color color, bool value, Action<bool> changed) =>
            Add(new BoolElement(value) { changed = changed }, name, color);

        public FloatElement CreateFloat(string name, Color color, float value, float increment, float min, float max,
            Action<float> changed) =>
            Add(new FloatElement(value, increment, min, max) { changed = changed }, name, color);

        /// <summary>The element at a path of names below this page, such as "Electricity/Spawn/Lamp"; null where none.</summary>
        public Element Find(string path)
        {
            foreach (var element in Elements)
            {
                if (path == element.ElementName) return element;
                if (element is PageLinkElement link && path.StartsWith(element.ElementName + "/")
                    && link.Page.Find(path.Substring(element.ElementName.Length + 1)) is Element found) return found;
            }
            return null;
        }
    }
}
