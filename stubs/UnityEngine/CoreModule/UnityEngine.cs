// Stand-in for the Unity engine's UnityEngine.CoreModule assembly: only the types and members that
// UnityVault and Delivery call, and that a test calls to build a scene. As in the engine, every
// GameObject created is in the active scene, and a copy made by Instantiate is in it too.
namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; } = "";

        /// <summary>
        /// Copies a GameObject with its components, as the engine does, placed at the given pose and
        /// named with the "(Clone)" suffix.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var source = (GameObject)(Object)original;
            var copy = new GameObject(source.name + "(Clone)");
            foreach (Component component in source.Components)
                if (component is not Transform) copy.Add((Component)Activator.CreateInstance(component.GetType())!);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            return (T)(Object)copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Scene = new();
        internal readonly List<Component> Components = new();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Scene.Add(this);
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new() => (T)Add(new T());

        public T? GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Objects here never get a parent, so their own components are all there is.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component => Components.OfType<T>().ToArray();

        internal Component Add(Component component)
        {
            component.gameObject = this;
            Components.Add(component);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;
    }

    public sealed class Transform : Component
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public static Quaternion identity => new() { w = 1 };
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public GameObject[] GetRootGameObjects() => GameObject.Scene.ToArray();
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => default;
    }
}
