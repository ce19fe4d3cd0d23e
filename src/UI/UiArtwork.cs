/*
 * Lazily builds one sprite from an embedded mannequin PNG and keeps it in static fields for reuse.
 * Either the stored sprite or the unavailable flag records a finished attempt. After a missing
 * resource, a failed decode or an exception, later calls get null without opening the assembly
 * again.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Grimoire.UI
{
    /// <summary>Loads embedded plugin artwork only.</summary>
    internal static class UiArtwork
    {
        private static Sprite _armoryMannequin;
        /// <summary>
        /// Set on every failure path and never cleared, so a failed load is never retried.
        /// </summary>
        private static bool _armoryMannequinUnavailable;

        internal static Sprite ArmoryMannequin()
        {
            // A non-null sprite or a set flag means the load has already run, and the stored
            // result is returned as is.
            if (_armoryMannequin != null || _armoryMannequinUnavailable) return _armoryMannequin;
            try
            {
                using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Grimoire.UI.ArmoryMannequin.png");
                if (stream == null)
                {
                    _armoryMannequinUnavailable = true;
                    return null;
                }
                using var memory = new MemoryStream();
                stream.CopyTo(memory);
                // The 2x2 size is only a starting size; LoadImage resizes the texture to the
                // decoded image.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                {
                    name = "Grimoire.UI.ArmoryMannequin",
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                    hideFlags = HideFlags.HideAndDontSave
                };
                // Passing true marks the texture non-readable after upload; the sprite is pivoted
                // at its centre at 100 pixels per unit.
                if (ImageConversion.LoadImage(texture, new Il2CppStructArray<byte>(memory.ToArray()), true))
                    _armoryMannequin = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
                else
                {
                    // A HideAndDontSave texture is not unloaded automatically, so a failed decode
                    // destroys it here.
                    UnityEngine.Object.Destroy(texture);
                    _armoryMannequinUnavailable = true;
                }
            }
            catch (Exception ex)
            {
                _armoryMannequinUnavailable = true;
                Debug.LogWarning("Grimoire armory art unavailable: " + ex.Message);
            }
            return _armoryMannequin;
        }
    }
}
