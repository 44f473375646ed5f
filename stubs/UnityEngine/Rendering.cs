// Stand-in for Unity's rendering types: renderers, lights, meshes, shaders, textures, sprites and
// materials. Nothing is drawn; a material is a shader plus a table of named properties.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
        /// <summary>
        /// Gets and sets the same object as sharedMaterial, so a change reaches every renderer
        /// sharing it. Unity's material getter instead makes a copy for this renderer on first use.
        /// </summary>
        public Material material { get { return sharedMaterial; } set { sharedMaterial = value; } }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Light : Behaviour
    {
        public Color color = Color.white;
    }

    public class Mesh : Object { }

    public class Shader : Object { }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>Reads the size from a PNG's header; false, and the size unchanged, for anything else.</summary>
        public bool LoadImage(byte[] data)
        {
            var signature = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 };
            // Unity's LoadImage also accepts JPG data and loads the pixels; this stub recognises
            // PNG only and keeps no pixels.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature)) return false;
            width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, pivot = pivot };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public Shader shader { get; set; }
        public string[] shaderKeywords { get; set; } = new string[0];
        public int renderQueue { get; set; } = 2000;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            CopyPropertiesFromMaterial(source);
            shaderKeywords = source.shaderKeywords.ToArray();
            renderQueue = source.renderQueue;
        }

        /// <summary>
        /// True only for names set on this material; Unity's HasProperty asks the shader, whatever
        /// has been set.
        /// </summary>
        public bool HasProperty(string name) => properties.ContainsKey(name);
        public string[] GetPropertyNames() => properties.Keys.ToArray();
        public object GetProperty(string name) => properties.TryGetValue(name, out var value) ? value : null;

        public void SetColor(string name, Color value) => properties[name] = value;
        public Color GetColor(string name) => GetProperty(name) is Color value ? value : default(Color);
        public void SetFloat(string name, float value) => properties[name] = value;
        public float GetFloat(string name) => GetProperty(name) is float value ? value : 0f;
        public void SetTexture(string name, Texture value) => properties[name] = value;
        public Texture GetTexture(string name) => GetProperty(name) as Texture;

        public void SetTextureScale(string name, Vector2 value)
        {
            var st = GetTextureST(name);
            properties[name + "_ST"] = new Vector4(value.x, value.y, st.z, st.w);
        }

        public void SetTextureOffset(string name, Vector2 value)
        {
            var st = GetTextureST(name);
            properties[name + "_ST"] = new Vector4(st.x, st.y, value.x, value.y);
        }

        public Vector2 GetTextureScale(string name) => new Vector2(GetTextureST(name).x, GetTextureST(name).y);
        public Vector2 GetTextureOffset(string name) => new Vector2(GetTextureST(name).z, GetTextureST(name).w);
        private Vector4 GetTextureST(string name) => GetProperty(name + "_ST") is Vector4 value ? value : new Vector4(1f, 1f, 0f, 0f);

        /// <summary>Replaces every property with the other material's.</summary>
        public void CopyPropertiesFromMaterial(Material source)
        {
            properties.Clear();
            foreach (var pair in source.properties) properties[pair.Key] = pair.Value;
        }
    }
}
