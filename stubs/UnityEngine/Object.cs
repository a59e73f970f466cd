// Stand-in for the Unity engine (UnityEngine), the host of the SaveIt library; not the engine.
// Engine objects, game objects and components, with only the members that the library calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>GameObjects of the open level and those kept by DontDestroyOnLoad.</summary>
        internal static List<GameObject> liveObjects = new List<GameObject>();
        internal bool destroyed;

        public virtual string name { get; set; } = string.Empty;

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        public override bool Equals(object other) { return base.Equals(other); }
        public override int GetHashCode() { return base.GetHashCode(); }

        private static bool IsDead(Object o)
        {
            return (object)o == null || o.destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            if (IsDead(a) || IsDead(b))
                return IsDead(a) && IsDead(b);
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object o)
        {
            return !IsDead(o);
        }

        /// <summary>
        /// Only a GameObject can be cloned here, and any other Object throws InvalidCastException,
        /// whereas Unity's Instantiate clones any Object. Component fields are copied by
        /// reflection, and children are copied recursively.
        /// </summary>
        public static Object Instantiate(Object original)
        {
            GameObject source = (GameObject)original;
            GameObject copy = Copy(source);
            copy.name = source.name + "(Clone)";
            return copy;
        }

        private static GameObject Copy(GameObject source)
        {
            GameObject copy = new GameObject(source.name);
            copy.active = source.active;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component component in source.components.Skip(1))
            {
                Component added = copy.AddComponent(component.GetType());
                for (Type type = component.GetType(); type != typeof(Component); type = type.BaseType)
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        field.SetValue(added, field.GetValue(component));
            }
            foreach (Transform child in source.transform.children)
                Copy(child.gameObject).transform.parent = copy.transform;
            return copy;
        }

        public static void DestroyImmediate(Object obj)
        {
            obj.destroyed = true;
            if (obj is Component component)
                component.gameObject.components.Remove(component);
            if (!(obj is GameObject go))
                return;
            foreach (Transform child in go.transform.children.ToList())
                DestroyImmediate(child.gameObject);
            foreach (Component c in go.components)
                c.destroyed = true;
            go.transform.parent = null;
            liveObjects.Remove(go);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? ((Component)target).gameObject;
            go.keptOnLoad = true;
        }

        /// <summary>
        /// Inactive game objects and their components are included here; Unity's FindObjectsOfType
        /// returns only active ones.
        /// </summary>
        public static Object[] FindObjectsOfType(Type type)
        {
            return FindIn(liveObjects, type);
        }

        public static Object FindObjectOfType(Type type)
        {
            return FindObjectsOfType(type).FirstOrDefault();
        }

        internal static Object[] FindIn(IEnumerable<GameObject> objects, Type type)
        {
            return objects.Where(go => type.IsInstanceOfType(go)).Cast<Object>()
                .Concat(objects.SelectMany(go => go.components).Where(c => type.IsInstanceOfType(c)))
                .ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        internal bool keptOnLoad;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            active = true;
            AddComponent(typeof(Transform));
            liveObjects.Add(this);
        }

        public bool active { get; set; }

        public Transform transform
        {
            get { return (Transform)components[0]; }
        }

        public static GameObject Find(string name)
        {
            return liveObjects.FirstOrDefault(go => go.active && go.name == name);
        }

        private static readonly Dictionary<PrimitiveType, Mesh> primitiveMeshes = new Dictionary<PrimitiveType, Mesh>();

        /// <summary>
        /// Only a MeshFilter is added, with one Mesh shared per type; Unity's primitives also carry
        /// a MeshRenderer and a Collider.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            Mesh mesh;
            if (!primitiveMeshes.TryGetValue(type, out mesh))
                primitiveMeshes[type] = mesh = new Mesh { name = type.ToString() };
            GameObject go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            return go;
        }

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.owner = this;
            components.Add(component);
            return component;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>Adds a component by the name of a type of this assembly.</summary>
        public Component AddComponent(string className)
        {
            return AddComponent(EngineType(className));
        }

        public Component GetComponent(Type type)
        {
            return components.FirstOrDefault(c => type.IsInstanceOfType(c));
        }

        public T GetComponent<T>()
        {
            return (T)(object)GetComponent(typeof(T));
        }

        public Component GetComponent(string className)
        {
            return GetComponent(EngineType(className));
        }

        public T[] GetComponents<T>()
        {
            return components.OfType<T>().ToArray();
        }

        /// <summary>
        /// Only types in this assembly's UnityEngine namespace are found, and an unknown name
        /// throws TypeLoadException, so GetComponent(string) throws where Unity's returns null.
        /// </summary>
        private static Type EngineType(string className)
        {
            return typeof(Object).Assembly.GetType("UnityEngine." + className, true);
        }
    }

    public class Component : Object
    {
        internal GameObject owner;

        public GameObject gameObject
        {
            get { return owner; }
        }

        public Transform transform
        {
            get { return owner.transform; }
        }

        public override string name
        {
            get { return owner.name; }
            set { owner.name = value; }
        }

        public T GetComponent<T>()
        {
            return owner.GetComponent<T>();
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = new Quaternion(0, 0, 0, 1);
        public Vector3 localScale { get; set; } = new Vector3(1, 1, 1);

        public Transform parent
        {
            get { return parentTransform; }
            // Reparenting keeps the local position, rotation and scale as they are; Unity's parent
            // setter keeps the world position instead and changes the local values.
            set
            {
                if (parentTransform != null)
                    parentTransform.children.Remove(this);
                parentTransform = value;
                if (value != null)
                    value.children.Add(this);
            }
        }

        public int childCount
        {
            get { return children.Count; }
        }

        public Transform GetChild(int index)
        {
            return children[index];
        }

        public Transform FindChild(string name)
        {
            return children.FirstOrDefault(child => child.name == name);
        }
    }

    public class ScriptableObject : Object
    {
        public static ScriptableObject CreateInstance(Type type)
        {
            return (ScriptableObject)Activator.CreateInstance(type, true);
        }
    }
}
