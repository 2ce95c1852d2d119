// Stand-in for the Unity engine: assets (textures, sprites, materials, shaders, meshes, sound clips).
// They keep their state and draw or play nothing; missing art is a blank placeholder.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Texture : Object
    {
        internal Texture()
        {
        }
    }

    public class Texture2D : Texture
    {
        internal Texture2D()
        {
        }
    }

    public class Sprite : Object
    {
        internal Sprite()
        {
        }

        /// <summary>The separate alpha texture of a sprite packed for ETC1; none for placeholders.</summary>
        public Texture2D associatedAlphaSplitTexture { get; internal set; }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> propertyIds = new Dictionary<string, int>();

        Shader()
        {
        }

        /// <summary>The shader of that name; the same object every time it is asked for.</summary>
        public static Shader Find(string name)
        {
            if (name == null)
            {
                return null;
            }
            lock (byName)
            {
                if (!byName.TryGetValue(name, out Shader shader) || IsNull(shader))
                {
                    shader = new Shader();
                    shader.name = name;
                    byName[name] = shader;
                }
                return shader;
            }
        }

        /// <summary>A number for a shader property name, the same for the same name during a run.</summary>
        public static int PropertyToID(string name)
        {
            name = name ?? "";
            lock (propertyIds)
            {
                if (!propertyIds.TryGetValue(name, out int id))
                {
                    id = propertyIds.Count + 1;
                    propertyIds[name] = id;
                }
                return id;
            }
        }
    }

    /// <summary>A material keeps the property values set on it, so Get returns what Set stored.</summary>
    public class Material : Object
    {
        static readonly int ColorId = Shader.PropertyToID("_Color");

        readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        readonly Dictionary<int, Texture> textures = new Dictionary<int, Texture>();

        internal Material()
        {
            name = "";
        }

        public Material(Shader shader)
        {
            name = "";
            this.shader = shader;
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            foreach (KeyValuePair<int, Color> p in source.colors)
            {
                colors[p.Key] = p.Value;
            }
            foreach (KeyValuePair<int, float> p in source.floats)
            {
                floats[p.Key] = p.Value;
            }
            foreach (KeyValuePair<int, Texture> p in source.textures)
            {
                textures[p.Key] = p.Value;
            }
        }

        public Shader shader { get; set; }

        /// <summary>The "_Color" property.</summary>
        public Color color
        {
            get { return GetColor(ColorId); }
            set { SetColor(ColorId, value); }
        }

        public void SetColor(string name, Color value) { SetColor(Shader.PropertyToID(name), value); }
        public void SetColor(int nameID, Color value) { colors[nameID] = value; }
        public Color GetColor(string name) { return GetColor(Shader.PropertyToID(name)); }
        public Color GetColor(int nameID) { return colors.TryGetValue(nameID, out Color c) ? c : default(Color); }

        public void SetFloat(string name, float value) { SetFloat(Shader.PropertyToID(name), value); }
        public void SetFloat(int nameID, float value) { floats[nameID] = value; }

        public void SetTexture(string name, Texture value) { SetTexture(Shader.PropertyToID(name), value); }
        public void SetTexture(int nameID, Texture value) { textures[nameID] = value; }

        /// <summary>Instantiate copies the property values, so the copy can change on its own.</summary>
        internal override Object CloneAsset()
        {
            Material copy = new Material(this);
            copy.name = name + "(Clone)";
            return copy;
        }
    }

    /// <summary>A mesh keeps its arrays; as in Unity, the getters and setters copy them.</summary>
    public sealed class Mesh : Object
    {
        Vector3[] vertexArray = new Vector3[0];
        Vector2[] uvArray = new Vector2[0];
        Vector2[] uv2Array = new Vector2[0];
        Color[] colorArray = new Color[0];
        int[] triangleArray = new int[0];

        public Mesh()
        {
            name = "";
        }

        public Vector3[] vertices
        {
            get { return Copy(vertexArray); }
            set { vertexArray = Copy(value); }
        }

        public Vector2[] uv
        {
            get { return Copy(uvArray); }
            set { uvArray = Copy(value); }
        }

        public Vector2[] uv2
        {
            get { return Copy(uv2Array); }
            set { uv2Array = Copy(value); }
        }

        public Color[] colors
        {
            get { return Copy(colorArray); }
            set { colorArray = Copy(value); }
        }

        public int[] triangles
        {
            get { return Copy(triangleArray); }
            set { triangleArray = Copy(value); }
        }

        public void Clear()
        {
            vertexArray = new Vector3[0];
            uvArray = new Vector2[0];
            uv2Array = new Vector2[0];
            colorArray = new Color[0];
            triangleArray = new int[0];
        }

        /// <summary>Instantiate gives a new mesh with the same arrays.</summary>
        internal override Object CloneAsset()
        {
            Mesh copy = new Mesh();
            copy.name = name + "(Clone)";
            copy.vertexArray = vertexArray;
            copy.uvArray = uvArray;
            copy.uv2Array = uv2Array;
            copy.colorArray = colorArray;
            copy.triangleArray = triangleArray;
            return copy;
        }

        static T[] Copy<T>(T[] source)
        {
            return source == null ? new T[0] : (T[])source.Clone();
        }
    }

    public class AudioClip : Object
    {
        internal AudioClip()
        {
        }

        /// <summary>The clip's length in seconds; 0 for a placeholder.</summary>
        public float length { get; internal set; }
    }
}
