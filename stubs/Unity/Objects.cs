// Stand-in for the Unity engine (UnityEngine): objects, game objects and components, written from
// what the plug-in calls. It is not the engine; EngineLoop.cs runs its frames.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_destroyed;

        public Object()
        {
            EngineLoop.s_live.Add(this);
        }

        private string m_name = "";

        // A component's name is its game object's.
        public string name
        {
            get => this is Component component ? component.gameObject.name : m_name;
            set
            {
                if (this is Component component)
                {
                    component.gameObject.name = value;
                }
                else
                {
                    m_name = value;
                }
            }
        }

        // A destroyed object compares equal to null, as the engine's does.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.m_destroyed;
            bool bNull = (object)b == null || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyHierarchy(source, parent, map);
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Value is Component component && !(component is Transform))
                {
                    RemapFields(component, map);
                }
            }
            copy.name = source.name + "(Clone)";
            if (copy.activeInHierarchy)
            {
                copy.AwakeActive();
            }
            return (T)map[original];
        }

        private static GameObject CopyHierarchy(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer };
            copy.m_activeSelf = source.m_activeSelf;
            Transform from = source.transform, to = copy.transform;
            to.m_parent = parent;
            parent?.m_children.Add(to);
            to.localPosition = from.localPosition;
            to.localRotation = from.localRotation;
            to.localScale = from.localScale;
            map[source] = copy;
            map[from] = to;
            foreach (Component component in source.m_components)
            {
                if (component is Transform)
                {
                    continue;
                }
                // MemberwiseClone copies every field, so arrays, lists and other plain objects a
                // component holds stay shared between the original and the clone, unlike Unity,
                // which copies only serialized fields and gives the clone its own serialized
                // arrays and lists; fields naming objects of the copied hierarchy are pointed at
                // the copies afterwards by RemapFields.
                var clone = (Component)component.MemberwiseClone();
                EngineLoop.s_live.Add(clone);
                clone.m_gameObject = copy;
                if (clone is MonoBehaviour behaviour)
                {
                    behaviour.m_awoken = false;
                }
                copy.m_components.Add(clone);
                map[component] = clone;
            }
            foreach (Transform child in from.m_children.ToArray())
            {
                CopyHierarchy(child.gameObject, to, map);
            }
            return copy;
        }

        // Fields that point inside the copied hierarchy point at the copies.
        private static void RemapFields(Component component, Dictionary<Object, Object> map)
        {
            for (Type type = component.GetType(); type != typeof(Component); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public |
                                                           BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.GetValue(component) is Object value && map.TryGetValue(value, out Object copy))
                    {
                        field.SetValue(component, copy);
                    }
                }
            }
        }

        /// <summary>
        /// Destroys at once here; Unity's Destroy waits until the end of the current frame, so
        /// there the object still compares unequal to null for the rest of that frame.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null)
            {
                return;
            }
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.m_children.ToArray())
                {
                    DestroyImmediate(child.gameObject);
                }
                for (int i = go.m_components.Count - 1; i >= 0; i--)
                {
                    DestroyImmediate(go.m_components[i]);
                }
                go.transform.m_parent?.m_children.Remove(go.transform);
            }
            else if (obj is Component component)
            {
                if (component is MonoBehaviour behaviour && behaviour.m_awoken)
                {
                    EngineLoop.Call(behaviour, "OnDestroy");
                }
                component.gameObject.m_components.Remove(component);
            }
            obj.m_destroyed = true;
            EngineLoop.s_live.Remove(obj);
        }
    }

    public enum PrimitiveType
    {
        Sphere,
        Capsule,
        Cylinder,
        Cube,
        Plane,
        Quad
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { m_gameObject = this };
            m_components.Add(transform);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            bool was = activeInHierarchy;
            m_activeSelf = value;
            if (!was && activeInHierarchy)
            {
                AwakeActive();
            }
        }

        internal void AwakeActive()
        {
            foreach (MonoBehaviour behaviour in GetComponentsInChildren<MonoBehaviour>(false))
            {
                EngineLoop.Awake(behaviour);
            }
        }

        /// <summary>
        /// Every primitive gets a BoxCollider and no MeshFilter in this stub; Unity also adds a
        /// MeshFilter with the matching mesh and gives shapes other than the cube a sphere, capsule
        /// or mesh collider.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            go.AddComponent<BoxCollider>();
            return go;
        }

        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.m_gameObject = this;
            m_components.Add(component);
            if (component is MonoBehaviour behaviour && activeInHierarchy)
            {
                EngineLoop.Awake(behaviour);
            }
            return component;
        }

        public T GetComponent<T>() => transform.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;

        public T GetComponent<T>()
        {
            foreach (Component component in m_gameObject.m_components)
            {
                if (component is T found)
                {
                    return found;
                }
            }
            return default;
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy)
            {
                return;
            }
            foreach (Component component in t.gameObject.m_components)
            {
                if (component is T match)
                {
                    found.Add(match);
                }
            }
            foreach (Transform child in t.m_children)
            {
                Collect(child, includeInactive, found);
            }
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting this only stores the flag; Unity also calls OnEnable or OnDisable on a script
        /// whose flag changes while its object is active.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken;
    }

    public class Animator : Behaviour
    {
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var found = new List<T>();
            foreach (Object obj in EngineLoop.s_live)
            {
                if (obj is T match)
                {
                    found.Add(match);
                }
            }
            return found.ToArray();
        }
    }
}
