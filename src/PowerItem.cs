using System;
using System.Collections.Generic;
using MelonLoader;
using BoneLib;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Hand = Il2CppSLZ.Marrow.Hand;

namespace ValvaRel.Power
{
    /// <summary>
    /// One electrical prop and the ValneLio parts built into it: its colliders, sockets,
    /// ports and the plugs on its cords.
    /// </summary>
    public abstract class PowerItem
    {
        public readonly string kind;
        public readonly Rigidbody body;
        public readonly PropShell shell;
        /// <summary>What this item gets its power from: the plug on its cord, or nothing.</summary>
        public Plug feed;
        /// <summary>The transform the item's parts are built under.</summary>
        public Transform frame { get; protected set; }
        /// <summary>Its cord's colour, an index into ElectricAssets.Colours.</summary>
        public int Colour { get; private set; }
        /// <summary>Repaints the cord and every tinted material in the given colour.</summary>
        public void Paint(int colour)
        {
            // Wraps any int into the palette, negatives too: with six colours, -1 gives 5 and 7
            // gives 1.
            Colour = ((colour % ElectricAssets.Colours.Length) + ElectricAssets.Colours.Length)
                   % ElectricAssets.Colours.Length;
            PropShell.SetColor(cordMaterial, ElectricAssets.Colours[Colour].Colour);
            foreach (var material in tinted)
                ElectricAssets.Repaint(material, Colour);
        }
        public void NextColour()
        {
            Paint(Colour + 1);
        }
        /// <summary>A material in the item's colour, repainted along with it.</summary>
        public Material Tinted()
        {
            // Only non-null materials are kept, so Paint never repaints a missing one.
            Material material = ElectricAssets.PaletteMaterial(shell.template, Colour);
            if (material != null) tinted.Add(material);
            return material;
        }
        protected readonly int layer;
        protected Material cordMaterial;
        /// <summary>Materials repainted with the item's colour.</summary>
        protected readonly List<Material> tinted = new List<Material>();
        public readonly List<Socket> sockets = new List<Socket>();
        public readonly List<Collider> colliders = new List<Collider>();
        /// <summary>Cords leading back towards the things they plug into.</summary>
        public readonly List<Plug> plugs = new List<Plug>();
        protected bool forcePull = true;

        protected PowerItem(string kind, GameObject prop, Rigidbody body, float mass,
            float gripScale = 1f, bool surfaceGrips = true)
        {
            this.kind = kind;
            this.body = body;
            shell = new PropShell(prop, body, gripScale, mass, "ValneLio" + kind.Replace(" ", ""));
            shell.SurfaceGrips = surfaceGrips;
            frame = shell.parts;
            layer = shell.layer;
            // A new prop's cord takes the colour chosen for new cords.
            Colour = PowerManager.ColourForNew();
            cordMaterial = ElectricAssets.CordMaterial(shell.template, ElectricAssets.Colours[Colour].Colour);
        }

        /// <summary>
        /// The item's values offered to a script as named controls, each with a getter and an
        /// optional setter. Empty means the item offers nothing.
        /// </summary>
        protected virtual void Controls(List<ScriptControl> list) { }
        protected static ScriptControl Control(string name, Func<float> get, Action<float> set = null)
            => new ScriptControl { name = name, get = get, set = set };
        /// <summary>
        /// Scripts see flags as 1 or 0.
        /// </summary>
        protected static float Of(bool value) => value ? 1 : 0;

        /// <summary>
        /// Offers <see cref="Controls"/> to a script; each control's index is its position in
        /// the list.
        /// </summary>
        public void OfferControls()
        {
            var controls = new List<ScriptControl>();
            Controls(controls);
            // Items with no controls are never offered to the script bus.
            if (controls.Count == 0) return;
            var names = new string[controls.Count];
            var writable = new bool[controls.Count];
            for (int i = 0; i < controls.Count; i++)
            {
                names[i] = controls[i].name;
                writable[i] = controls[i].set != null;
            }
            ScriptBus.Offer(body, names, writable,
                index => index >= 0 && index < controls.Count && IsAlive
                    ? controls[index].get() : 0f,
                (index, value) =>
                {
                    // Writes out of range, to a dead item or to a read-only control are dropped.
                    if (index >= 0 && index < controls.Count && IsAlive)
                        controls[index].set?.Invoke(value);
                });
        }

        protected sealed class ScriptControl
        {
            public string name;
            public Func<float> get;
            public Action<float> set;
        }

        public virtual bool IsAlive
        {
            get
            {
                // An item is dead when its prop is gone or inactive, or when any of its plugs is.
                if (body == null || !body.gameObject.activeInHierarchy) return false;
                foreach (var plug in plugs) if (!plug.IsAlive) return false;
                return true;
            }
        }

        public virtual float Level(int depth) => 0;
        public float Fed(int depth = 0)
        {
            // Depth stops at 16 so a loop of items feeding each other gives 0 instead of recursing
            // forever.
            if (depth > 16 || feed == null || feed.socket == null) return 0;
            return feed.socket.owner.Level(depth + 1);
        }
        /// <summary>A switch or a sensor's own signal, offered on its output port.</summary>
        public virtual bool SignalOut => false;
        /// <summary>Whether any plug is in this port.</summary>
        protected static bool Wired(Socket port) => port != null && port.plug != null;
        /// <summary>
        /// Whether this port lets its item work: an empty port does; a wired one only when its
        /// signal cable carries.
        /// </summary>
        protected static bool Allowed(Socket port)
        {
            // An empty port never blocks; a wired one allows only when the plug is a signal cable
            // that carries.
            if (!Wired(port)) return true;
            return port.plug.owner is SignalCable cable && cable.Carries;
        }
        public virtual void Tick(float dt) { }
        public virtual void FixedTick(float dt) { }

        /// <summary>Edge-detected trigger pull on the hand holding the item.</summary>
        bool triggerWas;
        protected Hand HoldingHand() => HandHold.HandOn(body);

        protected bool TriggerPulled(Hand hand)
        {
            bool was = triggerWas;
            triggerWas = TriggerHeld(hand, was);
            // True only on the frame the pull starts.
            return triggerWas && !was;
        }

        /// <summary>Whether the hand's trigger is held, given whether it was.</summary>
        public static bool TriggerHeld(Hand hand, bool was)
        {
            float pull = hand != null && hand.Controller != null ? hand.Controller._primaryAxis : 0f;
            // Hysteresis: a pull counts past 0.75 and is released only below 0.4, so a trigger
            // resting near one value does not flicker.
            return pull > (was ? 0.4f : 0.75f);
        }

        bool buttonWas;
        protected bool ButtonPressed(Hand hand)
        {
            // Like the trigger, reports only the press, not holding.
            bool held = hand != null && hand.Controller != null && hand.Controller.GetBButton();
            bool was = buttonWas;
            buttonWas = held;
            return held && !was;
        }

        /// <summary>
        /// Shared across all items and made once, so overlap queries allocate nothing; more than 16
        /// hits are not seen.
        /// </summary>
        static Il2CppReferenceArray<Collider> touching;

        /// <summary>
        /// Whether either of the player's hands is within reach of the point: its palm, or a
        /// collider of its body inside the radius.
        /// </summary>
        protected static bool Touched(Vector3 at, float radius)
        {
            var hands = new[] { Player.LeftHand, Player.RightHand };
            var left = Player.LeftHand != null ? Player.LeftHand.rb : null;
            var right = Player.RightHand != null ? Player.RightHand.rb : null;
            foreach (var hand in hands)
            {
                if (hand == null || hand.palmPositionTransform == null) continue;
                // The palm counts 2 cm beyond the radius.
                if ((hand.palmPositionTransform.position - at).magnitude < radius + 0.02f) return true;
            }
            if (touching == null) touching = new Il2CppReferenceArray<Collider>(16);
            int count = UnityEngine.Physics.OverlapSphereNonAlloc(at, radius, touching, ~0,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider hit = touching[i];
                var rb = hit != null ? hit.attachedRigidbody : null;
                // Only colliders on the hands' own bodies count; other bodies in the sphere are
                // ignored.
                if (rb != null && (rb == left || rb == right)) return true;
            }
            return false;
        }

        int handleCount;

        /// <summary>
        /// A handle on the item's frame around the given solid collider, sliding or fixed.
        /// </summary>
        protected void Handle(Vector3 centre, Vector3 axis, Vector3 across, float radius,
            float half, Collider solid, bool sliding = true)
        {
            var parts = new List<Collider> { solid };
            var handle = sliding
                ? Handles.Sliding(body, frame, centre, axis, across, radius, half, parts, forcePull)
                : Handles.Fixed(body, frame, centre, axis, across, radius, half, parts,
                    true, forcePull);
            // Counted only when a handle was made; HandlesDone relies on this count.
            if (handle != null) handleCount++;
        }

        /// <summary>
        /// Called after the item's handles exist: with any handle the ball grip is hidden;
        /// with none, surface grips are turned back on and the mass worked out again.
        /// </summary>
        protected void HandlesDone()
        {
            // Must run after every Handle call, or an item may keep the ball grip or lack grips
            // altogether.
            if (handleCount > 0)
                shell.HideBallGrip();
            else if (!shell.SurfaceGrips)
            {
                shell.SurfaceGrips = true;
                // Mass is worked out again because turning surface grips back on changes what
                // counts toward it.
                shell.RecalculateMass();
            }
        }

        /// <summary>
        /// A box collider on the item's own layer.
        /// </summary>
        protected Collider Box(Vector3 centre, Vector3 size, Quaternion? turn = null)
        {
            var col = PropShell.MakeBox(frame, centre, turn ?? Quaternion.identity,
                size, null, layer).GetComponent<Collider>();
            if (col != null) colliders.Add(col);
            return col;
        }

        protected Collider Capsule(Vector3 centre, float radius, float height, int direction)
        {
            var col = PropShell.MakeCapsule(frame, centre, Quaternion.identity,
                radius, height, direction, layer).GetComponent<Collider>();
            if (col != null) colliders.Add(col);
            return col;
        }

        /// <summary>
        /// A sphere collider on the item's own layer.
        /// </summary>
        protected Collider Sphere(Vector3 centre, float radius)
        {
            var go = new GameObject("ValneLioCollider") { layer = layer };
            go.transform.SetParent(frame, false);
            go.transform.localPosition = centre;
            var col = go.AddComponent<SphereCollider>();
            col.radius = radius;
            colliders.Add(col);
            return col;
        }

        /// <summary>A model as part of the frame, visual only, if it is in the bundle.</summary>
        protected GameObject Model(Transform parent, string mesh, Material material,
            Vector3? at = null)
        {
            Mesh model = ElectricAssets.Mesh(mesh);
            // A mesh missing from the bundle leaves the part out, and the caller gets null.
            if (model == null) return null;
            return PropShell.MakeMesh(parent, at ?? Vector3.zero, model, material, layer);
        }

        /// <summary>
        /// A power socket on the item, for a plug to go into.
        /// </summary>
        protected Socket AddSocket(Vector3 face, Vector3 normal, Vector3 up)
        {
            var socket = new Socket(this, SocketKind.Power, false, face, normal, up);
            sockets.Add(socket);
            return socket;
        }

        /// <summary>
        /// A signal port on the item, for a signal cable to join. output marks the source end
        /// (orange); the other is the green port.
        /// </summary>
        protected Socket AddPort(Vector3 face, Vector3 normal, bool output = false)
        {
            // An up direction kept well off the normal.
            Vector3 up = Mathf.Abs(Vector3.Dot(normal.normalized, Vector3.up)) < 0.9f
                ? Vector3.up : Vector3.forward;
            // Pushed 3 mm out along the normal, off the surface it sits on.
            var socket = new Socket(this, SocketKind.Signal, output, face + normal.normalized * 0.003f,
                normal, up);
            sockets.Add(socket);
            return socket;
        }

        /// <summary>
        /// The power cord: starts at cordFrom and leaves along cordOut; its plug becomes the
        /// item's feed.
        /// </summary>
        protected void AskForPlug(Vector3 cordFrom, Vector3 cordOut)
        {
            var plug = Plug.Corded(this, PlugShape.Power, body, frame, cordFrom, cordOut, cordMaterial);
            // With no plug the item has no feed and Fed returns 0.
            if (plug == null) return;
            feed = plug;
            plugs.Add(plug);
        }

        public virtual void Destroy()
        {
            ScriptBus.Withdraw(body);
            // Plugs in this item's sockets are pulled out first, so nothing else stays fed through
            // a socket that is gone.
            foreach (var socket in sockets) socket.plug?.Unplug(false);
            foreach (var plug in plugs) plug.Destroy();
            plugs.Clear();
            feed = null;
            if (body != null)
            {
                // The prop is restored before it is discarded, and discarded only while still
                // active.
                shell.Restore();
                if (body.gameObject.activeInHierarchy)
                    PropShell.Discard(PropShell.Owner(body));
            }
        }
    }

    /// <summary>
    /// A point on an item where a plug can go in, with where it is, which way it faces, and
    /// what kind of jack it is.
    /// </summary>
    public class Socket
    {
        public readonly PowerItem owner;
        public readonly SocketKind kind;
        /// <summary>Whether this is an output port of a switch or sensor.</summary>
        public readonly bool output;
        public readonly Vector3 face, normal, up;
        public Plug plug;

        public Socket(PowerItem owner, SocketKind kind, bool output, Vector3 face, Vector3 normal, Vector3 up)
        {
            this.owner = owner;
            this.kind = kind;
            this.output = output;
            this.face = face;
            // Directions are stored normalised so Normal and Up come out unit length in the world.
            this.normal = normal.normalized;
            this.up = up.normalized;
        }

        /// <summary>Its place in the world, where the part is.</summary>
        public Vector3 Face => owner.frame.TransformPoint(face);
        public Vector3 Normal => owner.frame.TransformDirection(normal);
        public Vector3 Up => owner.frame.TransformDirection(up);
    }
}
