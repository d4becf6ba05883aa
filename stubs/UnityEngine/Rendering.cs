// Stand-in for UnityEngine's rendering types (renderers, Camera, Light, textures, Sprite, Font): plain values, nothing is drawn.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;

        /// <summary>World axis-aligned box around the unit cube centred on the transform's origin.</summary>
        public Bounds bounds
        {
            get
            {
                var t = transform;
                // Unlike Unity, which bounds the renderer's actual mesh, this stub always boxes
                // the same unit cube under the transform, whatever is attached to the GameObject.
                var result = new Bounds(t.TransformPoint(new Vector3(-0.5f, -0.5f, -0.5f)), Vector3.zero);
                for (var corner = 1; corner < 8; corner++)
                {
                    result.Encapsulate(t.TransformPoint(new Vector3(
                        (corner & 1) == 0 ? -0.5f : 0.5f,
                        (corner & 2) == 0 ? -0.5f : 0.5f,
                        (corner & 4) == 0 ? -0.5f : 0.5f)));
                }
                return result;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    /// <summary>
    /// Unity's MeshFilter holds a mesh; this stub has no members at all.
    /// </summary>
    public class MeshFilter : Component { }

    /// <summary>
    /// This stub Collider has no members, unlike Unity's, which has enabled, isTrigger and bounds.
    /// </summary>
    public class Collider : Component { }

    public class BoxCollider : Collider { }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        /// <summary>Plain and settable in the stand-in; the engine finds the camera tagged MainCamera.</summary>

        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float aspect { get; set; } = 16f / 9f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new(0.19f, 0.3f, 0.47f, 0f);
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;

        /// <summary>(0,0) bottom left to (1,1) top right; z is the distance in front of the camera in world units.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            // Camera space from position and rotation only; the camera's scale does not matter.
            var p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            if (orthographic)
                return new(p.x / (2f * orthographicSize * aspect) + 0.5f, p.y / (2f * orthographicSize) + 0.5f, p.z);
            var h = MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new(p.x / (p.z * h * aspect) * 0.5f + 0.5f, p.y / (p.z * h) * 0.5f + 0.5f, p.z);
        }
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2 }

    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public int cullingMask { get; set; } = -1;
    }

    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    /// <summary>Pixels kept in memory, rows bottom to top; no upload happens.</summary>
    public class Texture2D : Texture
    {
        private Color32[] pixels;
        private bool readable = true;
        private readonly TextureFormat format;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            if (width < 0 || height < 0) throw new ArgumentException("Texture size must not be negative.");
            this.width = width;
            this.height = height;
            this.format = format;
            pixels = new Color32[width * height];
        }

        // Like the engine, once Apply(..., true) has run the CPU copy may no longer be read or written.
        private void RequireReadable()
        {
            if (!readable) throw new InvalidOperationException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");
        }

        public Il2CppStructArray<Color32> GetPixels32()
        {
            RequireReadable();
            return new Il2CppStructArray<Color32>((Color32[])pixels.Clone());
        }

        public void SetPixels32(Il2CppStructArray<Color32> colors) => SetPixels32(colors?.ToArray());

        public void SetPixels32(Color32[] colors)
        {
            RequireReadable();
            if (colors == null || colors.Length != pixels.Length)
                throw new ArgumentException($"SetPixels32 needs {pixels.Length} colors for a {width}x{height} texture.");
            pixels = (Color32[])colors.Clone();
        }

        public void Apply() => Apply(true, false);

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            // Only makeNoLongerReadable has an effect here and updateMipmaps is ignored, while
            // Unity uploads the pixels to the GPU and rebuilds mipmaps when asked.
            if (makeNoLongerReadable) readable = false;
        }

        internal override void OnCloned(System.Collections.Generic.IReadOnlyDictionary<Object, Object> map) =>
            pixels = (Color32[])pixels.Clone();
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        /// <summary>In pixels from the rect's bottom left, as the engine reports it (Create takes it normalised).</summary>
        public Vector2 pivot { get; private set; }

        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new()
        {
            texture = texture,
            rect = rect,
            pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
            pixelsPerUnit = pixelsPerUnit,
        };
    }

    public class Font : Object { }
}
