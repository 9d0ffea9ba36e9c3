/*
 * Loads meshes, textures and sound clips by name from the electric folder, keeps each one, and
 * builds materials and 3D sound sources from them. Mesh, Texture and Clip each look in their own
 * dictionary first and, on a miss, go through Read, which builds the path, turns a null result or
 * an exception into null and warns once per file through the shared missing set. The material
 * makers build on PropShell's materials or copy a given one, and set a map only where the shader
 * has that property. Palette paints a colour band into a copy of the palette texture and keeps one
 * copy per colour index.
 */
using System.Collections.Generic;
using UnityEngine;
using MelonLoader;

namespace ValvaRel.Power
{
    // Everything for the electric loop -- meshes, textures and sounds, all read from
    // electric\\ in the mods Files folder.  Each one is read once and kept; a missing one
    // is warned about once and comes back as null.
    public static class ElectricAssets
    {
        public static string Folder { get { return AssetFiles.Folder("electric"); } }

        /// <summary>
        /// Keyed by the bare name, without the extension; a failed read is stored as null.
        /// </summary>
        private static readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();
        private static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
        /// <summary>
        /// File names, extension included, that have already been warned about; Add returns false
        /// for a repeat, so each file's warning is logged once.
        /// </summary>
        private static readonly HashSet<string> missing = new HashSet<string>();

        public static Mesh Mesh(string name)
        {
            Mesh found;
            // The null test catches both a stored null from a failed read and a destroyed Unity
            // object, so either one reads the file again. Only the warning is held back: a missing
            // "x.mesh" warns on the first call and is quietly read again on each later call.
            if (!meshes.TryGetValue(name, out found) || found == null)
                meshes[name] = found = Read(name + ".mesh",
                    delegate(string path) { return AssetFiles.ReadMesh(path, "ValneLioElectric_" + name); });
            return found;
        }

        /// <summary>
        /// The data flag goes to ReadTexture and is set for normal and metallic maps. The cache key
        /// leaves it out, so the first call for a name decides how that texture is read.
        /// </summary>
        public static Texture2D Texture(string name, bool data = false)
        {
            Texture2D found;
            if (!textures.TryGetValue(name, out found) || found == null)
                textures[name] = found = Read<Texture2D>(name + ".png",
                    delegate(string path) { return AssetFiles.ReadTexture(path, data); });
            return found;
        }

        public static AudioClip Clip(string name)
        {
            AudioClip found;
            if (!clips.TryGetValue(name, out found) || found == null)
                clips[name] = found = Read(name + ".wav",
                    delegate(string path) { return AssetFiles.ReadWav(path, "ValneLioElectric_" + name); });
            return found;
        }

        /// <summary>
        /// Folder is combined with the file name on each call. A null result and a thrown exception
        /// both come back as null, so callers only need to test for null.
        /// </summary>
        private static T Read<T>(string file, System.Func<string, T> read) where T : class
        {
            try
            {
                T it = read(System.IO.Path.Combine(Folder, file));
                if (it == null && missing.Add(file))
                    MelonLogger.Warning("Electricity: missing packed in the mod: electric/" + file);
                return it;
            }
            catch (System.Exception e)
            {
                if (missing.Add(file)) MelonLogger.Warning("Electricity: could not read " + file + ": " + e.Message);
                return null;
            }
        }

        // A copy of the template's material looking at one of these maps.  Null if the
        // material could not be made.
        public static Material Lit(Material template, string albedo, string normal = null, string mas = null)
        {
            // When a metallic map is given, PropShell's MakeMaterial is used; otherwise the
            // material is made matte. A missing albedo is passed on as null.
            Material material = mas != null ? PropShell.MakeMaterial(template, Color.white, Texture(albedo))
                                            : PropShell.MakeMatte(template, Color.white, Texture(albedo));
            if (material == null) return null;
            // Normal maps are read as data. The _NORMALMAP keyword is enabled only when a map was
            // actually set, so the shader uses a bump only when there is one.
            Texture2D bump = normal != null ? Texture(normal, true) : null;
            if (bump != null && material.HasProperty("_BumpMap"))
            {
                material.SetTexture("_BumpMap", bump);
                material.EnableKeyword("_NORMALMAP");
            }
            Texture2D map = mas != null ? Texture(mas, true) : null;
            if (map != null && material.HasProperty("_MetallicGlossMap")) material.SetTexture("_MetallicGlossMap", map);
            return material;
        }

        // The bulb showing its own colour.  A copy of the lamp's material with the map as
        // its emission.
        public static Material Glowing(Material from, Texture2D map, Color colour)
        {
            // new Material copies the lamp's material, so the lamp keeps its own. The emission
            // keyword is enabled whatever the shader has, and RealtimeEmissive lets the glow feed
            // realtime global illumination.
            if (from == null) return null;
            Material glowing = new Material(from);
            if (glowing.HasProperty("_EmissionMap")) glowing.SetTexture("_EmissionMap", map);
            if (glowing.HasProperty("_EmissionColor")) glowing.SetColor("_EmissionColor", colour);
            if (glowing.HasProperty("_Emission")) glowing.SetFloat("_Emission", 1f);
            glowing.EnableKeyword("_EMISSION");
            glowing.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            return glowing;
        }

        // The colours on offer for the wiring kit.
        public static readonly (string Name, Color Colour)[] Colours =
        {
            ("White",  new Color(0.92f, 0.92f, 0.90f)),
            ("Black",  new Color(0.07f, 0.07f, 0.08f)),
            ("Grey",   new Color(0.42f, 0.43f, 0.45f)),
            ("Orange", new Color(1.00f, 0.42f, 0.02f)),
            ("Red",    new Color(0.82f, 0.05f, 0.04f)),
            ("Blue",   new Color(0.06f, 0.26f, 0.90f)),
            ("Green",  new Color(0.06f, 0.58f, 0.18f)),
            ("Yellow", new Color(1.00f, 0.82f, 0.02f)),
            ("Purple", new Color(0.45f, 0.12f, 0.75f)),
            ("Beige",  new Color(0.90f, 0.78f, 0.60f)),
        };

        // The wiring texture with a colour band at the top, cached per colour.  If anything
        // goes wrong the plain one comes back.
        private static readonly Dictionary<int, Texture2D> tinted = new Dictionary<int, Texture2D>();

        /// <summary>
        /// An index outside Colours, such as the -1 that PaletteMaterial passes by default, or a
        /// missing palette gives back the plain texture.
        /// </summary>
        public static Texture2D Palette(int colour)
        {
            Texture2D source = Texture("palette");
            if (colour < 0 || colour >= Colours.Length || source == null) return source;
            Texture2D made;
            if (tinted.TryGetValue(colour, out made) && made != null) return made;
            try
            {
                // Reading the source's pixels can throw if the texture is not readable. The
                // exception is caught and the plain texture is returned without being cached, so
                // the copy is tried again on the next call.
                made = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
                // Keeps the cached copy from being freed when unused assets are unloaded.
                made.hideFlags = HideFlags.DontUnloadUnusedAsset;
                made.SetPixels(source.GetPixels());
                // The band is a square in the top-left corner, because row 0 is the bottom of a
                // Unity texture. For a 256 by 256 palette it is 32 pixels wide, covering x 0–31
                // and y 224–255. A palette narrower than 8 pixels gives a band of 0, so nothing is
                // painted.
                int band = source.width / 8;
                Color shade = Colours[colour].Colour;
                for (int y = source.height - band; y < source.height; y++)
                    for (int x = 0; x < band; x++)
                        made.SetPixel(x, y, shade);
                // Apply uploads the painted pixels; without it the band would not show.
                made.Apply();
                return tinted[colour] = made;
            }
            catch (System.Exception e)
            {
                MelonLogger.Warning("Electricity: a colour could not be made: " + e.Message);
                return source;
            }
        }

        // The wiring kit's paint (and its matte metallic map).
        public static Material PaletteMaterial(Material template, int colour = -1)
        {
            Material material = PropShell.MakeMaterial(template, Color.white, Palette(colour));
            Texture2D map = Texture("palette_mas", true);
            if (material != null && map != null && material.HasProperty("_MetallicGlossMap"))
                material.SetTexture("_MetallicGlossMap", map);
            return material;
        }

        // Changes a wiring kit's colour without making another material.
        public static void Repaint(Material material, int colour)
        {
            // Both _BaseMap and _MainTex are set where present, so the new palette shows whichever
            // of the two names the shader uses. The metallic map already on the material is left
            // as it is.
            Texture2D texture = Palette(colour);
            if (material == null || texture == null) return;
            foreach (string property in new[] { "_BaseMap", "_MainTex" })
                if (material.HasProperty(property)) material.SetTexture(property, texture);
        }

        // A cord's own colour: not metallic, with a fixed smoothness.
        public static Material CordMaterial(Material template, Color colour)
        {
            Material material = PropShell.MakeMaterial(template, colour, null);
            if (material == null) return null;
            if (smooth == null)
            {
                // A 2 by 2 linear texture, made once and shared by every cord material. It holds
                // the same colour in all four texels (i gives (0,0), (1,0), (0,1), (1,1)), so it
                // reads the same wherever the cord's UVs fall.
                smooth = new Texture2D(2, 2, TextureFormat.RGBA32, false, true);
                smooth.hideFlags = HideFlags.DontUnloadUnusedAsset;
                for (int i = 0; i < 4; i++) smooth.SetPixel(i % 2, i / 2, new Color(0f, 1f, 0.48f, 1f));
                smooth.Apply();
            }
            if (material.HasProperty("_MetallicGlossMap")) material.SetTexture("_MetallicGlossMap", smooth);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.48f);
            return material;
        }

        /// <summary>
        /// Made on the first CordMaterial call that gets a material, and never replaced after that.
        /// </summary>
        private static Texture2D smooth;

        // A sound source on a thing, 3D.
        public static AudioSource Source(GameObject on, float near = 0.5f, float far = 10f)
        {
            // Each call adds another AudioSource to the object. The sound is fully 3D and falls
            // off linearly from near to far, and Doppler is off.
            AudioSource source = on.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = near;
            source.maxDistance = far;
            source.dopplerLevel = 0f;
            return source;
        }

        public static void Play(AudioSource source, string clip, float volume, float pitch = 1f)
        {
            // The clip is looked up before the source is checked. The pitch stays set on the
            // source and carries over to later plays on it.
            AudioClip found = Clip(clip);
            if (source == null || found == null) return;
            source.pitch = pitch;
            source.PlayOneShot(found, volume);
        }
    }
}
