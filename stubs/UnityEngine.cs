// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI), which cannot run here: objects, a transform
// hierarchy with rectangles, the input and time of one frame (set by whoever plays the host's frame), a sphere
// for a collider, and PNG loading that reads only the image's size. Nothing is drawn.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Object
    {
        private static int lastId;
        private readonly int id = ++lastId;
        internal bool destroyed;
        public string name { get; set; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;

        /// <summary>Marks the object destroyed; a game object also leaves its parent.</summary>
        public static void Destroy(Object target)
        {
            // Destruction happens at once here, unlike Unity, which defers it until after the
            // current frame's update; children and components are not marked destroyed in this
            // stub.
            target.destroyed = true;
            if (target is GameObject gameObject) gameObject.transform.SetParent(null, false);
        }
    }

    public sealed class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message) { }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new();
        public GameObject(string name) { this.name = name; transform = new Transform { gameObject = this }; }
        public int layer { get; set; }
        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;
        public void SetActive(bool value) => activeSelf = value;

        /// <summary>A RectTransform takes the place of the plain transform, as in Unity.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            if (component is Transform replacement) transform = replacement; else components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : class => transform as T ?? components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive) where T : class
        {
            if (destroyed) throw new MissingReferenceException($"The object of type 'GameObject' ({name}) has been destroyed.");
            // Only the active flags from this object down are checked; Unity also skips the search
            // when an ancestor is inactive.
            if (!activeSelf && !includeInactive) return null;
            T found = GetComponent<T>();
            for (int i = 0; found == null && i < transform.childCount; i++) found = transform.GetChild(i).gameObject.GetComponentInChildren<T>(includeInactive);
            return found;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component
    {
        private readonly List<Transform> children = new();
        public Transform parent { get; private set; }
        public Vector3 position { get; set; }
        public Vector3 forward { get; set; } = new Vector3(0f, 0f, 1f);
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// worldPositionStays is ignored, and position is a stored value that never follows a
        /// parent, unlike Unity.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = newParent;
            parent?.children.Add(this);
        }

        public void SetAsLastSibling() => SetParent(parent, false);
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }

        /// <summary>The anchored share of the parent's rectangle plus the offsets; a root's size is its offsets alone.</summary>
        public Rect rect
        {
            get
            {
                // x and y are always 0 here; Unity offsets them by the pivot.
                Rect outer = parent is RectTransform owner ? owner.rect : default;
                return new Rect(0f, 0f, outer.width * (anchorMax.x - anchorMin.x) + offsetMax.x - offsetMin.x,
                    outer.height * (anchorMax.y - anchorMin.y) + offsetMax.y - offsetMin.y);
            }
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0f, 0f);
        public static Vector2 one => new(1f, 1f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1f, 1f, 1f, 1f);
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        /// <summary>
        /// The direction is kept as given; Unity's Ray normalizes it.
        /// </summary>
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction; }
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
    }

    public class Collider : Component
    {
        /// <summary>The collider's shape here is a sphere of radius 0.5 around its transform's position.</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            Vector3 d = ray.direction, c = transform.position;
            float x = c.x - ray.origin.x, y = c.y - ray.origin.y, z = c.z - ray.origin.z;
            float along = (x * d.x + y * d.y + z * d.z) / MathF.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
            if (along < 0f || along > maxDistance || x * x + y * y + z * z - along * along > 0.25f) return false;
            hitInfo.collider = this;
            return true;
        }
    }

    public class Camera : Component
    {
        /// <summary>
        /// Settable here; Unity's Camera.main is read-only and finds the enabled camera tagged
        /// MainCamera.
        /// </summary>
        public static Camera main { get; set; }
    }

    public enum KeyCode { None, L, UpArrow, DownArrow, PageUp, PageDown, F8, LeftControl, RightControl }

    /// <summary>One frame's input: the keys pressed (and so held) in it, and the text typed in it.</summary>
    public static class Input
    {
        public static readonly HashSet<KeyCode> keysDown = new();
        public static string inputString { get; set; } = "";
        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
        public static bool GetKey(KeyCode key) => keysDown.Contains(key);
    }

    public static class Time
    {
        public static float unscaledTime { get; set; }
    }

    public sealed class Material : Object { }

    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point, Bilinear }
    public enum HideFlags { None, DontUnloadUnusedAsset }

    public sealed class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; }
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// Only the texture is kept; rect, pivot and pixels per unit, which Unity applies to the
        /// sprite, are ignored.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new() { texture = texture };
    }

    public static class ImageConversion
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>Accepts a PNG and takes its size from the header; other bytes are refused.</summary>
        public static bool LoadImage(Texture2D texture, Il2CppStructArray<byte> data, bool markNonReadable)
        {
            // Unity also decodes JPG and loads the pixels; this stub keeps only a PNG's size and
            // ignores markNonReadable.
            byte[] png = data.items;
            if (png.Length < 24 || !png.AsSpan(0, 8).SequenceEqual(Signature)) return false;
            texture.width = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16));
            texture.height = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20));
            return true;
        }
    }
}

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public Color color;
        public bool raycastTarget;
        public Sprite sprite;
        public bool preserveAspect;
    }
}
