// Stand-in for MelonLoader: the mod base class, its info attribute, the console logger, the Mods
// folder, and the calls a loader makes (load, then each frame's fixed and plain updates).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type; Name = name; Version = version; Author = author;
        }
    }

    public abstract class MelonMod
    {
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
    }

    public static class MelonLogger
    {
        public static void Msg(string text) => Console.WriteLine(text);
        public static void Warning(string text) => Console.WriteLine("[WARNING] " + text);
        public static void Error(string text) => Console.WriteLine("[ERROR] " + text);
    }

    /// <summary>What the loader does with a mod: loads it, then runs the game's frames through it.</summary>
    public static class Melons
    {
        static readonly List<MelonMod> loaded = new List<MelonMod>();
        static float owed;

        public static MelonMod Load(Assembly assembly)
        {
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            Console.WriteLine($"Loading {info.Name} v{info.Version} by {info.Author}");
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            loaded.Add(mod);
            mod.OnInitializeMelon();
            return mod;
        }

        /// <summary>One frame: the physics steps that fall due, then the update.</summary>
        public static void Frame()
        {
            Time.time += Time.deltaTime;
            for (owed += Time.deltaTime; owed >= Time.fixedDeltaTime; owed -= Time.fixedDeltaTime)
                foreach (var mod in loaded) mod.OnFixedUpdate();
            foreach (var mod in loaded) mod.OnUpdate();
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        public static string ModsDirectory => Path.Combine(AppContext.BaseDirectory, "Mods");
    }
}
