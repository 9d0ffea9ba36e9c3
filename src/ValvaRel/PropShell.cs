using System.Collections.Generic;
using Il2CppSLZ.Marrow.Pool;
using UnityEngine;

namespace ValvaRel;

// Turns a stock prop into one of the mod's items: the prop's own renderers and colliders are
// hidden, the item's parts are built under a child of it, and the prop can be put back as it was.
public class PropShell
{
    public readonly Transform parts;
    public readonly int layer;
    /// <summary>The prop's own material, copied for every material the item makes.</summary>
    public readonly Material template;
    public bool SurfaceGrips { get; set; }

    private readonly Rigidbody body;
    private readonly float mass, oldMass;
    private readonly Vector3 oldCentre;
    private readonly GameObject ballGrip;
    private readonly List<Renderer> hiddenRenderers = new List<Renderer>();
    private readonly List<Collider> hiddenColliders = new List<Collider>();

    public PropShell(GameObject prop, Rigidbody body, float gripScale, float mass, string name)
    {
        this.body = body;
        this.mass = mass;
        layer = prop.layer;
        foreach (var renderer in prop.GetComponentsInChildren<Renderer>())
        {
            if (!renderer.enabled) continue;
            if (template == null) template = renderer.sharedMaterial;
            renderer.enabled = false;
            hiddenRenderers.Add(renderer);
        }
        foreach (var collider in prop.GetComponentsInChildren<Collider>())
        {
            if (!collider.enabled) continue;
            collider.enabled = false;
            hiddenColliders.Add(collider);
        }
        parts = new GameObject(name) { layer = layer }.transform;
        parts.SetParent(prop.transform, false);
        // The ball the hand takes the item by until it has handles of its own.
        ballGrip = new GameObject("ValneLioBallGrip") { layer = layer };
        ballGrip.transform.SetParent(parts, false);
        var ball = ballGrip.AddComponent<SphereCollider>();
        ball.radius = 0.04f * gripScale;
        ball.isTrigger = true;
        oldMass = body.mass;
        oldCentre = body.centerOfMass;
        body.mass = mass;
    }

    public void HideBallGrip() => ballGrip.SetActive(false);

    /// <summary>The item's mass, centred where its solid colliders are, by their volumes.</summary>
    public void RecalculateMass()
    {
        body.mass = mass;
        Vector3 sum = Vector3.zero;
        float volume = 0f;
        foreach (var collider in parts.GetComponentsInChildren<Collider>())
        {
            if (!collider.enabled || collider.isTrigger) continue;
            var (v, centre) = collider switch
            {
                BoxCollider box => (box.size.x * box.size.y * box.size.z, box.center),
                SphereCollider ball => (4.19f * ball.radius * ball.radius * ball.radius, ball.center),
                CapsuleCollider capsule => (Mathf.PI * capsule.radius * capsule.radius * capsule.height, capsule.center),
                _ => (0f, Vector3.zero),
            };
            sum += collider.transform.TransformPoint(centre) * v;
            volume += v;
        }
        if (volume > 0f) body.centerOfMass = body.transform.InverseTransformPoint(sum / volume);
    }

    /// <summary>The prop as it was: its own renderers, colliders and mass back, the item's parts gone.</summary>
    public void Restore()
    {
        foreach (var renderer in hiddenRenderers) if (renderer != null) renderer.enabled = true;
        foreach (var collider in hiddenColliders) if (collider != null) collider.enabled = true;
        if (parts != null) Object.Destroy(parts.gameObject);
        if (body == null) return;
        body.mass = oldMass;
        body.centerOfMass = oldCentre;
    }

    /// <summary>What the game spawned the body as, to hand back to its pool.</summary>
    public static Poolee Owner(Rigidbody body) => body != null ? body.GetComponentInParent<Poolee>() : null;

    public static void Discard(Poolee owner)
    {
        if (owner != null) owner.Despawn();
    }

    private static GameObject Part(string name, Transform parent, Vector3 at, Quaternion turn, int layer)
    {
        var part = new GameObject(name) { layer = layer };
        part.transform.SetParent(parent, false);
        part.transform.localPosition = at;
        part.transform.localRotation = turn;
        return part;
    }

    public static GameObject MakeBox(Transform parent, Vector3 centre, Quaternion turn, Vector3 size,
        Material material, int layer)
    {
        var part = Part("ValneLioBox", parent, centre, turn, layer);
        part.AddComponent<BoxCollider>().size = size;
        if (material != null) part.AddComponent<MeshRenderer>().sharedMaterial = material;
        return part;
    }

    public static GameObject MakeCapsule(Transform parent, Vector3 centre, Quaternion turn, float radius,
        float height, int direction, int layer)
    {
        var part = Part("ValneLioCapsule", parent, centre, turn, layer);
        var capsule = part.AddComponent<CapsuleCollider>();
        capsule.radius = radius;
        capsule.height = height;
        capsule.direction = direction;
        return part;
    }

    public static GameObject MakeMesh(Transform parent, Vector3 at, Mesh mesh, Material material, int layer)
    {
        var part = Part("ValneLioModel", parent, at, Quaternion.identity, layer);
        part.AddComponent<MeshFilter>().sharedMesh = mesh;
        part.AddComponent<MeshRenderer>().sharedMaterial = material;
        return part;
    }

    /// <summary>A copy of the template in the colour, showing the texture where one is given; null without a template.</summary>
    public static Material MakeMaterial(Material template, Color colour, Texture2D texture)
    {
        if (template == null) return null;
        var material = new Material(template) { name = "ValneLio" + template.name };
        SetColor(material, colour);
        if (texture != null)
            foreach (string property in new[] { "_BaseMap", "_MainTex" })
                if (material.HasProperty(property)) material.SetTexture(property, texture);
        return material;
    }

    /// <summary>The same, but with no shine.</summary>
    public static Material MakeMatte(Material template, Color colour, Texture2D texture)
    {
        var material = MakeMaterial(template, colour, texture);
        if (material == null) return null;
        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
        if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.1f);
        return material;
    }

    public static void SetColor(Material material, Color colour)
    {
        if (material == null) return;
        foreach (string property in new[] { "_BaseColor", "_Color" })
            if (material.HasProperty(property)) material.SetColor(property, colour);
    }
}
