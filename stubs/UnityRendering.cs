// Stand-in for Unity's meshes, materials, textures, lights and audio. No renderer and no audio
// output: each holds the values set on it. PNG decoding hands on to StbImageSharp.
using System.Collections.Generic;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1 }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum AudioRolloffMode { Logarithmic, Linear }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int[] triangles { get; set; } = new int[0];
        /// <summary>
        /// Does nothing, as this stub keeps no bounds; Unity recomputes the mesh bounds from its
        /// vertices.
        /// </summary>
        public void RecalculateBounds() { }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
    }

    public class MeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public int positionCount { get => points.Length; set => System.Array.Resize(ref points, value); }
        public void SetPosition(int i, Vector3 at) => points[i] = at;
    }

    public class Material : Object
    {
        /// <summary>The properties of the lit shader every stand-in prop's material uses.</summary>
        static readonly string[] shader = { "_BaseMap", "_BaseColor", "_MainTex", "_Color", "_BumpMap",
            "_MetallicGlossMap", "_Metallic", "_Smoothness", "_EmissionMap", "_EmissionColor" };
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }

        public Material() { }
        public Material(Material source)
        {
            name = source.name;
            foreach (var v in source.values) values[v.Key] = v.Value;
            keywords.UnionWith(source.keywords);
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        /// <summary>
        /// Answers from one fixed list whatever the material; Unity checks the material's actual
        /// shader.
        /// </summary>
        public bool HasProperty(string property) => System.Array.IndexOf(shader, property) >= 0;
        public void SetTexture(string property, Texture t) => values[property] = t;
        public void SetColor(string property, Color c) => values[property] = c;
        public void SetFloat(string property, float f) => values[property] = f;
        public Texture GetTexture(string property) => values.TryGetValue(property, out var v) ? v as Texture : null;
        public Color GetColor(string property) => values.TryGetValue(property, out var v) && v is Color c ? c : Color.white;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        Color[] pixels;
        public int width { get; private set; }
        public int height { get; private set; }
        public bool linear { get; }

        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true, bool linear = false)
        {
            this.linear = linear;
            Resize(width, height);
        }

        internal void Resize(int w, int h) { width = w; height = h; pixels = new Color[w * h]; }
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void SetPixels(Color[] colours) => colours.CopyTo(pixels, 0);
        public Color GetPixel(int x, int y) => pixels[y * width + x];
        public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
        public void Apply() { }
    }

    public static class ImageConversion
    {
        /// <summary>Fills the texture from PNG or JPEG bytes; rows count up from the bottom, as in Unity.</summary>
        public static bool LoadImage(Texture2D texture, byte[] data)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch { return false; }
            texture.Resize(image.Width, image.Height);
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                {
                    int i = ((image.Height - 1 - y) * image.Width + x) * 4;
                    var d = image.Data;
                    texture.SetPixel(x, y, new Color(d[i] / 255f, d[i + 1] / 255f, d[i + 2] / 255f, d[i + 3] / 255f));
                }
            return true;
        }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float spotAngle { get; set; } = 30f;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public LightShadows shadows { get; set; }
    }

    public class AudioClip : Object
    {
        float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                data = new float[lengthSamples * channels] };

        public bool SetData(float[] from, int offset) { System.Array.Copy(from, 0, data, offset, System.Math.Min(from.Length, data.Length - offset)); return true; }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; }
        public bool isPlaying { get; private set; }
        /// <summary>
        /// isPlaying stays true until Stop, even for a clip that does not loop; in Unity it turns
        /// false when such a clip ends.
        /// </summary>
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
        public void PlayOneShot(AudioClip one, float volumeScale = 1f) { }
    }
}
