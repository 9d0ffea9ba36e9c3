/*
 * Turns each kind of electrical prop into a spawnable, builds the matching PowerItem subclass when
 * a prop of that kind appears, and keeps the built items in one list that it drives every frame
 * and physics step. Initialize has to run first: it hooks level unload to Forget, registers the
 * spawnables, whose barcode callback fills Barcodes, and builds the menu pages. Spawn needs a
 * barcode recorded by that callback before it can spawn a crate, and the registered build callback
 * then leads to Build, which adds the item and offers its script controls. Update removes and
 * destroys items that are no longer alive, drops plugs that NeverCame, then ticks the items and
 * their plugs; FixedUpdate ticks the live items in physics time. Each item's errors are logged, so
 * one failing item does not stop the others from ticking.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using BoneLib;
using BoneLib.BoneMenu;
using UnityEngine;

namespace ValvaRel.Power
{
    /// <summary>
    /// The electrical props. Each kind is built into a spawned prop, and this class keeps the
    /// built items, ticks them and offers them in the menu.
    /// </summary>
    public static class PowerManager
    {
        /// <summary>
        /// Kind name to spawnable barcode, written by the barcode callback given to Spawnables.Add;
        /// until a kind has an entry here, Spawn refuses it.
        /// </summary>
        public static readonly Dictionary<string, string> Barcodes = new Dictionary<string, string>();

        /// <summary>
        /// The built items; Update and FixedUpdate tick every entry, Update removes the dead ones,
        /// and Forget and RemoveAll empty the list.
        /// </summary>
        static readonly List<PowerItem> items = new List<PowerItem>();

        /// <summary>
        /// The order here sets the order of registration and of the spawn buttons; each name must
        /// match the strings tested in Describe, Build, Spawn and the model choice, and a name
        /// Build does not test is built as a Lamp.
        /// </summary>
        public static string[] Kinds =
            { "Generator", "Power Strip", "Extension Cord", "Dimmer", "Lamp", "Bulb", "Motor",
              "Warning Light", "Electromagnet", "Small Electromagnet",
              "Switch", "Motion Sensor", "Signal Cable" };

        /// <summary>
        /// The text registered with each spawnable; any kind not named here, "Signal Cable" among
        /// them, gets the signal cable text.
        /// </summary>
        public static string Describe(string kind)
        {
            switch (kind)
            {
                case "Generator":
                    return "A petrol generator. Pull its starter cord (hard, or once or twice) to start it; "
                        + "touch the red button to stop it.";
                case "Power Strip":
                    return "Four sockets on a cord. Hold it: trigger switches it, B changes its colour.";
                case "Extension Cord":
                    return "One socket at the end of a cord. Plugs go in and out with the trigger; "
                        + "B changes its colour.";
                case "Dimmer":
                    return "Plug it in and plug a lamp into it. Hold the trigger to turn the knob "
                        + "(the other way each time); tap it for off and on.";
                case "Lamp":
                    return "A table lamp. Plug it into something live and it lights; "
                        + "trigger while holding it switches it.";
                case "Bulb":
                    return "A plug-in lamp holder with an LED bulb. Hold it to a socket and pull the "
                        + "trigger to plug it in (again to take it out); B switches it.";
                case "Motor":
                    return "An apple-sized motor that spins things. B while holding it fixes what "
                        + "touches its flange to it.";
                case "Warning Light":
                    return "A rotating amber warning light. Runs on power; a signal cable in its green "
                        + "port works it from a switch or sensor.";
                case "Electromagnet":
                    return "A big lifting magnet: it pulls metal to its pole face and holds it while it has power.";
                case "Small Electromagnet":
                    return "A hand-held magnet: hold its trigger to pull metal to it, let go to drop it.";
                case "Switch":
                    return "A light switch. Press it; join its orange port to something's green "
                        + "port with a signal cable.";
                case "Motion Sensor":
                    return "Says on when something moves in front of it. Join its orange port to "
                        + "something's green port with a signal cable.";
                default:
                    return "A signal cable: joins a switch or sensor (orange port) to what it works "
                        + "(green port). Trigger plugs an end in or out.";
            }
        }

        /// <summary>
        /// While true, ColourForNew hands out colours in turn; while false, every new cord gets
        /// NewColour, and picking a colour in the menu sets false.
        /// </summary>
        public static bool EachDifferent = true;
        public static int NewColour;
        /// <summary>
        /// Cursor for the cycling colours; it only moves while EachDifferent is on.
        /// </summary>
        static int nextColour;
        public static IReadOnlyList<PowerItem> Items => items;

        /// <summary>The colour to use for a new cord.</summary>
        public static int ColourForNew()
        {
            if (!EachDifferent) return NewColour;
            int pick = nextColour;
            // With four colours, for example, successive picks go 0, 1, 2, 3, 0, wrapping through
            // the modulo.
            nextColour = (nextColour + 1) % ElectricAssets.Colours.Length;
            return pick;
        }

        /// <summary>
        /// Each call subscribes Forget to level unload once more, so a second call would run Forget
        /// twice per unload.
        /// </summary>
        public static Page Initialize(Page root)
        {
            // Whatever the mod holds from the last level is dropped when it unloads.
            Hooking.OnLevelUnloaded += Forget;
            foreach (var kind in Kinds)
            {
                // Each lambda below keeps its own kind.
                var captured = kind;
                // The bundle's model for each kind, where there is one.
                string model = kind == "Generator" ? "generator"
                             : kind == "Power Strip" ? "strip"
                             : kind == "Lamp" ? "lamp"
                             : kind == "Extension Cord" ? "coupler"
                             : kind == "Electromagnet" ? "magnet_large"
                             : kind == "Motion Sensor" ? "sensor" : null;
                // Passes the description, the build callback, a callback that stores the barcode
                // under the kind, and a model getter that is null for kinds without one; the mesh
                // is only looked up when the getter is called.
                Spawnables.Add(kind, Describe(kind),
                    (prop, body) => Build(captured, prop, body),
                    barcode => Barcodes[captured] = barcode,
                    model == null ? null : () => ElectricAssets.Mesh(model));
            }

            var page = root.CreatePage("Electricity", new Color(1f, 0.85f, 0.2f));
            var spawn = page.CreatePage("Spawn", Color.green);
            foreach (var kind in Kinds)
            {
                var captured = kind;
                spawn.CreateFunction(kind, Color.green, () => Spawn(captured));
            }

            var colours = page.CreatePage("Cord colours", Color.white);
            colours.CreateBool("Each new cord a different colour", Color.white, EachDifferent,
                v => EachDifferent = v);
            for (int i = 0; i < ElectricAssets.Colours.Length; i++)
            {
                int index = i;
                // Picking a named colour both sets NewColour and turns cycling off, so every new
                // cord takes that colour from then on.
                colours.CreateFunction("New cords: " + ElectricAssets.Colours[i].Name,
                    ElectricAssets.Colours[i].Colour, () => { NewColour = index; EachDifferent = false; });
            }

            var cords = page.CreatePage("Cords and plugs", Color.white);
            // BoneMenu sliders take a start value, a step, a minimum and a maximum; this one
            // starts at Cable.Longest and moves 1 m at a time between 2 and 30.
            cords.CreateFloat("Cord: longest it pulls out (m)", Color.white, Cable.Longest, 1f, 2f, 30f,
                v => Cable.Longest = v);
            cords.CreateFunction("Cords: take in the slack", Color.white, TidyAll);
            cords.CreateFloat("(Old grip only) plug: palm 0 .. fingers 1", Color.white,
                HandHold.PlugDepth, 0.05f, 0f, 1f, v => HandHold.PlugDepth = v);
            cords.CreateFloat("(Old grip only) plug: tip up (degrees)", Color.white, HandHold.PlugTilt, 5f,
                -60f, 60f, v => HandHold.PlugTilt = v);

            var settings = page.CreatePage("Settings", Color.white);
            // Each setting slider writes straight into a static field on that item's class, so the
            // change applies to items already built as well as new ones.
            settings.CreateFloat("Generator: hard pull starts it (m/s)", Color.white, Generator.HardPull, 0.25f, 1f,
                8f, v => Generator.HardPull = v);
            settings.CreateFloat("Lamp: brightness", Color.white, Lamp.Brightness, 0.2f, 0.2f, 8f,
                v => Lamp.Brightness = v);
            settings.CreateFloat("Lamp: reach of its light (m)", Color.white, Lamp.Range, 1f, 1f, 20f,
                v => Lamp.Range = v);
            settings.CreateFloat("Bulb: brightness", Color.white, Bulb.Brightness, 0.2f, 0.2f, 8f,
                v => Bulb.Brightness = v);
            settings.CreateFloat("Motor: top speed (turns a minute)", Color.white, Motor.TopSpeed, 50f, 50f, 3000f,
                v => Motor.TopSpeed = v);
            settings.CreateFloat("Motor: turning force (N m)", Color.white, Motor.Torque, 1f, 1f, 100f,
                v => Motor.Torque = v);
            settings.CreateFloat("Warning light: brightness", Color.white, WarningLight.Brightness, 0.5f, 0.5f, 20f,
                v => WarningLight.Brightness = v);
            settings.CreateBool("Warning light: alarm sound", Color.white, WarningLight.Alarm, v => WarningLight.Alarm = v);
            settings.CreateFloat("Warning light: alarm volume", Color.white, WarningLight.AlarmVolume, 0.1f, 0f, 1f,
                v => WarningLight.AlarmVolume = v);
            settings.CreateBool("Magnets: pull only metal", Color.white, Electromagnet.MetalOnly,
                v => Electromagnet.MetalOnly = v);
            settings.CreateFloat("Magnets: strength", Color.white, Electromagnet.Strength, 0.25f, 0.25f, 5f,
                v => Electromagnet.Strength = v);
            settings.CreateFloat("Motion sensor: range (m)", Color.white, MotionSensor.Range, 0.5f, 1f, 15f,
                v => MotionSensor.Range = v);
            settings.CreateFloat("Motion sensor: stays on for (s)", Color.white, MotionSensor.HoldTime, 0.5f, 0.5f, 30f,
                v => MotionSensor.HoldTime = v);

            page.CreateFunction("Stop all generators", Color.yellow, StopAll);
            page.CreateFunction("Remove all electricity items", Color.red, RemoveAll);
            return page;
        }

        /// <summary>
        /// Empties the list without calling Destroy on the items; unlike RemoveAll, it also tells
        /// Cable and Electromagnet to forget the level.
        /// </summary>
        static void Forget()
        {
            items.Clear();
            Cable.ForgetLevel();
            Electromagnet.ForgetLevel();
        }

        static void Spawn(string kind)
        {
            var head = Player.Head;
            if (head == null) return;
            if (!Barcodes.TryGetValue(kind, out string barcode))
            {
                Spawnables.Notify("The electricity items are not ready yet");
                return;
            }
            // The head's forward is flattened onto the ground so the prop lands level; if the
            // player looks nearly straight up or down, say forward (0, 0.9998, 0.02), the
            // flattened length squared is 0.0004, below 0.001, so world forward is used.
            Vector3 dir = head.forward;
            dir.y = 0;
            dir = dir.sqrMagnitude > 0.001f ? dir.normalized : Vector3.forward;
            // Out in front and a little below eye level.
            float dist = kind == "Generator" || kind == "Electromagnet" ? 1.3f : 0.8f;
            // A generator or big electromagnet lands 1.3 m out, the electromagnet 0.9 m below the
            // head and the generator 0.5 m; every other kind lands 0.8 m out and 0.5 m below.
            Vector3 at = head.position + dir * dist - Vector3.up * (kind == "Electromagnet" ? 0.9f : 0.5f);
            // LookRotation of the reversed direction turns the prop's forward back towards the
            // player.
            HelperMethods.SpawnCrate(barcode, at, Quaternion.LookRotation(-dir));
        }

        /// <summary>
        /// Called when a prop carrying one of our barcodes appears.
        /// </summary>
        public static void Build(string kind, GameObject prop, Rigidbody body)
        {
            // A body that already has an item is ignored, so the same prop is never built twice.
            foreach (var existing in items)
                if (existing.body == body) return;
            try
            {
                // Kinds this chain does not name, "Lamp" among them, become a Lamp.
                PowerItem item = kind == "Generator" ? new Generator(prop, body)
                               : kind == "Power Strip" ? new PowerStrip(prop, body)
                               : kind == "Extension Cord" ? new ExtensionCord(prop, body)
                               : kind == "Dimmer" ? new Dimmer(prop, body)
                               : kind == "Bulb" ? new Bulb(prop, body)
                               : kind == "Motor" ? new Motor(prop, body)
                               : kind == "Warning Light" ? new WarningLight(prop, body)
                               : kind == "Electromagnet" ? new Electromagnet(prop, body, false)
                               : kind == "Small Electromagnet" ? new Electromagnet(prop, body, true)
                               : kind == "Switch" ? new WallSwitch(prop, body)
                               : kind == "Motion Sensor" ? new MotionSensor(prop, body)
                               : kind == "Signal Cable" ? new SignalCable(prop, body)
                               : new Lamp(prop, body);
                // The item joins the list only after its constructor returns; if the constructor
                // throws, the error is logged and nothing is added.
                items.Add(item);
                // Controls are offered only once the item is in the list.
                item.OfferControls();
                MelonLogger.Msg(kind + " built");
            }
            catch (Exception ex)
            {
                MelonLogger.Error(kind + " could not be built: " + ex);
            }
        }

        public static void Update()
        {
            float dt = UnityEngine.Time.deltaTime;
            // Walking backwards lets RemoveAt drop entries without skipping the next one.
            for (int i = items.Count - 1; i >= 0; i--)
            {
                var item = items[i];
                if (!item.IsAlive)
                {
                    // The item leaves the list before Destroy runs, so an exception in Destroy
                    // still leaves it out.
                    items.RemoveAt(i);
                    try { item.Destroy(); }
                    catch (Exception ex) { MelonLogger.Warning(item.kind + " did not come apart cleanly: " + ex.Message); }
                }
            }
            foreach (var item in items)
            {
                // A plug that no prop ever came for is dropped.
                for (int i = item.plugs.Count - 1; i >= 0; i--)
                {
                    var plug = item.plugs[i];
                    if (!plug.NeverCame) continue;
                    // Once the feed plug is dropped, feed is cleared too, so Fed returns 0 instead
                    // of following a plug that never arrived.
                    item.plugs.RemoveAt(i);
                    if (item.feed == plug) item.feed = null;
                    MelonLogger.Warning(item.kind + ": no prop came for a plug of it, so it goes without");
                }
                // An exception here skips the rest of this item's plug ticks for the frame, but
                // the loop goes on to the next item.
                try
                {
                    item.Tick(dt);
                    foreach (var plug in item.plugs) plug.Tick(dt);
                }
                catch (Exception ex) { MelonLogger.Error(item.kind + " error: " + ex); }
            }
        }

        public static void FixedUpdate()
        {
            float dt = UnityEngine.Time.fixedDeltaTime;
            foreach (var item in items)
            {
                // Items that have died since the last Update are skipped here; the next Update
                // removes them.
                if (!item.IsAlive) continue;
                try
                {
                    item.FixedTick(dt);
                    foreach (var plug in item.plugs) plug.FixedTick(dt);
                }
                catch (Exception ex) { MelonLogger.Error(item.kind + " error: " + ex); }
            }
        }

        static void TidyAll()
        {
            foreach (var item in items)
                foreach (var plug in item.plugs)
                    plug.cable?.Tidy();
        }

        static void StopAll()
        {
            foreach (var item in items)
                if (item is Generator g) g.Stop();
        }

        static void RemoveAll()
        {
            // Every item is destroyed and the list emptied even when some Destroy calls throw;
            // those failures are only logged as warnings.
            foreach (var item in items)
                try { item.Destroy(); }
                catch (Exception ex) { MelonLogger.Warning(item.kind + " did not come apart cleanly: " + ex.Message); }
            items.Clear();
        }
    }
}
