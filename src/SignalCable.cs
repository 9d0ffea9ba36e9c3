using MelonLoader;
using UnityEngine;

namespace ValvaRel.Power;

// A signal cable: a plug at each end and nothing else - no switch, no port of its own, no power.
// It carries the on/off signal of an output socket it is plugged into.
public class SignalCable : PowerItem
{
    private readonly Plug first, second;

    public SignalCable(GameObject prop, Rigidbody body) : base("Signal Cable", prop,
        body, PlugShape.Signal.mass, PlugShape.Signal.gripScale)
    {
        var origin = new GameObject("ValneLioPlugOrigin");
        origin.layer = layer;
        frame = origin.transform; // every local coordinate in this file is at this frame
        frame.SetParent(shell.parts, false);
        // Shifting the frame by minus the grip point puts the grip at the body's origin, so the
        // body is held and turns about the grip.
        frame.localPosition = -PlugShape.Signal.gripAt; // the grip, not the cord's end, is the origin

        var material = Tinted();
        foreach (var (center, size) in PlugShape.Signal.boxes) Box(center, size);
        shell.RecalculateMass();
        if (Model(frame, "connector", material) == null)
            MelonLogger.Warning("Signal connector model is missing (packed in the mod: electric/connector.mesh)");

        // Once the fixed handle is in place, the ball grip is hidden so that only the handle is
        // grabbed.
        bool widened = Plug.Widen(body, shell, frame, PlugShape.Signal, colliders);

        first = new Plug(this, PlugShape.Signal, frame, colliders, widened);
        plugs.Add(first);

        // the second end is a plug on the cord
        second = Plug.Corded(this, PlugShape.Signal, body, frame,
            PlugShape.Signal.tail, PlugShape.Signal.tailOut, cordMaterial);
        // The corded end may fail to be made; the cable then works with one plug.
        if (second != null) plugs.Add(second);
    }

    protected override void Controls(System.Collections.Generic.List<ScriptControl> list)
    {
        list.Add(Control("Carries", () => Of(Carries), null));
    }

    // true while either end sits in an output socket whose owner is signalling on
    public bool Carries
    {
        get => Says(first) || Says(second);
    }

    private static bool Says(Plug end)
    {
        var socket = end?.socket;
        // Only an output socket counts; a plug sitting in an input socket carries nothing,
        // whatever its owner signals.
        return socket != null && socket.output && socket.owner.SignalOut;
    }
}
