/*
 * Draws a favor counter, an icon with a number beside it, as a child of the small minimap's root,
 * and keeps it in step with the last count passed to Set. Tick runs every frame. It drops its
 * references when the minimap is gone, calls Build when nothing is built or HudSize has changed
 * since the last build, and then shows or hides the root depending on whether a count has arrived
 * and on HiddenUntilFirstFavor. Build creates the container, icon and label from scratch and fills
 * the label from the stored count, so Set may run before the HUD exists. LoadSprite makes one
 * attempt at reading the embedded image and caches either the sprite or the failure.
 */
using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ReefClient
{
    /// <summary>
    /// Favor counter — a small eye and the number, just under the small minimap.
    /// It draws from the first Reef_FavorCount this session, unless
    /// HiddenUntilFirstFavor is cleared.
    ///
    /// The number uses the small minimap's biome-name font and colour.
    /// </summary>
    internal static class FavorHud
    {
        private static GameObject root;          // ReefFavors: the counter's container under the small minimap
        private static Image icon;
        private static TMP_Text label;
        private static Sprite sprite;
        private static bool spriteTried;
        /// <summary>
        /// Tick never resets this when the minimap disappears, so a count received earlier is shown
        /// again straight after the rebuild in the next scene.
        /// </summary>
        private static int count = -1;           // -1 = never received this session
        private static float builtSize = -1f;    // HudSize the HUD was built with (rebuilt when the setting moves)

        internal static bool EverReceived => count >= 0;
        internal static int Count => count;

        /// <summary>Push the current count into the label, if the HUD exists.</summary>
        internal static void Set(int n)
        {
            // Negative input clamps to zero, so Set(-5) shows "0" and still counts as received,
            // because only -1 means nothing has arrived.
            count = Math.Max(0, n);
            if (label != null)
            {
                label.text = count.ToString();
            }
        }

        /// <summary>Per frame: build under the small minimap when it exists, and show it once a
        /// count has arrived (always, with HiddenUntilFirstFavor off).</summary>
        internal static void Tick()
        {
            Minimap mm = Minimap.instance;
            if (mm == null || mm.m_smallRoot == null)
            {
                root = null;            // minimap gone (scene change) — rebuild next time
                icon = null;
                label = null;
                return;
            }
            // The raw setting is compared, not the clamped size. Moving HudSize from 200 to 300
            // still triggers a rebuild, although both clamp to 128.
            if (root == null || builtSize != ReefClientPlugin.HudSize.Value)
            {
                // After a failed build the method returns early, so the visibility step does not
                // run on this frame.
                try { Build(mm); } catch (Exception e) { ReefClientPlugin.Log.LogWarning("favor hud: " + e.GetType().Name + ": " + e.Message); return; }
            }
            // For example, with no count yet and HiddenUntilFirstFavor true, on is false and the
            // root stays hidden; setting the option false shows an empty counter.
            bool on = EverReceived || !ReefClientPlugin.HiddenUntilFirstFavor.Value;
            if (root.activeSelf != on)
            {
                root.SetActive(on);
            }
        }

        /// <summary>(Re)build the counter under the small minimap at the current HudSize.</summary>
        private static void Build(Minimap mm)
        {
            // Without this, a resize would leave the old counter drawn alongside the new one;
            // Unity removes the destroyed object at the end of the frame.
            if (root != null)
            {
                UnityEngine.Object.Destroy(root);
            }
            // Worked example with the default 28: the container is 84×28, the icon is 28×28
            // starting 14 px from the left, the text starts 46.2 px in, and the font size is 23.8.
            float size = Mathf.Clamp(ReefClientPlugin.HudSize.Value, 8f, 128f);
            builtSize = ReefClientPlugin.HudSize.Value;

            root = new GameObject("ReefFavors", typeof(RectTransform));
            RectTransform rt = root.GetComponent<RectTransform>();
            rt.SetParent(mm.m_smallRoot.transform, false);
            rt.anchorMin = new Vector2(0.5f, 0f);
            rt.anchorMax = new Vector2(0.5f, 0f);
            // The container hangs from its top edge at the minimap's bottom-centre, so a negative
            // HudY moves it down below the map.
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(ReefClientPlugin.HudX.Value, ReefClientPlugin.HudY.Value);
            rt.sizeDelta = new Vector2(size * 3f, size);

            GameObject iconObject = new GameObject("Icon", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            RectTransform iconRect = iconObject.GetComponent<RectTransform>();
            iconRect.SetParent(rt, false);
            iconRect.anchorMin = new Vector2(0f, 0.5f);
            iconRect.anchorMax = new Vector2(0f, 0.5f);
            iconRect.pivot = new Vector2(0f, 0.5f);
            iconRect.anchoredPosition = new Vector2(size * 0.5f, 0f);
            iconRect.sizeDelta = new Vector2(size, size);
            icon = iconObject.GetComponent<Image>();
            icon.raycastTarget = false;
            icon.preserveAspect = true;
            Sprite eye = LoadSprite();
            if (eye != null)
            {
                icon.sprite = eye;
            }
            else
            {
                icon.color = new Color(0.95f, 0.8f, 0.35f, 0.9f);    // plain gold square when the eye is missing
            }

            GameObject countObject = new GameObject("Count", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
            RectTransform countRect = countObject.GetComponent<RectTransform>();
            countRect.SetParent(rt, false);
            countRect.anchorMin = new Vector2(0f, 0f);
            countRect.anchorMax = new Vector2(1f, 1f);
            countRect.pivot = new Vector2(0f, 0.5f);
            // The icon ends at 1.5 × size, so starting the text at 1.65 × size leaves a small gap
            // between the eye and the number.
            countRect.offsetMin = new Vector2(size * 1.65f, 0f);
            countRect.offsetMax = new Vector2(0f, 0f);
            label = countObject.GetComponent<TextMeshProUGUI>();
            TMP_Text biome = mm.m_biomeNameSmall;
            if (biome != null)
            {
                label.font = biome.font;
                label.fontSharedMaterial = biome.fontSharedMaterial;
                label.color = biome.color;
            }
            else
            {
                label.color = new Color(0.95f, 0.85f, 0.5f, 1f);
            }
            label.fontSize = size * 0.85f;
            label.alignment = TextAlignmentOptions.Left;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.raycastTarget = false;
            // The label stays blank until a count has arrived, even when the counter is visible.
            label.text = count >= 0 ? count.ToString() : "";

            ReefClientPlugin.Log.LogInfo("favor hud built under the minimap (size " + size + ", offset "
                + ReefClientPlugin.HudX.Value + "," + ReefClientPlugin.HudY.Value + ", sprite "
                + (eye != null ? "eye.png" : "fallback") + ")");
        }

        /// <summary>The eye icon from the embedded eye.png; loaded once, null when it cannot be read.</summary>
        private static Sprite LoadSprite()
        {
            // spriteTried stops repeated attempts after a failure; every later call then returns
            // null and Build falls back to the gold square.
            if (sprite != null || spriteTried)
            {
                return sprite;
            }
            spriteTried = true;
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ReefClient.Resources.eye.png"))
                {
                    if (stream == null)
                    {
                        ReefClientPlugin.Log.LogWarning("favor hud: embedded eye.png not found");
                        return null;
                    }
                    // Stream.Read may return fewer bytes than requested, so reading loops until
                    // the buffer is full or the stream reports no more data.
                    byte[] data = new byte[stream.Length];
                    int read = 0;
                    while (read < data.Length)
                    {
                        int got = stream.Read(data, read, data.Length - read);
                        if (got <= 0)
                        {
                            break;
                        }
                        read += got;
                    }
                    // The 2×2 size is only a starting point, because a successful LoadImage
                    // resizes the texture to the decoded image.
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    // The call goes through reflection, so a missing overload gives a logged
                    // warning and the fallback square rather than an exception at the call.
                    MethodInfo loadImage = typeof(ImageConversion).GetMethod("LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]) });
                    if (loadImage == null)
                    {
                        ReefClientPlugin.Log.LogWarning("favor hud: ImageConversion.LoadImage(Texture2D, byte[]) not found");
                        return null;
                    }
                    if (!(bool)loadImage.Invoke(null, new object[] { tex, data }))
                    {
                        ReefClientPlugin.Log.LogWarning("favor hud: eye.png did not decode");
                        return null;
                    }
                    tex.filterMode = FilterMode.Bilinear;
                    // The sprite covers the whole decoded texture, pivots at its centre and uses
                    // 100 pixels per unit.
                    sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
                    return sprite;
                }
            }
            catch (Exception e)
            {
                ReefClientPlugin.Log.LogWarning("favor hud sprite: " + e.GetType().Name + ": " + e.Message);
                return null;
            }
        }
    }
}
