using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValvaRel;

// Where items offer their controls to scripts: a script finds an item's controls by its body, then
// reads or writes them by index.
public static class ScriptBus
{
    public sealed class Offered
    {
        public readonly string[] names;
        public readonly bool[] writable;
        private readonly Func<int, float> read;
        private readonly Action<int, float> write;

        internal Offered(string[] names, bool[] writable, Func<int, float> read, Action<int, float> write)
        {
            this.names = names;
            this.writable = writable;
            this.read = read;
            this.write = write;
        }

        public float Read(int index) => read(index);
        public void Write(int index, float value) => write(index, value);
    }

    private static readonly Dictionary<Rigidbody, Offered> offered = new Dictionary<Rigidbody, Offered>();

    public static void Offer(Rigidbody body, string[] names, bool[] writable, Func<int, float> read,
        Action<int, float> write) => offered[body] = new Offered(names, writable, read, write);

    public static void Withdraw(Rigidbody body) => offered.Remove(body);

    /// <summary>The controls offered for the body, or null.</summary>
    public static Offered Find(Rigidbody body) => body != null && offered.TryGetValue(body, out var found) ? found : null;
}
