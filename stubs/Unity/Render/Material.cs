// Stand-in for Unity's Shader, Material and MaterialPropertyBlock (not Unity): named property bags; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> loaded = new Dictionary<string, Shader>();
        private static readonly string[] UrpProperties = { "_BaseColor", "_BaseMap", "_Color", "_MainTex", "_Surface", "_Blend", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull", "_EmissionColor" };
        private static readonly string[] StandardProperties = { "_Color", "_MainTex", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite", "_EmissionColor", "_Glossiness", "_Metallic" };
        private static readonly string[] BasicProperties = { "_Color", "_MainTex" };

        private string[] properties;

        // Every shader name resolves, as if the project's shaders and Unity's built-in ones were all included.
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            if (!loaded.TryGetValue(name, out Shader shader) || shader == null)
            {
                shader = new Shader { name = name };
                shader.properties = name.StartsWith("Universal Render Pipeline/", StringComparison.Ordinal) ? UrpProperties
                    : name == "Standard" ? StandardProperties
                    : name.StartsWith("Hidden/", StringComparison.Ordinal) ? new string[0]
                    : BasicProperties;
                loaded[name] = shader;
            }

            return shader;
        }

        internal bool HasProperty(string propertyName)
        {
            return Array.IndexOf(properties, propertyName) >= 0;
        }

        internal int defaultRenderQueue => name.Contains("Transparent") || name.StartsWith("Sprites/", StringComparison.Ordinal) ? 3000 : 2000;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();
        private int queue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            queue = source.queue;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
        }

        public Shader shader { get; set; }

        public int renderQueue
        {
            get => queue >= 0 ? queue : (shader != null ? shader.defaultRenderQueue : 2000);
            set => queue = value;
        }

        public Color color
        {
            get => GetColor(MainName("_BaseColor", "_Color"));
            set => SetColor(MainName("_BaseColor", "_Color"), value);
        }

        public Texture mainTexture
        {
            get => GetTexture(MainName("_BaseMap", "_MainTex"));
            set => SetTexture(MainName("_BaseMap", "_MainTex"), value);
        }

        /// <summary>
        /// A name stored through any setter counts here even when the shader lacks it, while
        /// Unity's HasProperty checks only the shader's properties.
        /// </summary>
        public bool HasProperty(string propertyName)
        {
            return values.ContainsKey(propertyName) || (shader != null && shader.HasProperty(propertyName));
        }

        public void SetColor(string propertyName, Color value)
        {
            values[propertyName] = value;
        }

        public Color GetColor(string propertyName)
        {
            return values.TryGetValue(propertyName, out object value) && value is Color c ? c : Color.white;
        }

        public void SetFloat(string propertyName, float value)
        {
            values[propertyName] = value;
        }

        public void SetInt(string propertyName, int value)
        {
            values[propertyName] = (float)value;
        }

        public void SetTexture(string propertyName, Texture value)
        {
            values[propertyName] = value;
        }

        public Texture GetTexture(string propertyName)
        {
            return values.TryGetValue(propertyName, out object value) ? value as Texture : null;
        }

        public void EnableKeyword(string keyword)
        {
            keywords.Add(keyword);
        }

        public void DisableKeyword(string keyword)
        {
            keywords.Remove(keyword);
        }

        public bool IsKeywordEnabled(string keyword)
        {
            return keywords.Contains(keyword);
        }

        /// <summary>
        /// The tag and value are ignored, unlike Unity, which stores the override tag on the
        /// material so GetTag and replacement shaders can read it.
        /// </summary>
        public void SetOverrideTag(string tag, string value)
        {
        }

        private string MainName(string pipelineName, string builtinName)
        {
            return shader != null && shader.HasProperty(pipelineName) ? pipelineName : builtinName;
        }
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        public void SetColor(string name, Color value)
        {
            colors[name] = value;
        }

        public Color GetColor(string name)
        {
            return colors.TryGetValue(name, out Color value) ? value : default(Color);
        }
    }
}
