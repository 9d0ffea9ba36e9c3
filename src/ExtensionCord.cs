using UnityEngine;

namespace ValvaRel.Power
{
    // The extension cord: a grip with a coupler at the far end.  It passes the power it is
    // fed on to whatever is plugged into its socket.
    public class ExtensionCord : PowerItem
    {
        /// <summary>
        /// The coupler face in the prop's space.
        /// </summary>
        private static readonly Vector3 SocketFace = new Vector3(0f, 0f, 0.0165f);  // coupler cap
        private const float Mass = 0.25f;
        private static readonly Vector3 CordFrom = new Vector3(0f, 0f, -0.066f);  // grip -> cord socket

        public ExtensionCord(GameObject prop, Rigidbody body) :
            base("Extension Cord", prop, body, Mass, 1f, false)
        {
            Collider trigger = Capsule(new Vector3(0f, 0f, -0.01f), 0.026f, 0.09f, 2);
            shell.RecalculateMass();
            Handle(new Vector3(0f, 0f, -0.036f), Vector3.forward, Vector3.up, 0.024f, 0.02f, trigger);
            // Called after the handles are set up and before the model goes on.
            HandlesDone();
            Material made = Tinted();
            if (Model(frame, "coupler", made) == null)
                MelonLoader.MelonLogger.Warning(
                    "Extension cord model is missing (packed in the mod: electric/coupler.mesh)");
            // The socket sits at the coupler cap, and the cord's plug comes out behind the grip.
            AddSocket(SocketFace, Vector3.forward, Vector3.up);
            AskForPlug(CordFrom, Vector3.back);
        }

        public override float Level(int depth)
        {
            // Passes on exactly what it is fed, handing depth on along the chain.
            return Fed(depth);
        }

        protected override void Controls(System.Collections.Generic.List<ScriptControl> list)
        {
            // Read from depth 0, as the head of a chain.
            list.Add(Control("Power", () => Level(0), null));
        }

        public override void Tick(float dt)
        {
            // Its only control is the colour button.
            if (ButtonPressed(HoldingHand())) NextColour();
        }
    }
}
