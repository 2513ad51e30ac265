/*
 * Loads PNG images embedded in the assembly and turns them into Unity textures and sprites, which
 * it caches. Race portraits are all loaded up front by Load, keyed by race id, and Get and Icon
 * read from that cache. Power icons are loaded lazily on first request and keyed by PowerKind.
 * Every texture and sprite is marked DontDestroyOnLoad, so the caches stay valid across scene
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace OriginalRaces
{
    internal static class Portraits
    {
        /// <summary>
        /// Filled only by Load, so Get and Icon return null for every id until Load has run.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();

        /// <summary>
        /// Resolved once by its three-parameter signature, then called through Invoke with a null
        /// target because the method is static.
        /// </summary>
        private static readonly MethodInfo LoadImage = typeof(ImageConversion).GetMethod(
            "LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });

        // Power icons (Icons/<Power>.png in the dll).
        private static readonly Dictionary<PowerKind, Texture2D> powerTex = new Dictionary<PowerKind, Texture2D>();
        private static readonly Dictionary<PowerKind, Sprite> powerSprites = new Dictionary<PowerKind, Sprite>();

        internal static void Load()
        {
            Assembly asm = typeof(Portraits).Assembly;
            foreach (RaceDef def in Races.All)
            {
                using (var s = asm.GetManifestResourceStream("OriginalRaces.Portraits." + def.Id + ".png"))
                {
                    // A missing portrait gets no entry, so Get and Icon return null for that race.
                    if (s == null)
                    {
                        Plugin.Log.LogWarning("Portrait missing for " + def.Name);
                        continue;
                    }
                    var ms = new System.IO.MemoryStream();
                    s.CopyTo(ms);
                    // The 2x2 size is only a placeholder, since LoadImage resizes the texture to
                    // the decoded image's dimensions.
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "OriginalRaces_" + def.Id, wrapMode = TextureWrapMode.Clamp };
                    // Passing false for markNonReadable keeps the pixel data readable on the CPU.
                    LoadImage.Invoke(null, new object[] { tex, ms.ToArray(), false });
                    tex.filterMode = FilterMode.Trilinear;
                    UnityEngine.Object.DontDestroyOnLoad(tex);
                    textures[def.Id] = tex;
                }
            }
        }

        internal static Texture2D Get(string id)
        {
            Texture2D t;
            return textures.TryGetValue(id, out t) ? t : null;
        }

        // The power's icon as a texture. Null if the
        // Icons/<Power>.png for this kind is missing.
        internal static Texture2D PowerTexture(PowerKind k)
        {
            Texture2D t;
            // A missing icon is cached as null, so later calls return null at once without looking
            // up the resource or logging again.
            if (powerTex.TryGetValue(k, out t)) return t;

            using (var s = typeof(Portraits).Assembly.GetManifestResourceStream("OriginalRaces.Icons." + k + ".png"))
            {
                if (s == null)
                {
                    Plugin.Log.LogWarning("Power icon missing: " + k);
                    powerTex[k] = null;
                    return null;
                }
                var ms = new System.IO.MemoryStream();
                s.CopyTo(ms);
                t = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "RotR_Icon_" + k, wrapMode = TextureWrapMode.Clamp };
                LoadImage.Invoke(null, new object[] { t, ms.ToArray(), false });
                t.filterMode = FilterMode.Trilinear;
                UnityEngine.Object.DontDestroyOnLoad(t);
            }
            powerTex[k] = t;
            return t;
        }

        internal static Sprite PowerIcon(PowerKind k)
        {
            Sprite s;
            if (powerSprites.TryGetValue(k, out s)) return s;
            Texture2D t = PowerTexture(k);
            if (t == null) return null;
            // The sprite covers the whole texture with a centred pivot, so a 64x64 icon gives
            // Rect(0, 0, 64, 64).
            s = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f));
            s.name = "RotR_Icon_" + k;
            UnityEngine.Object.DontDestroyOnLoad(s);
            powerSprites[k] = s;
            return s;
        }

        internal static Sprite Icon(string id)
        {
            Sprite s;
            // Null results are not cached here, so a call made before Load can still succeed
            // later.
            if (icons.TryGetValue(id, out s)) return s;
            Texture2D t = Get(id);
            if (t == null) return null;
            s = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f));
            s.name = "OriginalRaces_" + id;
            UnityEngine.Object.DontDestroyOnLoad(s);
            icons[id] = s;
            return s;
        }
    }
}
