// Stand-in for UnityEngine's scene objects (Object, GameObject, Component, Transform, RectTransform,
// Behaviour, MonoBehaviour): a plain in-memory tree with no rendering. Not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        private static int lastId;
        private readonly int id = ++lastId;
        private string objectName;

        public virtual string name { get => objectName; set => objectName = value; }
        public int GetInstanceID() => id;
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            var rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            transform = (Transform)Attach(rect ? new RectTransform() : new Transform());
            foreach (var type in components) if (type != typeof(RectTransform)) AddComponent(type);
            Scene.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => activeSelf = value;

        private Component Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public Component AddComponent(Type type)
        {
            var component = Attach((Component)Activator.CreateInstance(type, true));
            if (component is MonoBehaviour behaviour) PlayerLoop.Start(behaviour);
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component GetComponent(Type type) => components.Find(type.IsInstanceOfType);
        public T GetComponent<T>() where T : Component => (T)GetComponent(typeof(T));

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            var found = new List<Component>();
            Collect(type, includeInactive, found);
            return found.ToArray();
        }

        private void Collect(Type type, bool includeInactive, List<Component> found)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(components.FindAll(type.IsInstanceOfType));
            foreach (var child in transform.Children) child.gameObject.Collect(type, includeInactive, found);
        }

        /// <summary>The first active object of that name in the scene.</summary>
        public static GameObject Find(string name) => Scene.Find(o => o.name == name && o.activeInHierarchy);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        public Transform parent { get; private set; }
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        /// <summary>
        /// Looks only at direct children with exactly that name, whereas Unity's Transform.Find
        /// also follows a path such as a/b down the hierarchy.
        /// </summary>
        public Transform Find(string name) => Children.Find(child => child.name == name);

        public void SetParent(Transform value)
        {
            parent?.Children.Remove(this);
            parent = value;
            value?.Children.Add(this);
        }
    }

    /// <summary>A rectangle placed at a world position; no rotation or scale.</summary>
    public class RectTransform : Transform
    {
        /// <summary>
        /// Settable here, whereas in Unity rect is read-only and computed from anchors, pivot and
        /// size.
        /// </summary>
        public Rect rect { get; set; }
        /// <summary>
        /// Stays as given when a parent moves, unlike Unity, where moving a parent moves its
        /// children's world positions too.
        /// </summary>
        public Vector3 position { get; set; }

        public void GetWorldCorners(Vector3[] corners)
        {
            corners[0] = new Vector3(position.x + rect.xMin, position.y + rect.yMin, position.z);
            corners[1] = new Vector3(position.x + rect.xMin, position.y + rect.yMax, position.z);
            corners[2] = new Vector3(position.x + rect.xMax, position.y + rect.yMax, position.z);
            corners[3] = new Vector3(position.x + rect.xMax, position.y + rect.yMin, position.z);
        }

        public Vector3 InverseTransformPoint(Vector3 point) =>
            new Vector3(point.x - position.x, point.y - position.y, point.z - position.z);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }
}
