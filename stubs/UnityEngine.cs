// Stand-in for the Unity engine (UnityEngine): a plain replacement written from what src/ calls, not
// the engine. Objects, components and a frame loop that calls Awake, Start, Update, LateUpdate and
// OnDestroy; RectTransforms place points by their parents' anchored positions as 2D offsets;
// nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string objectName = string.Empty;

        internal bool Destroyed { get; private set; }

        public virtual string name
        {
            get => objectName;
            set => objectName = value;
        }

        /// <summary>Destroys at once: a component is taken off its object, an object with its children.</summary>
        public static void Destroy(Object? target)
        {
            if (target is null || target.Destroyed)
                return;
            // Unity delays the actual destruction until after the current Update loop, so the
            // object still reads as non-null until then; here it is marked and torn down at once,
            // so it reads as null straight away.
            target.Destroyed = true;
            target.OnDestroyed();
        }

        internal virtual void OnDestroyed()
        {
        }

        // A destroyed object compares equal to null, as src/ expects of the engine.
        public static bool operator ==(Object? left, Object? right)
        {
            var leftGone = left is null || left.Destroyed;
            var rightGone = right is null || right.Destroyed;
            return leftGone || rightGone ? leftGone && rightGone : ReferenceEquals(left, right);
        }

        public static bool operator !=(Object? left, Object? right) => !(left == right);

        public override bool Equals(object? other) => other is Object target && this == target;

        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? AddComponent<RectTransform>() : AddComponent<Transform>();
            foreach (var type in components.Where(type => !typeof(Transform).IsAssignableFrom(type)))
                AddComponent(type);
        }

        public int layer { get; set; }
        public Transform transform { get; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes: Unity also calls OnEnable or OnDisable on the object's
        /// behaviours, which this stub never does.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour)
                Engine.Add(behaviour);
            // Awake is called at once even when the object is inactive; Unity waits until the
            // object is first activated.
            Engine.Call(component, "Awake");
            return component;
        }

        public T? GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();

        internal void Remove(Component component) => components.Remove(component);

        internal override void OnDestroyed()
        {
            foreach (var child in transform.Children.ToArray())
                Destroy(child.gameObject);
            foreach (var component in components.ToArray())
                Destroy(component);
            transform.SetParent(null, false);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T? GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        public T? GetComponentInParent<T>() where T : class
        {
            for (Transform? current = transform; current != null; current = current.parent)
            {
                var found = current.GetComponent<T>();
                if (found != null)
                    return found;
            }

            return null;
        }

        public T? GetComponentInChildren<T>() where T : class => GetComponentsInChildren<T>().FirstOrDefault();

        /// <summary>
        /// Inactive objects are included here, unlike Unity's GetComponentsInChildren, which skips
        /// them unless includeInactive is true; Unity also returns an array rather than a lazy
        /// sequence.
        /// </summary>
        public IEnumerable<T> GetComponentsInChildren<T>() where T : class
        {
            var own = GetComponent<T>();
            if (own != null)
                yield return own;
            foreach (var child in transform.Children)
            {
                foreach (var found in child.GetComponentsInChildren<T>())
                    yield return found;
            }
        }

        internal override void OnDestroyed()
        {
            Engine.Call(this, "OnDestroy");
            gameObject.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Started { get; set; }
    }

    /// <summary>The frame loop, the part of the engine that the example and the tests drive.</summary>
    public static class Engine
    {
        public const float FrameStep = 1f / 60f;

        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();

        /// <summary>
        /// Runs one frame over the behaviours alive at its start: Start once for each, then Update,
        /// then LateUpdate, each on active behaviours only; then advances the clock.
        /// </summary>
        public static void RunFrame()
        {
            Behaviours.RemoveAll(behaviour => behaviour.Destroyed);
            var snapshot = Behaviours.ToArray();
            foreach (var behaviour in snapshot.Where(IsActive).Where(behaviour => !behaviour.Started))
            {
                behaviour.Started = true;
                Call(behaviour, "Start");
            }

            foreach (var behaviour in snapshot.Where(IsActive))
                Call(behaviour, "Update");
            foreach (var behaviour in snapshot.Where(IsActive))
                Call(behaviour, "LateUpdate");

            // The clock advances by a fixed 1/60 second per frame, not by real elapsed time as
            // Unity's unscaled clock does.
            Time.unscaledDeltaTime = FrameStep;
            Time.unscaledTime += FrameStep;
        }

        internal static void Add(MonoBehaviour behaviour) => Behaviours.Add(behaviour);

        internal static void Call(Component component, string message)
        {
            var method = component.GetType().GetMethod(
                message,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null,
                Type.EmptyTypes,
                null);
            if (method == null)
                return;
            try
            {
                method.Invoke(component, null);
            }
            catch (TargetInvocationException exception) when (exception.InnerException != null)
            {
                // The engine logs a behaviour's exception and goes on with the frame.
                Console.Error.WriteLine($"{component.GetType().Name}.{message}: {exception.InnerException}");
            }
        }

        private static bool IsActive(MonoBehaviour behaviour) =>
            !behaviour.Destroyed && behaviour.enabled && behaviour.gameObject.activeInHierarchy;
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; } = Engine.FrameStep;
    }

    public class Transform : Component
    {
        private readonly List<Transform> children = new List<Transform>();

        public Transform? parent { get; private set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        internal IReadOnlyList<Transform> Children => children;

        /// <summary>
        /// worldPositionStays is ignored and positions are never adjusted on reparenting, unlike
        /// Unity, which keeps the world position when it is true.
        /// </summary>
        public void SetParent(Transform? newParent, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        /// <summary>
        /// Only a direct child's exact name is matched; Unity's Find also follows paths such as
        /// "a/b".
        /// </summary>
        public Transform? Find(string childName) => children.FirstOrDefault(child => child.name == childName);
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        /// <summary>The rectangle in its own space, whose origin is the pivot.</summary>
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        public Vector3 TransformPoint(Vector3 point)
        {
            var origin = Origin();
            return new Vector3(point.x + origin.x, point.y + origin.y, point.z);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var origin = Origin();
            return new Vector3(point.x - origin.x, point.y - origin.y, point.z);
        }

        private Vector2 Origin()
        {
            var origin = Vector2.zero;
            for (Transform? current = this; current != null; current = current.parent)
            {
                if (current is RectTransform rectTransform)
                    origin = new Vector2(origin.x + rectTransform.anchoredPosition.x, origin.y + rectTransform.anchoredPosition.y);
            }

            return origin;
        }
    }

    public sealed class Canvas : Behaviour
    {
        public bool overrideSorting { get; set; }
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    public class Material : Object
    {
        private readonly Dictionary<int, object> properties;

        public Material()
        {
            properties = new Dictionary<int, object>();
        }

        public Material(Material source)
        {
            properties = new Dictionary<int, object>(source.properties);
        }

        /// <summary>A property exists once it has been given a value, as a shader would declare it.</summary>
        public bool HasProperty(int id) => properties.ContainsKey(id);

        public void SetFloat(int id, float value) => properties[id] = value;

        public void SetColor(int id, Color value) => properties[id] = value;

        public float GetFloat(int id) => properties.TryGetValue(id, out var value) && value is float number ? number : 0f;
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color white => new Color(1f, 1f, 1f, 1f);

        public static Color Lerp(Color from, Color to, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(
                from.r + ((to.r - from.r) * t),
                from.g + ((to.g - from.g) * t),
                from.b + ((to.b - from.b) * t),
                from.a + ((to.a - from.a) * t));
        }

        public static void RGBToHSV(Color color, out float hue, out float saturation, out float value)
        {
            var max = Math.Max(color.r, Math.Max(color.g, color.b));
            var min = Math.Min(color.r, Math.Min(color.g, color.b));
            var delta = max - min;
            value = max;
            saturation = max > 0f ? delta / max : 0f;
            if (delta <= 0f)
                hue = 0f;
            else if (max == color.r)
                hue = Mathf.Repeat((color.g - color.b) / delta / 6f, 1f);
            else if (max == color.g)
                hue = (((color.b - color.r) / delta) + 2f) / 6f;
            else
                hue = (((color.r - color.g) / delta) + 4f) / 6f;
        }

        public static Color HSVToRGB(float hue, float saturation, float value)
        {
            var sector = Mathf.Repeat(hue, 1f) * 6f;
            var chroma = value * saturation;
            var second = chroma * (1f - Math.Abs((sector % 2f) - 1f));
            var lowest = value - chroma;
            var (red, green, blue) = (int)sector switch
            {
                0 => (chroma, second, 0f),
                1 => (second, chroma, 0f),
                2 => (0f, chroma, second),
                3 => (0f, second, chroma),
                4 => (second, 0f, chroma),
                _ => (chroma, 0f, second),
            };
            return new Color(red + lowest, green + lowest, blue + lowest, 1f);
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);

        public static implicit operator Vector3(Vector2 vector) => new Vector3(vector.x, vector.y, 0f);
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 one => new Vector3(1f, 1f, 1f);
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; }
        public float y { get; }
        public float width { get; }
        public float height { get; }
        public Vector2 center => new Vector2(x + (width / 2f), y + (height / 2f));
    }

    public static class Mathf
    {
        public static int Min(int left, int right) => Math.Min(left, right);
        public static float Max(float left, float right) => Math.Max(left, right);
        public static float Abs(float value) => Math.Abs(value);
        public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);

        /// <summary>Wraps t into [0, length).</summary>
        public static float Repeat(float t, float length) => Clamp(t - ((float)Math.Floor(t / length) * length), 0f, length);

        /// <summary>
        /// Eases current toward target like a critically damped spring that settles in about
        /// smoothTime seconds, never passing the target; velocity carries over between calls.
        /// </summary>
        public static float SmoothDamp(float current, float target, ref float currentVelocity, float smoothTime, float maxSpeed, float deltaTime)
        {
            var stiffness = 2f / Math.Max(0.0001f, smoothTime);
            var acceleration = (stiffness * stiffness * (target - current)) - (2f * stiffness * currentVelocity);
            currentVelocity = Clamp(currentVelocity + (acceleration * deltaTime), -maxSpeed, maxSpeed);
            var next = current + (currentVelocity * deltaTime);
            if ((target - current) * (target - next) <= 0f)
            {
                currentVelocity = 0f;
                return target;
            }

            return next;
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public sealed class Image : Graphic
    {
    }
}
