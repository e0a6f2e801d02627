// A plain stand-in for the Unity engine: objects, components and assets kept in memory, with no
// rendering. An asset bundle here is text, one prefab a line: "Name: Component, Component".
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        private string objectName;

        public virtual string name { get => objectName; set => objectName = value; }

        /// <summary>Copies a GameObject as the engine does: children and components are new, their
        /// plain data is copied, and references to assets are shared.</summary>
        public static GameObject Instantiate(GameObject original)
        {
            // The copy keeps the original's name here; Unity names it with "(Clone)" appended.
            var copy = new GameObject(original.name);
            foreach (var component in original.components.Where(c => !(c is Transform)))
                CopyFields(component, copy.AddComponent(component.GetType()), typeof(Component));
            foreach (var child in original.transform.children)
                copy.transform.children.Add(Instantiate(child.gameObject).transform);
            return copy;
        }

        /// <summary>Sends OnDestroy to each component of the object and of its children.</summary>
        public static void Destroy(GameObject obj)
        {
            // OnDestroy is sent at once and the object stays in place here; Unity destroys it at
            // the end of the frame.
            foreach (var component in obj.components)
                Send(component, "OnDestroy");
            foreach (var child in obj.transform.children)
                Destroy(child.gameObject);
        }

        internal static void Send(Component component, string message) =>
            component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(component, null);

        /// <summary>Copies the fields that the object's type and its bases below <paramref name="stop"/> declare.</summary>
        private static void CopyFields(object from, object to, Type stop)
        {
            for (var type = from.GetType(); type != stop; type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    field.SetValue(to, Copy(field.GetValue(from)));
        }

        private static object Copy(object value)
        {
            if (value == null || value is Object || value is string || value.GetType().IsValueType) return value;
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                for (var i = 0; i < copy.Length; i++) copy.SetValue(Copy(array.GetValue(i)), i);
                return copy;
            }
            var data = RuntimeHelpers.GetUninitializedObject(value.GetType());
            CopyFields(value, data, typeof(object));
            return data;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform GetChild(int index) => children[index];
    }

    public class MonoBehaviour : Component
    {
        public static void print(object message) => Console.WriteLine(message);
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Adds a new component of the type and sends it Awake.</summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>() =>
            components.OfType<T>().Concat(transform.children.Select(c => c.GetComponentInChildren<T>()))
                .FirstOrDefault(c => c != null);
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable is sent here, unlike Unity's CreateInstance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T));
    }

    public class SkinnedMeshRenderer : Component
    {
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
    }

    public class Material : Object
    {
        private readonly HashSet<string> keywords = new HashSet<string>();
        private readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();

        internal Material() { }

        public Material(Material source)
        {
            name = source.name;
            keywords = new HashSet<string>(source.keywords);
            textures = new Dictionary<string, Texture2D>(source.textures);
        }

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public void SetTexture(string property, Texture2D texture) => textures[property] = texture;
        public Texture2D GetTexture(string property) => textures.GetValueOrDefault(property);
    }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; private set; }
        public int height { get; private set; }

        /// <summary>Takes the size from the PNG header; no pixels are kept.</summary>
        public bool LoadImage(byte[] data)
        {
            // Only the PNG header's width and height are read, at fixed offsets, and true is
            // returned; Unity decodes the pixels and returns false for data it cannot decode.
            width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// The rect and pivot are ignored here, since Rect and Vector2 keep no values; Unity uses
        /// them for the sprite's area and origin.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height) { }
    }

    public struct Vector2
    {
        public Vector2(float x, float y) { }
    }

    public struct Vector3
    {
    }

    public class AssetBundle : Object
    {
        private readonly Dictionary<string, string[]> prefabs = new Dictionary<string, string[]>();

        public static AssetBundle LoadFromStream(Stream stream)
        {
            var bundle = new AssetBundle();
            using var reader = new StreamReader(stream);
            foreach (var line in reader.ReadToEnd().Split('\n').Where(l => l.Contains(':')))
            {
                var parts = line.Split(':', 2);
                bundle.prefabs[parts[0].Trim()] = parts[1].Split(',').Select(t => t.Trim()).ToArray();
            }
            return bundle;
        }

        /// <summary>A prefab carrying its listed components and one child with a skinned mesh
        /// renderer and a blank material; null for a name the bundle lacks.</summary>
        public T LoadAsset<T>(string name) where T : Object
        {
            if (!prefabs.TryGetValue(name, out var componentNames)) return null;
            var prefab = new GameObject(name);
            foreach (var componentName in componentNames)
                prefab.AddComponent(AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(componentName)).First(t => t != null));
            var mesh = new GameObject(name + "Mesh");
            mesh.AddComponent<SkinnedMeshRenderer>().sharedMaterial = new Material { name = name };
            prefab.transform.children.Add(mesh.transform);
            return prefab as T;
        }

        /// <summary>Frees the bundle; prefabs already loaded stay usable.</summary>
        public void Unload(bool unloadAllLoadedObjects) => prefabs.Clear();
    }
}
