/*
 * Turns PNG files embedded in the running assembly into relic icon sprites, looked up by relic id.
 * Each id's result is stored, so it is loaded at most once. A missing resource, a failed decode or
 * an exception all give a null sprite, which is stored as well.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Grimoire.UI
{
    internal static class RelicIconArt
    {
        /// <summary>
        /// Keys are compared ordinally ignoring case, so ids that differ only in letter case share
        /// one entry, including a stored null.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Cache = new(StringComparer.OrdinalIgnoreCase);

        internal static Sprite Get(string relicId)
        {
            if (string.IsNullOrWhiteSpace(relicId)) return null;
            if (Cache.TryGetValue(relicId, out Sprite cached)) return cached;
            Sprite sprite = null;
            try
            {
                // For example, id "Ember" maps to the resource "Grimoire.RelicIcons.Ember.png".
                string resource = "Grimoire.RelicIcons." + relicId + ".png";
                using Stream resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);
                if (resourceStream != null)
                {
                    using MemoryStream memory = new();
                    resourceStream.CopyTo(memory);
                    byte[] bytes = memory.ToArray();
                    // The 2x2 size is only a starting size, because LoadImage resizes the texture
                    // to fit the decoded image; HideAndDontSave keeps the texture out of the
                    // hierarchy and scene saves.
                    Texture2D texture = new(2, 2, TextureFormat.RGBA32, false)
                    {
                        name = "Grimoire.RelicIcon." + relicId,
                        filterMode = FilterMode.Bilinear,
                        wrapMode = TextureWrapMode.Clamp,
                        hideFlags = HideFlags.HideAndDontSave
                    };
                    Il2CppStructArray<byte> il2cppBytes = new(bytes);
                    // Passing true frees the CPU-side pixel copy after upload; the sprite is
                    // pivoted at its centre at 100 pixels per unit.
                    if (ImageConversion.LoadImage(texture, il2cppBytes, true))
                        sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
                    else
                        UnityEngine.Object.Destroy(texture);
                }
            }
            catch (Exception ex) { Debug.LogWarning("Grimoire relic icon " + relicId + " unavailable; using emblem fallback: " + ex.Message); }
            // This runs on success and failure alike, so a later call returns null for a failed id
            // without retrying.
            Cache[relicId] = sprite;
            return sprite;
        }
    }
}
