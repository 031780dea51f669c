// Stand-in for the Unity engine: Shader, Material and MaterialPropertyBlock (property values kept; nothing is drawn).
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();

        private Shader(string name) => this.name = name;

        /// <summary>Every name is found (there are no shader assets to miss); the same name gives the same Shader.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Unity's Shader.Find returns null when no shader has the given name. Here a name with
            // no cached entry, or whose cached Shader was destroyed, gets a new Shader instead, so
            // only a null or empty name gives null.
            if (!shaders.TryGetValue(name, out Shader shader) || shader.destroyed)
            {
                shader = new Shader(name);
                shaders[name] = shader;
            }
            return shader;
        }

        public static int PropertyToID(string name) => StableHash.Of(name);
    }

    /// <summary>One property value by id. Kept in plain lists (not a dictionary) so that Instantiate copies them deep.</summary>
    [Serializable]
    internal struct PropertyEntry<T>
    {
        public int id;
        public T value;
    }

    internal static class PropertyLists
    {
        internal static void Set<T>(List<PropertyEntry<T>> list, int id, T value)
        {
            int i = list.FindIndex(e => e.id == id);
            PropertyEntry<T> entry = new PropertyEntry<T> { id = id, value = value };
            if (i >= 0) list[i] = entry; else list.Add(entry);
        }

        internal static bool TryGet<T>(List<PropertyEntry<T>> list, int id, out T value)
        {
            int i = list.FindIndex(e => e.id == id);
            value = i >= 0 ? list[i].value : default;
            return i >= 0;
        }

        internal static bool Has<T>(List<PropertyEntry<T>> list, int id) => list.Exists(e => e.id == id);
    }

    public class Material : Object
    {
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");

        private Shader m_Shader;
        private List<PropertyEntry<float>> m_Floats = new List<PropertyEntry<float>>();
        private List<PropertyEntry<Color>> m_Colors = new List<PropertyEntry<Color>>();
        /// <summary>
        /// Unity's Material also has SetTexture, GetTexture and SetVector. In this stub textures
        /// are reached only through mainTexture, so this list holds at most the "_MainTex" entry.
        /// </summary>
        private List<PropertyEntry<Texture>> m_Textures = new List<PropertyEntry<Texture>>();

        public Material(Shader shader)
        {
            if (ReferenceEquals(shader, null)) throw new ArgumentNullException(nameof(shader));
            m_Shader = shader;
        }

        public Material(Material source)
        {
            if (ReferenceEquals(source, null)) throw new ArgumentNullException(nameof(source));
            m_Shader = source.m_Shader;
            name = source.name;
            m_Floats = new List<PropertyEntry<float>>(source.m_Floats);
            m_Colors = new List<PropertyEntry<Color>>(source.m_Colors);
            m_Textures = new List<PropertyEntry<Texture>>(source.m_Textures);
        }

        public Shader shader
        {
            get => m_Shader;
            set => m_Shader = value;
        }

        /// <summary>The "_Color" property; white until set.</summary>
        public Color color
        {
            get => GetColor(ColorId);
            set => SetColor(ColorId, value);
        }

        /// <summary>The "_MainTex" property.</summary>
        public Texture mainTexture
        {
            get => PropertyLists.TryGet(m_Textures, MainTexId, out Texture t) ? t : null;
            set => PropertyLists.Set(m_Textures, MainTexId, value);
        }

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => PropertyLists.Set(m_Colors, nameID, value);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));

        public Color GetColor(int nameID)
        {
            if (PropertyLists.TryGet(m_Colors, nameID, out Color c)) return c;
            return nameID == ColorId ? Color.white : new Color(0f, 0f, 0f, 0f);
        }

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => PropertyLists.Set(m_Floats, nameID, value);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => PropertyLists.TryGet(m_Floats, nameID, out float f) ? f : 0f;

        public void SetInt(string name, int value) => SetInt(Shader.PropertyToID(name), value);
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public int GetInt(string name) => GetInt(Shader.PropertyToID(name));
        public int GetInt(int nameID) => (int)GetFloat(nameID);

        /// <summary>Stand-in: shaders declare no property list, so a material has "_Color", "_MainTex" and whatever was set on it.</summary>
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        public bool HasProperty(int nameID) => nameID == ColorId || nameID == MainTexId
            || PropertyLists.Has(m_Floats, nameID) || PropertyLists.Has(m_Colors, nameID) || PropertyLists.Has(m_Textures, nameID);
    }

    /// <summary>
    /// Unity's MaterialPropertyBlock also stores textures, vectors and matrices. This stub keeps
    /// only floats and colours, so isEmpty and Clear cover just those two lists.
    /// </summary>
    public sealed class MaterialPropertyBlock
    {
        private List<PropertyEntry<float>> floats = new List<PropertyEntry<float>>();
        private List<PropertyEntry<Color>> colors = new List<PropertyEntry<Color>>();

        public bool isEmpty => floats.Count == 0 && colors.Count == 0;

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => PropertyLists.Set(colors, nameID, value);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => PropertyLists.TryGet(colors, nameID, out Color c) ? c : new Color(0f, 0f, 0f, 0f);

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => PropertyLists.Set(floats, nameID, value);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => PropertyLists.TryGet(floats, nameID, out float f) ? f : 0f;

        public void Clear()
        {
            floats.Clear();
            colors.Clear();
        }

        /// <summary>Replaces this block's values with copies of another's (the renderer keeps a copy, as Unity does).</summary>
        internal void CopyFrom(MaterialPropertyBlock other)
        {
            floats = new List<PropertyEntry<float>>(other.floats);
            colors = new List<PropertyEntry<Color>>(other.colors);
        }
    }
}
