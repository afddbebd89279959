// Stand-in for the Unity engine, not the engine: objects, components and the hierarchy, with only the members that the project calls.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;

        public static Object Instantiate(Object original)
        {
            // Only GameObjects can be copied, and components are shallow copies whose references
            // still point into the original, unlike Unity, which copies any Object and remaps
            // references inside the clone.
            GameObject copy = ((GameObject)original).Clone(null);
            copy.name += "(Clone)";
            return copy;
        }

        /// <summary>销毁在本帧结束时进行</summary>
        public static void Destroy(Object obj)
        {
            MonoBehaviour.endOfFrame.Add(delegate() { DestroyImmediate(obj); });
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            GameObject go = (GameObject)obj;
            go.transform.SetParent(null);
            go.Release();
        }

        public static void DontDestroyOnLoad(Object target)
        {
            ((GameObject)target).keep = true;
        }

        // 与Unity相同：已销毁的对象等于null
        public static bool operator ==(Object a, Object b)
        {
            bool aliveA = !ReferenceEquals(a, null) && !a.destroyed;
            bool aliveB = !ReferenceEquals(b, null) && !b.destroyed;
            return aliveA || aliveB ? ReferenceEquals(a, b) : true;
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return this == other as Object;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> world = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool keep;

        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            activeSelf = true;
            world.Add(this);
            Type transformType = Array.Find(components, typeof(Transform).IsAssignableFrom) ?? typeof(Transform);
            transform = (Transform)AddComponent(transformType);
            foreach (Type type in components)
            {
                if (type != transformType) AddComponent(type);
            }
        }

        public static GameObject Find(string name)
        {
            // Inactive objects are found too, unlike Unity's GameObject.Find, which returns only
            // active ones.
            return world.Find(go => go.name == name);
        }

        public Component AddComponent(Type componentType)
        {
            return Attach((Component)Activator.CreateInstance(componentType));
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component component in components)
            {
                if (component is T) return (T)component;
            }
            return null;
        }

        /// <summary>未激活时添加的组件，在激活时才调用Awake（宿主可先设置字段，与场景加载相同）</summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            if (!value) return;
            foreach (Component component in components.ToArray())
            {
                if (component is MonoBehaviour) ((MonoBehaviour)component).Awaken();
            }
        }

        public void SendMessage(string methodName, object value)
        {
            foreach (Component component in components.ToArray())
            {
                MethodInfo method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // A missing receiver is silently ignored, unlike Unity, which logs an error by
                // default.
                if (method != null) method.Invoke(component, new object[] { value });
            }
        }

        Component Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            if (activeSelf && component is MonoBehaviour) ((MonoBehaviour)component).Awaken();
            return component;
        }

        internal GameObject Clone(Transform parent)
        {
            // The copy starts active and its transform's fields, such as sizeDelta, are not
            // copied, unlike Unity, which keeps activeSelf and all transform values.
            GameObject copy = new GameObject(name, transform.GetType());
            copy.transform.SetParent(parent);
            foreach (Component component in components)
            {
                if (component != transform) copy.Attach(component.Copy());
            }
            foreach (Transform child in transform.children)
            {
                child.gameObject.Clone(copy.transform);
            }
            return copy;
        }

        internal void Release()
        {
            destroyed = true;
            world.Remove(this);
            foreach (Component component in components) component.destroyed = true;
            foreach (Transform child in transform.children) child.gameObject.Release();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        internal Component Copy()
        {
            Component copy = (Component)MemberwiseClone();
            MonoBehaviour behaviour = copy as MonoBehaviour;
            if (behaviour != null) behaviour.awoken = behaviour.started = false;
            return copy;
        }
    }

    public class Transform : Component
    {
        internal Transform parent;
        internal readonly List<Transform> children = new List<Transform>();

        public void SetParent(Transform p)
        {
            if (parent != null) parent.children.Remove(this);
            parent = p;
            if (p != null) p.children.Add(this);
        }

        public void SetAsFirstSibling()
        {
            parent.children.Remove(this);
            parent.children.Insert(0, this);
        }

        public Transform Find(string n)
        {
            return children.Find(child => child.gameObject.name == n);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;
    }

    public class Camera : Component
    {
        public static Camera main
        {
            get
            {
                // The first camera found is returned, unlike Unity, which wants an enabled camera
                // tagged MainCamera.
                foreach (GameObject go in GameObject.world)
                {
                    Camera camera = go.GetComponent<Camera>();
                    if (camera != null) return camera;
                }
                return null;
            }
        }
    }
}
