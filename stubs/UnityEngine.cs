/*
 * Stand-in for the engine's objects (UnityEngine, UnityEngine.AI, UnityEngine.Rendering,
 * UnityEngine.UI): game objects in a transform tree with their components, copies of whole trees,
 * meshes, materials, shaders, textures and sprites. Nothing is rendered. Written for this project;
 * not the engine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SN = System.Numerics;

namespace UnityEngine
{
    /// <summary>
    /// Only two members, numbered from 0 in this stub; in Unity's PrimitiveType, Cube is 3 and Quad
    /// is 5, so a shape stored as an integer means something else here.
    /// </summary>
    public enum PrimitiveType { Cube, Quad }
    public enum TextureFormat { RGBA32 }

    /// <summary>A value that a copied tree rewrites, its references into the tree pointing to the copies.</summary>
    internal interface IRemappable
    {
        object Remap(Func<object, object> map);
    }

    public class Object : Il2CppSystem.Object
    {
        public virtual string name { get; set; }

        /// <summary>A copy of the tree, keeping its local placement under the new parent.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            // No Awake, OnEnable or Start is called on the copies in this stub, unlike Unity,
            // which calls them on the active objects it instantiates.
            var copy = Copy(original);
            copy.transform.SetParent(parent, false);
            return copy;
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var copy = Copy(original);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            return copy;
        }

        public static void DestroyImmediate(Object obj)
        {
            // In this stub the object is only detached and dropped from the list that the searches
            // read, and destroying a Transform is silently ignored. In Unity, a destroyed object
            // and its components compare equal to null afterwards.
            if (obj is GameObject go)
            {
                go.transform.SetParent(null, false);
                foreach (var g in go.Tree().ToList()) GameObject.s_All.Remove(g);
            }
            else if (obj is Component c && c is not Transform)
                c.gameObject.m_Components.Remove(c);
        }

        /// <summary>There is no scene to unload here, so everything is kept anyway.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>The components on objects that are active in the hierarchy.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.s_All.Where(g => g.activeInHierarchy).SelectMany(g => g.m_Components.OfType<T>()).ToArray();

        private static GameObject Copy(GameObject original)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var copy = CopyTree(original, null, map);
            // A [Serializable] value is cloned only one level deep in this stub, so arrays or
            // lists inside it stay shared with the original; Unity copies such nested serialized
            // data in full.
            object Map(object value) => value switch
            {
                null => null,
                _ when map.TryGetValue(value, out var mapped) => mapped,
                IRemappable remappable => remappable.Remap(Map),
                Array array => CopyArray(array, Map),
                string => value,
                _ when value.GetType().Assembly == typeof(Object).Assembly && value.GetType().IsDefined(typeof(SerializableAttribute), false) &&
                       value is not Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase => s_MemberwiseClone.Invoke(value, null),
                _ => value,
            };
            // Every instance field is carried over in this stub, private and non-serialized ones
            // included, unlike Unity, which copies only serialized fields on Instantiate.
            foreach (var component in map.Values.OfType<Component>().Where(c => c is not Transform))
                for (var type = component.GetType(); type != typeof(Component); type = type.BaseType)
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        field.SetValue(component, Map(field.GetValue(component)));
            return copy;
        }

        private static readonly MethodInfo s_MemberwiseClone =
            typeof(object).GetMethod(nameof(MemberwiseClone), BindingFlags.Instance | BindingFlags.NonPublic);

        private static Array CopyArray(Array array, Func<object, object> map)
        {
            var copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
            for (var i = 0; i < array.Length; i++) copy.SetValue(map(array.GetValue(i)), i);
            return copy;
        }

        private static GameObject CopyTree(GameObject source, Transform parent, Dictionary<object, object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer };
            copy.SetActive(source.activeSelf);
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (var component in source.m_Components.Where(c => c is not Transform))
            {
                var clone = (Component)component.MemberwiseClone();
                clone.Renew();
                clone.m_GameObject = copy;
                if (clone is Renderer renderer) renderer.m_OwnMaterial = null;
                copy.m_Components.Add(clone);
                map[component] = clone;
            }
            for (var i = 0; i < source.transform.childCount; i++)
                CopyTree(source.transform.GetChild(i).gameObject, copy.transform, map);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        /// <summary>Every object that exists, for FindObjectsOfType.</summary>
        internal static readonly List<GameObject> s_All = [];
        internal readonly List<Component> m_Components = [];

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
            s_All.Add(this);
        }

        public int layer { get; set; }
        public Transform transform => (Transform)m_Components[0];
        public bool activeSelf { get; private set; } = true;
        internal bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => activeSelf = value;

        public T GetComponent<T>() where T : class => m_Components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() where T : class => m_Components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive) where T : class => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class =>
            Tree().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.m_Components.OfType<T>()).ToArray();

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { m_GameObject = this };
            m_Components.Add(component);
            return component;
        }

        /// <summary>This object and everything below it, depth first.</summary>
        internal IEnumerable<GameObject> Tree() =>
            new[] { this }.Concat(Enumerable.Range(0, transform.childCount).SelectMany(i => transform.GetChild(i).gameObject.Tree()));

        /// <summary>A unit cube (with a box collider) or quad (with a mesh collider) with the default material.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = type == PrimitiveType.Cube ? s_Cube : s_Quad;
            go.AddComponent<MeshRenderer>().sharedMaterial = s_DefaultMaterial;
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else go.AddComponent<MeshCollider>();
            return go;
        }

        private static readonly Material s_DefaultMaterial = new(Shader.Find("Standard")) { name = "Default-Material" };
        private static readonly Mesh s_Cube = UnitMesh("Cube", SN.Vector3.UnitX, -SN.Vector3.UnitX, SN.Vector3.UnitY, -SN.Vector3.UnitY, SN.Vector3.UnitZ, -SN.Vector3.UnitZ);
        private static readonly Mesh s_Quad = UnitMesh("Quad", -SN.Vector3.UnitZ);

        /// <summary>One square of side 1 for each face normal, half a unit out from the centre for a cube.</summary>
        private static Mesh UnitMesh(string name, params SN.Vector3[] normals)
        {
            var vertices = new List<Vector3>();
            var uv = new List<Vector2>();
            var triangles = new List<int>();
            var offset = normals.Length > 1 ? 0.5f : 0f;
            foreach (var normal in normals)
            {
                var a = normal.Y != 0 ? SN.Vector3.UnitX : SN.Vector3.UnitY;
                var b = SN.Vector3.Cross(normal, a);
                var start = vertices.Count;
                for (var k = 0; k < 4; k++)
                {
                    float s = (k & 1) - 0.5f, t = ((k & 2) >> 1) - 0.5f;
                    vertices.Add(Vector3.From(normal * offset + a * s + b * t));
                    uv.Add(new Vector2(s + 0.5f, t + 0.5f));
                }
                triangles.AddRange([start, start + 3, start + 1, start, start + 2, start + 3]);
            }
            var mesh = new Mesh
            {
                name = name,
                vertices = vertices.ToArray(),
                normals = normals.SelectMany(n => Enumerable.Repeat(Vector3.From(n), 4)).ToArray(),
                uv = uv.ToArray(),
                triangles = triangles.ToArray(),
            };
            mesh.RecalculateBounds();
            return mesh;
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject.transform;
        public override string name { get => m_GameObject.name; set => m_GameObject.name = value; }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() where T : class => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive) where T : class => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component
    {
        private Transform m_Parent;
        private readonly List<Transform> m_Children = [];

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 localEulerAngles => localRotation.eulerAngles;
        public Transform parent => m_Parent;
        public int childCount => m_Children.Count;

        public Vector3 position
        {
            get => m_Parent == null ? localPosition : m_Parent.TransformPoint(localPosition);
            set => localPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_Parent == null ? localRotation : m_Parent.rotation * localRotation;
            set => localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }

        /// <summary>Keeping the world position also keeps the rotation and, as far as it can, the scale.</summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            var (oldPosition, oldRotation, oldScale) = (position, rotation, LossyScale);
            m_Parent?.m_Children.Remove(this);
            m_Parent = parent;
            parent?.m_Children.Add(this);
            if (!worldPositionStays) return;
            position = oldPosition;
            rotation = oldRotation;
            localScale = Vector3.From(oldScale / (parent?.LossyScale ?? SN.Vector3.One));
        }

        /// <summary>
        /// Only direct children are matched by exact name in this stub; Unity's Find also takes a
        /// path such as "a/b" to reach deeper descendants.
        /// </summary>
        public Transform Find(string name) => m_Children.FirstOrDefault(c => c.name == name);
        public Transform GetChild(int index) => m_Children[index];

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t.m_Parent)
                if (t == parent) return true;
            return false;
        }

        public Vector3 TransformPoint(Vector3 point) => Vector3.From(SN.Vector3.Transform(point.N, World));
        public Vector3 InverseTransformPoint(Vector3 point) => Vector3.From(SN.Vector3.Transform(point.N, Inverse));
        public Vector3 InverseTransformVector(Vector3 vector) => Vector3.From(SN.Vector3.TransformNormal(vector.N, Inverse));

        private SN.Vector3 LossyScale => localScale.N * (m_Parent?.LossyScale ?? SN.Vector3.One);

        private SN.Matrix4x4 World =>
            SN.Matrix4x4.CreateScale(localScale.N) * SN.Matrix4x4.CreateFromQuaternion(localRotation.N) *
            SN.Matrix4x4.CreateTranslation(localPosition.N) * (m_Parent?.World ?? SN.Matrix4x4.Identity);

        private SN.Matrix4x4 Inverse => SN.Matrix4x4.Invert(World, out var inverse) ? inverse : default;
    }

    public class Renderer : Component
    {
        internal Material m_OwnMaterial;
        internal MaterialPropertyBlock m_PropertyBlock;

        public bool enabled { get; set; } = true;
        /// <summary>
        /// The getter hands out the renderer's own array in this stub, so writing into it changes
        /// the renderer; Unity returns a copy of the array.
        /// </summary>
        public Material[] sharedMaterials { get; set; } = new Material[1];
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;

        public Material sharedMaterial
        {
            get => sharedMaterials.FirstOrDefault();
            set
            {
                if (sharedMaterials.Length == 0) sharedMaterials = new Material[1];
                sharedMaterials[0] = value;
            }
        }

        /// <summary>This renderer's own copy of its shared material, made on first use.</summary>
        public Material material
        {
            // The copy keeps the source's name in this stub, whereas Unity appends " (Instance)"
            // to the name of a material made this way.
            get
            {
                if (m_OwnMaterial == null || sharedMaterial != m_OwnMaterial)
                    sharedMaterial = m_OwnMaterial = new Material(sharedMaterial);
                return m_OwnMaterial;
            }
        }

        /// <summary>
        /// The block is kept by reference in this stub, so later changes to it still take effect.
        /// Unity copies the values when it is set.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties) => m_PropertyBlock = properties;
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class MaterialPropertyBlock
    {
        /// <summary>Per-renderer overrides of material values, as the game's UI sets them.</summary>
        internal readonly Dictionary<string, object> m_Values = [];
        internal void SetTexture(string name, Texture value) => m_Values[name] = value;
    }

    public class Mesh : Object
    {
        private Vector3[] m_Vertices = [];

        public Bounds bounds { get; private set; }
        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set => m_Vertices = (Vector3[])value.Clone(); }
        public Vector3[] normals { get; set; } = [];
        public Vector2[] uv { get; set; } = [];
        public int[] triangles { get; set; } = [];
        /// <summary>
        /// Fixed here: every mesh is readable and has one submesh. In Unity, both depend on how the
        /// mesh was imported or built.
        /// </summary>
        public bool isReadable => true;
        public int subMeshCount => 1;
        public int vertexCount => m_Vertices.Length;

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = default; return; }
            var low = m_Vertices.Aggregate(m_Vertices[0].N, (m, v) => SN.Vector3.Min(m, v.N));
            var high = m_Vertices.Aggregate(m_Vertices[0].N, (m, v) => SN.Vector3.Max(m, v.N));
            bounds = new Bounds(Vector3.From((low + high) / 2), Vector3.From(high - low));
        }
    }

    public class Shader : Object
    {
        internal string[] m_Textures;
        internal string[] m_Properties;

        /// <summary>The shaders that the plug-in asks for, each with its texture and other properties.</summary>
        private static readonly Dictionary<string, Shader> s_Shaders = new()
        {
            ["Universal Render Pipeline/Lit"] = new Shader { name = "Universal Render Pipeline/Lit", m_Textures = ["_BaseMap"], m_Properties = ["_BaseMap", "_BaseColor", "_Smoothness"] },
            ["Standard"] = new Shader { name = "Standard", m_Textures = ["_MainTex"], m_Properties = ["_MainTex", "_Color", "_Glossiness"] },
        };

        public static Shader Find(string name) => s_Shaders.GetValueOrDefault(name);
    }

    public class Material : Object
    {
        /// <summary>Textures, colours, floats, and texture scales and offsets under the property name with _ST.</summary>
        internal readonly Dictionary<string, object> m_Values;

        public Material(Shader shader)
        {
            this.shader = shader;
            m_Values = [];
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            shaderKeywords = (string[])source.shaderKeywords.Clone();
            m_Values = new Dictionary<string, object>(source.m_Values);
        }

        public Shader shader { get; set; }
        public string[] shaderKeywords { get; set; } = [];

        public bool HasProperty(string name) => shader != null && shader.m_Properties.Contains(name);
        public string[] GetTexturePropertyNames() => shader?.m_Textures ?? [];
        public Texture GetTexture(string name) => m_Values.GetValueOrDefault(name) as Texture;
        public void SetTexture(string name, Texture value) => m_Values[name] = value;
        public void SetTextureScale(string name, Vector2 value) => m_Values[name + "_ST"] = (value, TextureOffset(name));
        public void SetTextureOffset(string name, Vector2 value) => m_Values[name + "_ST"] = (TextureScale(name), value);
        public void SetColor(string name, Color value) => m_Values[name] = value;
        public void SetFloat(string name, float value) => m_Values[name] = value;

        internal Vector2 TextureScale(string name) => m_Values.GetValueOrDefault(name + "_ST") is (Vector2 scale, Vector2) ? scale : new Vector2(1, 1);
        internal Vector2 TextureOffset(string name) => m_Values.GetValueOrDefault(name + "_ST") is (Vector2, Vector2 offset) ? offset : Vector2.zero;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        private Color[] m_Pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            m_Pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture { get; } = White();

        public void SetPixels(Color[] colors) => m_Pixels = (Color[])colors.Clone();
        /// <summary>
        /// Coordinates outside the texture are not clamped or wrapped in this stub, as Unity does
        /// by wrap mode; they read another row or throw.
        /// </summary>
        public Color GetPixel(int x, int y) => m_Pixels[y * width + x];

        /// <summary>Uploads the pixels to the graphics card, of which there is none here.</summary>
        public void Apply() { }

        private static Texture2D White()
        {
            var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
            texture.SetPixels(Enumerable.Repeat(new Color(1, 1, 1, 1), 16).ToArray());
            return texture;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }

        /// <summary>
        /// The pivot argument is ignored in this stub, while Unity's sprite keeps it.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture, textureRect = rect };
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Unlike Unity, no Awake or OnEnable runs on the new instance in this stub.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new();
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public class MeshCollider : Collider { }
}

namespace UnityEngine.AI
{
    public class NavMeshObstacle : MonoBehaviour
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.UI
{
    /// <summary>The image of the game's shop and box UI.</summary>
    public class Image : MonoBehaviour
    {
        public Sprite sprite { get; set; }
    }

    /// <summary>The text of the game's shop UI.</summary>
    public class Text : MonoBehaviour
    {
        public string text { get; set; }
    }
}
