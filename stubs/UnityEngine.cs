// Stand-in for the Unity engine: objects and components, translation-only transforms, the maths and assets
// that src uses, scene loading, and a frame step that advances time and runs Update, as the player loop does.
using System.Globalization;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>Live GameObjects and ScriptableObjects, in creation order.</summary>
        internal static readonly List<Object> All = new();
        internal bool destroyed, persistent;
        public string name = "";

        /// <summary>
        /// Destroy takes effect at once here, removing components and children immediately; Unity
        /// defers destruction to the end of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            // The == here is plain reference equality, so a destroyed object is still not null,
            // unlike in Unity, where it compares equal to null.
            if (obj == null || obj.destroyed) return;
            obj.destroyed = true;
            if (obj is Component component) { component.gameObject.components.Remove(component); Send(component, "OnDestroy"); return; }
            var gameObject = (GameObject)obj;
            foreach (var child in gameObject.transform.children.ToArray()) Destroy(child.gameObject);
            foreach (var each in gameObject.components.ToArray()) Destroy(each);
            gameObject.transform.SetParent(null);
            All.Remove(obj);
        }
        public static void DontDestroyOnLoad(Object target) => target.persistent = true;
        public static T FindObjectOfType<T>() where T : Component => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Component =>
            All.OfType<GameObject>().Where(o => o.activeInHierarchy).SelectMany(o => o.components).OfType<T>().ToArray();

        /// <summary>Copies the original's components onto a new object at a world position under a parent.</summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent)
        {
            var copy = new GameObject(original.name + "(Clone)") { layer = original.layer, tag = original.tag };
            copy.transform.SetParent(parent, false);
            copy.transform.position = position;
            // Only the root's components are copied here, shallowly, and Awake is sent to each
            // copy; Unity also clones the children and remaps references inside the hierarchy.
            foreach (var component in original.components) copy.Attach(component.Copy());
            return copy;
        }

        internal static void Send(Component component, string message) =>
            component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
                ?.Invoke(component, BindingFlags.DoNotWrapExceptions, null, null, null);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        public readonly Transform transform;
        public int layer;
        public string tag = "Untagged";
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            All.Add(this);
        }
        /// <summary>
        /// SetActive only flips the flag here and sends no OnEnable or OnDisable, as Unity does.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
        public T AddComponent<T>() where T : Component, new() => (T)Attach(new T());
        public Component AddComponent(Type type) => Attach((Component)Activator.CreateInstance(type, true));
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var primitive = new GameObject(type.ToString());
            primitive.AddComponent<MeshRenderer>();
            primitive.AddComponent<BoxCollider>();
            return primitive;
        }
        internal Component Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            // Awake is sent here even to an inactive object, and Start is never sent; Unity waits
            // for activation before Awake and calls Start before the first Update.
            Send(component, "Awake");
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        internal Component Copy() => (Component)MemberwiseClone();
    }

    public class MonoBehaviour : Component { }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Vector3 localScale = new(1, 1, 1);
        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : value - parent.position;
        }
        /// <summary>
        /// Only translation is applied: rotation and localScale are ignored, unlike Unity's
        /// TransformPoint.
        /// </summary>
        public Vector3 TransformPoint(Vector3 point) => position + point;
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            var world = position;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) position = world;
        }
    }

    public abstract class Collider : Component
    {
        public abstract Vector3 ClosestPoint(Vector3 position);
    }

    /// <summary>A box of the given size centred on its transform.</summary>
    public sealed class BoxCollider : Collider
    {
        public Vector3 size = new(1, 1, 1);
        public override Vector3 ClosestPoint(Vector3 position)
        {
            var centre = transform.position;
            return new Vector3(Math.Clamp(position.x, centre.x - size.x / 2, centre.x + size.x / 2),
                Math.Clamp(position.y, centre.y - size.y / 2, centre.y + size.y / 2), Math.Clamp(position.z, centre.z - size.z / 2, centre.z + size.z / 2));
        }
    }

    public sealed class Rigidbody : Component { public bool isKinematic, useGravity = true; }
    public sealed class AudioSource : Component { public bool playOnAwake = true; public float spatialBlend; }
    public sealed class Camera : Component { }
    public sealed class MeshRenderer : Component { public Material sharedMaterial; }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            var instance = new T();
            All.Add(instance);
            return instance;
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All.OfType<T>().ToArray();
    }

    public sealed class Mesh : Object { }
    public sealed class Shader : Object { public static Shader Find(string name) => new() { name = name }; }
    public sealed class Material(Shader shader) : Object { public Shader shader = shader; public Color color; }
    public sealed class AudioClip : Object
    {
        public float[] samples;
        public int channels, frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = new float[lengthSamples * channels], channels = channels, frequency = frequency };
        public bool SetData(float[] data, int offsetSamples) { data.CopyTo(samples, offsetSamples); return true; }
    }
    public enum TextureFormat { RGBA32 }
    public sealed class Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : Object
    {
        public readonly Color[] pixels = new Color[width * height];
        public void SetPixels(Color[] colors) => colors.CopyTo(pixels, 0);
        public void Apply() { }
    }
    public sealed class Sprite : Object
    {
        public Texture2D texture;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new() { texture = texture };
    }
    public enum PrimitiveType { Cube = 3 }

    public readonly record struct Rect(float x, float y, float width, float height);
    public readonly record struct Vector2(float x, float y);
    public readonly record struct Quaternion(float x, float y, float z, float w) { public static Quaternion identity => new(0, 0, 0, 1); }
    public readonly record struct Color(float r, float g, float b, float a = 1)
    {
        public static Color red => new(1, 0, 0);
        public static Color gray => new(.5f, .5f, .5f);
        public static Color yellow => new(1, .92f, .016f);
        public static Color clear => new(0, 0, 0, 0);
    }
    /// <summary>
    /// Equality here is exact, field by field; Unity's == for Vector3 allows a tiny difference.
    /// </summary>
    public readonly record struct Vector3(float x, float y, float z)
    {
        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static float SqrMagnitude(Vector3 vector) => vector.x * vector.x + vector.y * vector.y + vector.z * vector.z;
        public static float Distance(Vector3 a, Vector3 b) => MathF.Sqrt(SqrMagnitude(a - b));
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##}, {2:0.##})", x, y, z);
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Sin(float f) => MathF.Sin(f);
    }

    public static class Time
    {
        public static float realtimeSinceStartup { get; internal set; }
    }

    /// <summary>The player loop: each step advances time and calls Update on every live, active MonoBehaviour.</summary>
    public static class Engine
    {
        public static void Step(float seconds)
        {
            Time.realtimeSinceStartup += seconds;
            foreach (var behaviour in Object.FindObjectsOfType<MonoBehaviour>())
                if (!behaviour.destroyed) Object.Send(behaviour, "Update");
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>Destroys every object not kept by DontDestroyOnLoad, as a new scene does.</summary>
        public static void LoadScene(string sceneName)
        {
            // The scene name is ignored and the unload happens at once; Unity loads the named
            // scene and completes the load in the next frame.
            foreach (var obj in Object.All.OfType<GameObject>().Where(o => !o.persistent && o.transform.parent == null).ToArray()) Object.Destroy(obj);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);
    public class UnityEvent<T0>
    {
        private UnityAction<T0> calls;
        public void AddListener(UnityAction<T0> call) => calls += call;
        public void Invoke(T0 arg0) => calls?.Invoke(arg0);
    }
}
