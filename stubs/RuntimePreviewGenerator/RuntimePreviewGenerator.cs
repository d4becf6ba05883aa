// Stand-in for RuntimePreviewGenerator: a plain renderer that fills the viewport rectangle of each enabled
// renderer on the preview layer, so a framed model covers pixels and leaves the corners clear.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2Cpp
{
    public static class RuntimePreviewGenerator
    {
        public const int PREVIEW_LAYER = 22;
        public static readonly Vector3 PREVIEW_POSITION = new(-250f, -250f, -250f);

        public static Vector3 PreviewDirection = new(-.7f, -.4f, -1f);
        public static float Padding;
        public static Color BackgroundColor = new(.3f, .3f, .3f, 1f);
        public static bool OrthographicMode;
        public static bool UseLocalBounds;
        public static float RenderSupersampling = 1f;
        public static bool MarkTextureNonReadable = true;
        public static Camera PreviewRenderCamera;
        public static Camera renderCamera;
        public static Vector3 CamPos;
        public static Quaternion CamRot = Quaternion.identity;

        public static void SetLayerRecursively(Transform obj)
        {
            obj.gameObject.layer = PREVIEW_LAYER;
            for (var i = 0; i < obj.childCount; i++) SetLayerRecursively(obj.GetChild(i));
        }

        /// <summary>The bounds of the enabled renderers, measured in the frame of the given rotation.</summary>
        public static bool CalculateBounds(Transform target, bool shouldIgnoreParticleSystems, Quaternion cameraRotation, ref Bounds bounds)
        {
            // The shouldIgnoreParticleSystems flag is ignored in this stub, while
            // RuntimePreviewGenerator skips particle renderers when it is true.
            var inverse = Quaternion.Inverse(cameraRotation);
            var found = false;
            foreach (var renderer in Drawn(target))
                foreach (var corner in Corners(renderer.bounds))
                {
                    var point = inverse * corner;
                    if (found) bounds.Encapsulate(point);
                    else bounds = new Bounds(point, Vector3.zero);
                    found = true;
                }
            return found;
        }

        /// <summary>Backs the camera off along its own forward so the bounds fill the frame but for the padding.</summary>
        public static void CalculateCameraPosition(Camera camera, Bounds bounds, float padding)
        {
            var extents = bounds.extents;
            var aspect = camera.aspect > 0f ? camera.aspect : 1f;
            var half = Math.Max(extents.y, extents.x / aspect) * (1f + padding);
            camera.orthographicSize = half;
            var distance = camera.orthographic ? extents.z + 1f : half / MathF.Tan(camera.fieldOfView * MathF.PI / 360f) + extents.z;
            camera.transform.position = camera.transform.rotation * (bounds.center - new Vector3(0f, 0f, distance));
            camera.farClipPlane = distance + extents.z + 1f;
        }

        /// <summary>
        /// This stub ignores shouldCloneModel, shouldIgnoreParticleSystems, Padding,
        /// RenderSupersampling and OrthographicMode, and never moves the model to PREVIEW_POSITION
        /// or puts it on the preview layer, so only renderers already on that layer count;
        /// RuntimePreviewGenerator sets the model's layer itself while rendering.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Texture2D GenerateModelPreview(Transform model, int width = 64, int height = 64,
            bool shouldCloneModel = false, bool shouldIgnoreParticleSystems = true)
        {
            var camera = PreviewRenderCamera;
            // With no PreviewRenderCamera this stub returns null, while RuntimePreviewGenerator
            // makes its own camera.
            if (model == null || camera == null) return null;
            var texture = new Texture2D(width, height);
            var pixels = new Color32[width * height];
            Array.Fill(pixels, new Color32(Byte(BackgroundColor.r), Byte(BackgroundColor.g), Byte(BackgroundColor.b), Byte(BackgroundColor.a)));
            foreach (var renderer in Drawn(model))
            {
                if ((camera.cullingMask & (1 << renderer.gameObject.layer)) == 0) continue;
                float left = 1f, right = 0f, bottom = 1f, top = 0f;
                foreach (var corner in Corners(renderer.bounds))
                {
                    var point = camera.WorldToViewportPoint(corner);
                    left = Math.Min(left, point.x); right = Math.Max(right, point.x);
                    bottom = Math.Min(bottom, point.y); top = Math.Max(top, point.y);
                }
                for (var y = Pixel(bottom, height); y < Pixel(top, height); y++)
                    for (var x = Pixel(left, width); x < Pixel(right, width); x++)
                        pixels[y * width + x] = new Color32(200, 200, 200, 255);
            }
            texture.SetPixels32(pixels);
            texture.Apply(false, MarkTextureNonReadable);
            return texture;
        }

        private static IEnumerable<Renderer> Drawn(Transform root)
        {
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
                if (renderer.enabled && renderer.gameObject.activeInHierarchy && renderer.gameObject.layer == PREVIEW_LAYER)
                    yield return renderer;
        }

        private static IEnumerable<Vector3> Corners(Bounds bounds)
        {
            for (var i = 0; i < 8; i++)
                yield return bounds.center + new Vector3(
                    (i & 1) == 0 ? -bounds.extents.x : bounds.extents.x,
                    (i & 2) == 0 ? -bounds.extents.y : bounds.extents.y,
                    (i & 4) == 0 ? -bounds.extents.z : bounds.extents.z);
        }

        private static int Pixel(float viewport, int size) => (int)Math.Round(Math.Clamp(viewport, 0f, 1f) * size);

        private static byte Byte(float channel) => (byte)Math.Round(Math.Clamp(channel, 0f, 1f) * 255f);
    }
}
