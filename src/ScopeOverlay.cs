/*
 * Builds a screen-space overlay that draws an eyepiece texture centred on screen, four opaque
 * black rectangles covering the area around it, and a magnification label below it. The
 * constructor creates everything hidden and disposes of partial work if any step fails. Show
 * recomputes layout only when the screen size changes, rewrites the label only when the zoom
 * changes, and activates the root. Dispose destroys the root and both textures, after which Show
 * and Hide do nothing.
 */
using System;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI;
using UnityEngine;
using UnityEngine.UI;

namespace ScheduleIEndgameArsenal;

internal sealed class ScopeOverlay : IDisposable
{
    private readonly GameObject root;
    private readonly RectTransform eyepiece;
    private readonly RectTransform labelRect;
    private readonly Text label;
    /// <summary>
    /// Order is top, bottom, left, right, as Show lays them out.
    /// </summary>
    private readonly RectTransform[] shades = new RectTransform[4];
    private Texture2D lensTexture;
    private Texture2D blackTexture;
    private bool disposed;
    private int width;
    private int height;
    /// <summary>
    /// Starts at -1, so the first Show with any other zoom writes the label.
    /// </summary>
    private float magnification = -1;
    internal bool IsAlive => !disposed && root != null;
    internal bool IsVisible => IsAlive && root.activeSelf;

    /// <summary>
    /// Sorting order 250 with a CanvasGroup that blocks no raycasts, so the overlay never takes
    /// input.
    /// </summary>
    internal ScopeOverlay()
    {
        root = new("Endgame Arsenal Sniper Eyepiece");
        try
        {
            root.AddComponent<RectTransform>();
            var canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 250;
            var group = root.AddComponent<CanvasGroup>();
            group.interactable = false;
            group.blocksRaycasts = false;
            root.SetActive(false);

            // A single opaque black pixel stretched over each shade rectangle.
            blackTexture = MakeTexture("EndgameArsenal_ScopeOutside", 1, [0, 0, 0, 255]);
            // Generate must return at least Size × Size × 4 bytes, because MakeTexture reads four
            // bytes per pixel.
            lensTexture = MakeTexture("EndgameArsenal_ScopeEyepiece", ScopeOverlayPixels.Size, ScopeOverlayPixels.Generate());
            for (int i = 0; i < shades.Length; i++) shades[i] = MakeImage("Opaque outside " + i, root.transform, blackTexture);
            eyepiece = MakeImage("Lens and reticle", root.transform, lensTexture);

            labelRect = NewRect("Magnification", root.transform);
            label = labelRect.gameObject.AddComponent<Text>();
            label.raycastTarget = false;
            label.alignment = TextAnchor.MiddleCenter;
            label.color = new Color(.79f, .83f, .84f, 1);
            label.supportRichText = false;
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            label.verticalOverflow = VerticalWrapMode.Overflow;
            // Uses the HUD's FPS label font when it exists, otherwise the built-in legacy font.
            HUD hud = Singleton<HUD>.Instance;
            label.font = hud != null && hud.fpsLabel != null && hud.fpsLabel.font != null
                ? hud.fpsLabel.font : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    internal void Show(float zoom)
    {
        if (!IsAlive) return;
        int newWidth = Screen.width;
        int newHeight = Screen.height;
        if (newWidth <= 0 || newHeight <= 0) { Hide(); return; }
        // E.g. 1920×1080 gives diameter 972, side shades 474 wide and top and bottom shades 54
        // high; the top shade centres at y 513, covering 486 to 540. The font size is 18, and the
        // label sits at y −513 sized 972 by 54.
        if (newWidth != width || newHeight != height)
        {
            width = newWidth;
            height = newHeight;
            float diameter = Math.Min(width, height) * .9f;
            float shadeWidth = (width - diameter) * .5f;
            float shadeHeight = (height - diameter) * .5f;
            Layout(eyepiece, 0, 0, diameter, diameter);
            Layout(shades[0], 0, (diameter + shadeHeight) * .5f, width, shadeHeight);
            Layout(shades[1], 0, -(diameter + shadeHeight) * .5f, width, shadeHeight);
            Layout(shades[2], -(diameter + shadeWidth) * .5f, 0, shadeWidth, diameter);
            Layout(shades[3], (diameter + shadeWidth) * .5f, 0, shadeWidth, diameter);
            label.fontSize = (int)Math.Clamp(Math.Round(height / 60.0), 13, 24);
            Layout(labelRect, 0, -diameter * .5f - shadeHeight * .5f, Math.Max(diameter, 280), Math.Max(shadeHeight, label.fontSize * 1.8f));
        }
        if (magnification != zoom)
        {
            magnification = zoom;
            // The "0" format rounds, so a zoom of 7.6 shows as 8.
            label.text = $"{zoom:0}×  ·  Scroll to zoom";
        }
        if (!root.activeSelf) root.SetActive(true);
    }

    internal void Hide()
    {
        if (IsAlive && root.activeSelf) root.SetActive(false);
    }

    /// <summary>
    /// Safe to call repeatedly; the textures use HideAndDontSave, so they are destroyed explicitly.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        if (root != null) { root.SetActive(false); UnityEngine.Object.Destroy(root); }
        if (lensTexture != null) UnityEngine.Object.Destroy(lensTexture);
        if (blackTexture != null) UnityEngine.Object.Destroy(blackTexture);
        lensTexture = null;
        blackTexture = null;
    }

    private static RectTransform NewRect(string name, Transform parent)
    {
        var rect = new GameObject(name).AddComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(.5f, .5f);
        return rect;
    }

    private static RectTransform MakeImage(string name, Transform parent, Texture texture)
    {
        RectTransform rect = NewRect(name, parent);
        RawImage image = rect.gameObject.AddComponent<RawImage>();
        image.texture = texture;
        image.color = Color.white;
        image.raycastTarget = false;
        return rect;
    }

    /// <summary>
    /// Positions are offsets from the screen centre, because NewRect puts anchors and pivot there.
    /// </summary>
    private static void Layout(RectTransform rect, float x, float y, float width, float height)
    {
        rect.anchoredPosition = new(x, y);
        rect.sizeDelta = new(width, height);
    }

    /// <summary>
    /// Reads RGBA bytes in order, four per pixel. Apply with makeNoLongerReadable true uploads the
    /// texture and drops its CPU copy, and the texture is destroyed if filling fails.
    /// </summary>
    private static Texture2D MakeTexture(string name, int side, byte[] rgba)
    {
        var texture = new Texture2D(side, side, TextureFormat.RGBA32, false)
        {
            name = name,
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave
        };
        try
        {
            var pixels = new Il2CppStructArray<Color32>(side * side);
            for (int i = 0; i < pixels.Length; i++)
            {
                int offset = i * 4;
                pixels[i] = new(rgba[offset], rgba[offset + 1], rgba[offset + 2], rgba[offset + 3]);
            }
            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            return texture;
        }
        catch
        {
            UnityEngine.Object.Destroy(texture);
            throw;
        }
    }
}
