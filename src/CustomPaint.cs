/*
 * Builds recoloured paint-kit textures from a base image and a greyscale mask. Both are loaded
 * from disk once. For each cowl, nose and spinner colour plus finish index, the mask value of each
 * pixel picks which colour replaces it, and the base's red channel shades that colour. Results are
 * cached by a text key, so repeat requests reuse a texture. If loading the kit fails, later
 * uncached calls return null without retrying.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ROPlanesPlus
{
    // Recolours the shared paint kit - one texture per
    // cowl/nose/spinner/finish combination. Pixels outside the
    // painted areas of the mask keep the kit's base colours.
    public static class CustomPaint
    {
        /// <summary>
        /// Key is the three hex colours plus the finish index: red, green, blue and finish 2 give
        /// "FF000000FF000000FF2". Unity reports destroyed textures as null, so such entries are
        /// rebuilt.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> _cache =
            new Dictionary<string, Texture2D>();

        private const string KitDir = "GameData/ROPlanesPlus/Parts/PropShared/";

        private static Color32[] _base;
        /// <summary>
        /// Holds only the mask image's red channel, one byte per pixel, in the same order as _base.
        /// </summary>
        private static byte[] _mask;
        private static int _w, _h;
        /// <summary>
        /// Set when loading fails, so later calls skip the disk and return false at once.
        /// </summary>
        private static bool _loadFailed;

        // "RRGGBB" or "#RRGGBB" -> colour; any other text yields the fallback.
        public static Color32 ParseColor(string hex, Color32 fallback)
        {
            if (string.IsNullOrEmpty(hex))
            {
                return fallback;
            }
            // " #a0b1c2 " becomes "a0b1c2"; non-hex digits then make Convert.ToByte throw
            // FormatException.
            string s = hex.Trim().TrimStart('#');
            if (s.Length != 6)
            {
                return fallback;
            }
            try
            {
                byte r = Convert.ToByte(s.Substring(0, 2), 16);
                byte g = Convert.ToByte(s.Substring(2, 2), 16);
                byte b = Convert.ToByte(s.Substring(4, 2), 16);
                return new Color32(r, g, b, 255);
            }
            catch (FormatException)
            {
                return fallback;
            }
            catch (ArgumentException)
            {
                return fallback;
            }
        }

        public static string ToHex(Color32 c)
        {
            // Alpha is dropped; the result is six uppercase digits that ParseColor reads back.
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2");
        }

        // The kit images are PNG data kept on disk as .dat so that
        // KSP's loader does not index them as textures.
        private static bool EnsureKit()
        {
            if (_base != null)
            {
                return true;
            }
            if (_loadFailed)
            {
                return false;
            }
            try
            {
                string root = KSPUtil.ApplicationRootPath;
                Texture2D b = LoadPng(Path.Combine(
                    root, KitDir + "ropp_paintkit_base.dat"));
                Texture2D m = LoadPng(Path.Combine(
                    root, KitDir + "ropp_paintkit_mask.dat"));
                // GetTexture indexes base and mask with the same pixel index, so their sizes must
                // match.
                if (b.width != m.width || b.height != m.height)
                {
                    throw new InvalidDataException(
                        "paint kit base and mask sizes differ");
                }
                _w = b.width;
                _h = b.height;
                _base = b.GetPixels32();
                Color32[] mask = m.GetPixels32();
                _mask = new byte[mask.Length];
                for (int i = 0; i < mask.Length; i++)
                {
                    _mask[i] = mask[i].r;
                }
                // The pixels now live in the static arrays, so the decoded textures are no longer
                // needed.
                UnityEngine.Object.Destroy(b);
                UnityEngine.Object.Destroy(m);
                return true;
            }
            catch (Exception e)
            {
                _loadFailed = true;
                Debug.LogError("[ROPlanesPlus] could not load the custom paint kit: " + e.Message);
                return false;
            }
        }

        private static Texture2D LoadPng(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            // The 2x2 size is a placeholder; LoadImage resizes the texture to the image and keeps
            // it readable for GetPixels32.
            Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(t, data, false))
            {
                throw new InvalidDataException("not a PNG: " + path);
            }
            return t;
        }

        private static byte Scale(byte c, float s)
        {
            float v = c * s;
            // Clamps to a byte: 250 scaled by 1.2 gives 300, stored as 255.
            return v < 0f ? (byte)0 : v > 255f ? (byte)255 : (byte)v;
        }

        // Pure function of (cowl, nose, spinner, finish); memoised so a
        // colour press rebuilds only anything new.
        public static Texture2D GetTexture(Color32 cowl, Color32 nose, Color32 spinner, int finish)
        {
            // Clamping before the key is built makes -1 and 0 share one cache entry.
            finish = Mathf.Clamp(finish, 0, PropellerPresets.FinishGloss.Length - 1);

            string key = ToHex(cowl) + ToHex(nose) + ToHex(spinner) + finish;
            Texture2D cached;
            if (_cache.TryGetValue(key, out cached) && cached != null)
            {
                return cached;
            }
            if (!EnsureKit())
            {
                return null;
            }

            byte gloss = PropellerPresets.FinishGloss[finish];
            Color32[] px = new Color32[_base.Length];
            for (int i = 0; i < px.Length; i++)
            {
                byte mask = _mask[i];
                Color32 b = _base[i];
                // Mask bands: below 40 keeps the base pixel, 40–127 takes cowl, 128–212 nose, 213
                // and up spinner.
                if (mask < 40)
                {
                    px[i] = b;
                    continue;
                }
                Color32 paint = mask < 128 ? cowl
                              : mask < 213 ? nose
                              : spinner;
                // A base red of 200 gives the paint colour unchanged. Red 100 halves it, so paint
                // 200 becomes 100.
                float lum = b.r / 200f;
                px[i] = new Color32(
                    Scale(paint.r, lum),
                    Scale(paint.g, lum),
                    Scale(paint.b, lum),
                    (byte)(gloss * b.a / 255));
            }

            Texture2D tex = new Texture2D(_w, _h, TextureFormat.RGBA32, true);
            tex.name = "ropp_custom_" + key;
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.anisoLevel = 4;
            tex.SetPixels32(px);
            // Builds mipmaps while keeping pixels readable so Compress can run. The final Apply
            // uploads the texture and drops the CPU copy.
            tex.Apply(true, false);
            tex.Compress(true);
            tex.Apply(false, true);
            _cache[key] = tex;
            return tex;
        }
    }
}
