// Stand-in for the game engine's object model (UnityEngine): objects, game objects, components and
// transforms in one scene, with cloning and activation. Not the engine itself.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aGone = !a, bGone = !b;
            return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Clones the object with its children; worldPositionStays keeps the original's world pose
        /// under the new parent, else its local pose.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            var copy = Clone(original);
            copy.transform.SetParent(parent, false);
            if (worldPositionStays)
            {
                copy.transform.position = original.transform.position;
                copy.transform.rotation = original.transform.rotation;
            }
            return Awaken(copy, original);
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var copy = Clone(original);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            return Awaken(copy, original);
        }

        static GameObject Awaken(GameObject copy, GameObject original)
        {
            copy.name = original.name + "(Clone)";
            copy.Wake();
            return copy;
        }

        /// <summary>
        /// Copies name, tag, layer, active state, local pose and every component with its field
        /// values, then the children, depth first.
        /// </summary>
        static GameObject Clone(GameObject original)
        {
            var copy = new GameObject(original.name) { layer = original.layer, tag = original.tag };
            copy.activeSelf = original.activeSelf;
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            foreach (var source in original.components.Where(c => !(c is Transform)))
            {
                var component = (Component)Activator.CreateInstance(source.GetType(), true);
                // Every instance field, private ones included, is copied by plain assignment, so a
                // field that points at an object inside the original, such as one of its children,
                // still points there in the copy; Unity copies only serialized fields and
                // redirects references within the cloned hierarchy to their copies.
                for (var t = source.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(component, f.GetValue(source));
                copy.Attach(component);
            }
            foreach (Transform child in original.transform) Clone(child.gameObject).transform.SetParent(copy.transform, false);
            return copy;
        }

        // One scene only: destruction takes effect at once.
        public static void Destroy(Object obj) => obj?.OnDestroy();
        public static void DestroyImmediate(Object obj) => obj?.OnDestroy();
        // There is no other scene to load, so every object already lives on.
        public static void DontDestroyOnLoad(Object target) { }

        internal virtual void OnDestroy() => destroyed = true;
    }

    public class Component : Object
    {
        internal bool awoken;

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public bool CompareTag(string tag) => gameObject.CompareTag(tag);

        public T GetComponentInParent<T>()
        {
            // Inactive objects are searched too, whereas Unity's GetComponentInParent without its
            // includeInactive argument passes over inactive ones.
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        internal override void OnDestroy()
        {
            base.OnDestroy();
            gameObject.components.Remove(this);
        }

        // Runs the component's own Awake, private ones included, once.
        internal void Wake()
        {
            if (awoken || !gameObject.activeInHierarchy) return;
            awoken = true;
            for (var t = GetType(); t != typeof(Component); t = t.BaseType)
            {
                // Only Awake is called; unlike Unity, nothing here runs OnEnable or Start.
                var awake = t.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (awake != null) { awake.Invoke(this, null); return; }
            }
        }
    }

    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }

    public class GameObject : Object
    {
        /// <summary>Every game object not yet destroyed; the raycasts search it.</summary>
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            Scene.Add(this);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag, whereas Unity throws for a tag that the project does
        /// not define.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public bool CompareTag(string tag) => this.tag == tag;

        /// <summary>Turning an object on wakes the components under it that have not woken yet.</summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            Wake();
        }

        internal void Wake()
        {
            if (!activeInHierarchy) return;
            foreach (var c in components.ToList()) c.Wake();
            foreach (Transform child in transform) child.gameObject.Wake();
        }

        internal void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            component.Wake();
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            if (!includeInactive && !activeInHierarchy) return found.ToArray();
            found.AddRange(components.OfType<T>());
            foreach (Transform child in transform) found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            return found.ToArray();
        }

        internal override void OnDestroy()
        {
            if (destroyed) return;
            base.OnDestroy();
            foreach (Transform child in transform) child.gameObject.OnDestroy();
            foreach (var c in components.ToList()) c.OnDestroy();
            transform.SetParent(null, false);
            Scene.Remove(this);
        }
    }

    public class Transform : Component, IEnumerable
    {
        readonly List<Transform> _children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        /// <summary>
        /// There is no scale here, so a point moves only by position and rotation; Unity's
        /// TransformPoint also applies the scale of the hierarchy.
        /// </summary>
        public Vector3 TransformPoint(Vector3 point) => position + rotation * point;
        public Vector3 InverseTransformPoint(Vector3 point) => Quaternion.Inverse(rotation) * (point - position);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            parent?._children.Remove(this);
            parent = newParent;
            newParent?._children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        // A copy, so that children may be moved while they are walked.
        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();
    }
}
