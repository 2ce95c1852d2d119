// Stand-in for TextMesh Pro: namespace TMPro (TMP_Text, TextMeshProUGUI, font assets, the text info
// that ForceMeshUpdate fills, ShaderUtilities and the text-changed event). Rendering keeps its state
// and draws nothing: ForceMeshUpdate lays the text out as one line of equal boxes, one per visible
// character, so code that reads or bends the glyph vertices has real data.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Asset : ScriptableObject
    {
    }

    public class TMP_FontAsset : TMP_Asset
    {
    }

    public struct TMP_CharacterInfo
    {
        public bool isVisible;
        public int vertexIndex;
    }

    public struct TMP_MeshInfo
    {
        public Mesh mesh;
        public Vector3[] vertices;
        public Vector2[] uvs2;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
        public TMP_MeshInfo[] meshInfo = new TMP_MeshInfo[1];
    }

    public static class ShaderUtilities
    {
        public static int ID_OutlineColor = Shader.PropertyToID("_OutlineColor");
    }

    public class FastAction<A>
    {
        readonly List<Action<A>> actions = new List<Action<A>>();

        public void Add(Action<A> rhs)
        {
            if (!actions.Contains(rhs))
            {
                actions.Add(rhs);
            }
        }

        public void Remove(Action<A> rhs)
        {
            actions.Remove(rhs);
        }

        public void Call(A a)
        {
            foreach (Action<A> action in actions.ToArray())
            {
                action(a);
            }
        }
    }

    public static class TMPro_EventManager
    {
        /// <summary>Called with the text object each time its mesh is generated (ForceMeshUpdate).</summary>
        public static readonly FastAction<UnityEngine.Object> TEXT_CHANGED_EVENT = new FastAction<UnityEngine.Object>();
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        const float GlyphWidth = 18f;
        const float GlyphHeight = 36f;

        [SerializeField] protected string m_text = string.Empty;
        [SerializeField] protected TMP_FontAsset m_fontAsset;
        [SerializeField] protected Material m_sharedMaterial;
        TMP_TextInfo m_textInfo;

        public virtual string text
        {
            get { return m_text; }
            set
            {
                value = value ?? string.Empty;
                if (m_text != value)
                {
                    m_text = value;
                    SetVerticesDirty();
                }
            }
        }

        /// <summary>Setting another font drops a material set for the old one, as TextMesh Pro does.</summary>
        public TMP_FontAsset font
        {
            get { return m_fontAsset; }
            set
            {
                if (m_fontAsset == value)
                {
                    return;
                }
                m_fontAsset = value;
                m_sharedMaterial = null;
                SetMaterialDirty();
            }
        }

        public virtual Material fontMaterial
        {
            get { return m_sharedMaterial != null ? m_sharedMaterial : material; }
            set
            {
                if (m_sharedMaterial == value)
                {
                    return;
                }
                m_sharedMaterial = value;
                SetMaterialDirty();
            }
        }

        public TMP_TextInfo textInfo
        {
            get { return m_textInfo ?? (m_textInfo = new TMP_TextInfo()); }
        }

        /// <summary>Fills textInfo from the text: one character info per character (visible unless white
        /// space; vertexIndex = 4 × the number of visible characters before it) and one mesh with four
        /// vertices per visible character (bottom left, top left, top right, bottom right); then raises
        /// TMPro_EventManager.TEXT_CHANGED_EVENT. Does nothing while inactive, unless ignoreActiveState.</summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            if (!ignoreActiveState && !IsActive())
            {
                return;
            }
            string s = m_text ?? string.Empty;
            TMP_TextInfo info = textInfo;
            int visibleCount = 0;
            foreach (char c in s)
            {
                if (!char.IsWhiteSpace(c))
                {
                    visibleCount++;
                }
            }
            Vector3[] vertices = new Vector3[visibleCount * 4];
            Vector2[] uvs2 = new Vector2[visibleCount * 4];
            int[] triangles = new int[visibleCount * 6];
            info.characterCount = s.Length;
            info.characterInfo = new TMP_CharacterInfo[s.Length];
            RectTransform rt = rectTransform;
            float x = rt != null ? rt.rect.xMin : 0f;
            int visible = 0;
            for (int i = 0; i < s.Length; i++)
            {
                bool isVisible = !char.IsWhiteSpace(s[i]);
                int v = visible * 4;
                info.characterInfo[i] = new TMP_CharacterInfo { isVisible = isVisible, vertexIndex = v };
                if (isVisible)
                {
                    vertices[v] = new Vector3(x, -GlyphHeight * 0.5f, 0f);
                    vertices[v + 1] = new Vector3(x, GlyphHeight * 0.5f, 0f);
                    vertices[v + 2] = new Vector3(x + GlyphWidth, GlyphHeight * 0.5f, 0f);
                    vertices[v + 3] = new Vector3(x + GlyphWidth, -GlyphHeight * 0.5f, 0f);
                    int t = visible * 6;
                    triangles[t] = v;
                    triangles[t + 1] = v + 1;
                    triangles[t + 2] = v + 2;
                    triangles[t + 3] = v + 2;
                    triangles[t + 4] = v + 3;
                    triangles[t + 5] = v;
                    visible++;
                }
                x += GlyphWidth;
            }
            Mesh mesh = info.meshInfo[0].mesh ?? new Mesh();
            mesh.Clear();
            mesh.vertices = vertices;
            mesh.uv2 = uvs2;
            mesh.triangles = triangles;
            info.meshInfo[0] = new TMP_MeshInfo { mesh = mesh, vertices = vertices, uvs2 = uvs2 };
            canvasRenderer.SetMesh(mesh);
            TMPro_EventManager.TEXT_CHANGED_EVENT.Call(this);
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
