using System.IO;
using MelonLoader.Utils;
using UnityEngine;

namespace ValvaRel;

// Reads the mod's own art from its Files folder, under the loader's Mods folder. A missing file
// gives null.
//
// A .mesh file is little-endian: an int32 vertex count V, an int32 index count I, then V vertices
// of eight float32s each (position x y z, normal x y z, uv u v), then I int32 triangle indices.
public static class AssetFiles
{
    public static string Folder(string name) => Path.Combine(MelonEnvironment.ModsDirectory, "ElectricityFiles", name);

    public static Mesh ReadMesh(string path, string name)
    {
        if (!File.Exists(path)) return null;
        using var reader = new BinaryReader(File.OpenRead(path));
        int count = reader.ReadInt32(), indices = reader.ReadInt32();
        var vertices = new Vector3[count];
        var normals = new Vector3[count];
        var uv = new Vector2[count];
        for (int i = 0; i < count; i++)
        {
            vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            normals[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            uv[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
        }
        var triangles = new int[indices];
        for (int i = 0; i < indices; i++) triangles[i] = reader.ReadInt32();
        var mesh = new Mesh { name = name, vertices = vertices, normals = normals, uv = uv, triangles = triangles };
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>A PNG; data marks a map read as linear values rather than colour.</summary>
    public static Texture2D ReadTexture(string path, bool data)
    {
        if (!File.Exists(path)) return null;
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, data) { name = Path.GetFileNameWithoutExtension(path) };
        return ImageConversion.LoadImage(texture, File.ReadAllBytes(path)) ? texture : null;
    }

    /// <summary>A PCM WAV of 8 or 16 bits.</summary>
    public static AudioClip ReadWav(string path, string name)
    {
        if (!File.Exists(path)) return null;
        using var reader = new BinaryReader(File.OpenRead(path));
        if (new string(reader.ReadChars(4)) != "RIFF") return null;
        reader.ReadInt32();
        if (new string(reader.ReadChars(4)) != "WAVE") return null;
        int channels = 0, rate = 0, bits = 0;
        while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
        {
            string chunk = new string(reader.ReadChars(4));
            int size = reader.ReadInt32();
            long next = reader.BaseStream.Position + size + (size & 1);
            if (chunk == "fmt ")
            {
                if (reader.ReadInt16() != 1) return null;
                channels = reader.ReadInt16();
                rate = reader.ReadInt32();
                reader.ReadInt32();
                reader.ReadInt16();
                bits = reader.ReadInt16();
            }
            else if (chunk == "data" && channels > 0 && (bits == 8 || bits == 16))
            {
                var samples = new float[size / (bits / 8)];
                for (int i = 0; i < samples.Length; i++)
                    samples[i] = bits == 16 ? reader.ReadInt16() / 32768f : (reader.ReadByte() - 128) / 128f;
                var clip = AudioClip.Create(name, samples.Length / channels, channels, rate, false);
                clip.SetData(samples, 0);
                return clip;
            }
            reader.BaseStream.Position = next;
        }
        return null;
    }
}
