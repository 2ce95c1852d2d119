// Stand-in for the Unity engine: rendering (renderers, mesh filters, particle systems, cameras, lights,
// render settings, gizmos). Rendering keeps its state and draws nothing.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    /// <summary>
    /// A renderer keeps its materials. As in Unity, reading material or materials gives this renderer
    /// its own copies of shared materials (once).
    /// </summary>
    public class Renderer : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] Material[] m_Materials = new Material[0];
        [SerializeField] string m_SortingLayerName = "Default";
        [SerializeField] ShadowCastingMode m_CastShadows = ShadowCastingMode.On;
        [SerializeField] bool m_ReceiveShadows = true;
        [SerializeField] bool m_UseLightProbes = true;
        readonly HashSet<Material> ownMaterials = new HashSet<Material>();

        public bool enabled
        {
            get { return m_Enabled; }
            set { m_Enabled = value; }
        }

        public Material material
        {
            get { return m_Materials.Length == 0 ? null : Own(0); }
            set
            {
                SetSlot0(value);
                ownMaterials.Add(value);
            }
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < m_Materials.Length; i++)
                {
                    Own(i);
                }
                return (Material[])m_Materials.Clone();
            }
            set
            {
                m_Materials = value == null ? new Material[0] : (Material[])value.Clone();
                foreach (Material m in m_Materials)
                {
                    if (!ReferenceEquals(m, null))
                    {
                        ownMaterials.Add(m);
                    }
                }
            }
        }

        public string sortingLayerName
        {
            get { return m_SortingLayerName; }
            set { m_SortingLayerName = value; }
        }

        public ShadowCastingMode shadowCastingMode
        {
            get { return m_CastShadows; }
            set { m_CastShadows = value; }
        }

        public bool receiveShadows
        {
            get { return m_ReceiveShadows; }
            set { m_ReceiveShadows = value; }
        }

        public bool useLightProbes
        {
            get { return m_UseLightProbes; }
            set { m_UseLightProbes = value; }
        }

        void SetSlot0(Material value)
        {
            if (m_Materials.Length == 0)
            {
                m_Materials = new Material[1];
            }
            m_Materials[0] = value;
        }

        /// <summary>The material in slot i, first replaced by this renderer's own copy if it is shared.</summary>
        Material Own(int i)
        {
            Material m = m_Materials[i];
            if (!IsNull(m) && !ownMaterials.Contains(m))
            {
                Material copy = new Material(m);
                copy.name = m.name + " (Instance)";
                m_Materials[i] = copy;
                ownMaterials.Add(copy);
                m = copy;
            }
            return m;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] Transform[] m_Bones = new Transform[0];
        readonly Dictionary<int, float> blendShapeWeights = new Dictionary<int, float>();

        public Transform[] bones
        {
            get { return (Transform[])m_Bones.Clone(); }
            set { m_Bones = value == null ? new Transform[0] : (Transform[])value.Clone(); }
        }

        public void SetBlendShapeWeight(int index, float value)
        {
            blendShapeWeights[index] = value;
        }
    }

    /// <summary>A line renderer keeps its points and widths (SetPosition past the end adds points).</summary>
    public class LineRenderer : Renderer
    {
        [SerializeField] Vector3[] m_Positions = { Vector3.zero, new Vector3(0f, 0f, 1f) };
        [SerializeField] float m_StartWidth = 1f;
        [SerializeField] float m_EndWidth = 1f;

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0)
            {
                return;
            }
            if (index >= m_Positions.Length)
            {
                System.Array.Resize(ref m_Positions, index + 1);
            }
            m_Positions[index] = position;
        }

        public void SetWidth(float start, float end)
        {
            m_StartWidth = start;
            m_EndWidth = end;
        }
    }

    /// <summary>Holds a mesh. As in Unity, reading mesh gives this filter its own copy of a shared mesh
    /// (once), or a new empty mesh when there is none.</summary>
    public class MeshFilter : Component
    {
        [SerializeField] Mesh m_Mesh;
        Mesh ownMesh;

        public Mesh mesh
        {
            get
            {
                if (m_Mesh == null)
                {
                    m_Mesh = new Mesh();
                    ownMesh = m_Mesh;
                }
                else if (!ReferenceEquals(m_Mesh, ownMesh))
                {
                    Mesh copy = (Mesh)m_Mesh.CloneAsset();
                    copy.name = m_Mesh.name + " Instance";
                    m_Mesh = copy;
                    ownMesh = copy;
                }
                return m_Mesh;
            }
            set
            {
                m_Mesh = value;
                ownMesh = value;
            }
        }
    }

    /// <summary>
    /// A particle system emits nothing; it only knows whether it is playing. As with Unity's default
    /// "play on awake", it starts playing when its object becomes active, and stops when it goes inactive.
    /// </summary>
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        [SerializeField] bool m_PlayOnAwake = true;
        bool playing;

        public bool isStopped
        {
            get { return !playing; }
        }

        public void Play()
        {
            foreach (ParticleSystem ps in Family())
            {
                ps.playing = ps.gameObject == null || ps.gameObject.activeInHierarchy;
            }
        }

        public void Stop()
        {
            foreach (ParticleSystem ps in Family())
            {
                ps.playing = false;
            }
        }

        public void Clear()
        {
        }

        /// <summary>Whether it still emits or has live particles: with no particles, whether it plays.</summary>
        public bool IsAlive()
        {
            return IsAlive(true);
        }

        public bool IsAlive(bool withChildren)
        {
            if (!withChildren)
            {
                return playing;
            }
            foreach (ParticleSystem ps in Family())
            {
                if (ps.playing)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>This system and those below it (Unity's withChildren default).</summary>
        ParticleSystem[] Family()
        {
            return gameObject != null ? gameObject.GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        }

        void OnEnable()
        {
            if (m_PlayOnAwake)
            {
                playing = true;
            }
        }

        void OnDisable()
        {
            playing = false;
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    /// <summary>A camera draws nothing; it keeps its settings and turns screen points into rays.</summary>
    public class Camera : Behaviour
    {
        [SerializeField] Color m_BackGroundColor = new Color(0.192156866f, 0.3019608f, 0.4745098f, 0f);
        [SerializeField] float m_OrthographicSize = 5f;
        [SerializeField] float m_FieldOfView = 60f;
        [SerializeField] float m_NearClipPlane = 0.3f;
        [SerializeField] bool m_HasPixelRect;
        [SerializeField] Rect m_PixelRect;

        /// <summary>The first enabled camera tagged "MainCamera", else the first enabled camera.</summary>
        public static Camera main
        {
            get
            {
                Camera[] cameras = FindObjectsOfType<Camera>();
                foreach (Camera c in cameras)
                {
                    if (c.gameObject.tag == "MainCamera")
                    {
                        return c;
                    }
                }
                return cameras.Length > 0 ? cameras[0] : null;
            }
        }

        public Color backgroundColor
        {
            get { return m_BackGroundColor; }
            set { m_BackGroundColor = value; }
        }

        public float orthographicSize
        {
            get { return m_OrthographicSize; }
            set { m_OrthographicSize = value; }
        }

        /// <summary>Where on the screen the camera draws, in pixels; the whole screen unless set.</summary>
        public Rect pixelRect
        {
            get { return m_HasPixelRect ? m_PixelRect : new Rect(0f, 0f, Screen.width, Screen.height); }
            set
            {
                m_PixelRect = value;
                m_HasPixelRect = true;
            }
        }

        public float aspect
        {
            get
            {
                Rect r = pixelRect;
                return r.height > 0f ? r.width / r.height : 1f;
            }
        }

        /// <summary>The ray from the near plane through a screen point (pixels, z ignored).</summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            Rect r = pixelRect;
            float nx = r.width > 0f ? (pos.x - r.x) / r.width * 2f - 1f : 0f;
            float ny = r.height > 0f ? (pos.y - r.y) / r.height * 2f - 1f : 0f;
            Transform t = transform;
            Quaternion rot = t.rotation;
            float tanHalf = Mathf.Tan(m_FieldOfView * 0.5f * Mathf.Deg2Rad);
            Vector3 dir = new Vector3(nx * tanHalf * aspect, ny * tanHalf, 1f);
            return new Ray(t.position + rot * (dir * m_NearClipPlane), rot * dir);
        }
    }

    public class Light : Behaviour
    {
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] float m_Intensity = 1f;

        public Color color
        {
            get { return m_Color; }
            set { m_Color = value; }
        }

        public float intensity
        {
            get { return m_Intensity; }
            set { m_Intensity = value; }
        }
    }

    public enum FogMode { Linear = 1, ExponentialSquared = 3 }

    /// <summary>The scene's fog and ambient light settings, kept and not drawn.</summary>
    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogStartDistance { get; set; } = 0f;
        public static float fogEndDistance { get; set; } = 300f;
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static float ambientIntensity { get; set; } = 1f;
    }

    /// <summary>Editor drawing aids: they draw nothing.</summary>
    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;

        public static void DrawLine(Vector3 from, Vector3 to)
        {
        }

        public static void DrawWireSphere(Vector3 center, float radius)
        {
        }
    }

    /// <summary>Screen captures: there is no rendered screen, so nothing is written.</summary>
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename)
        {
        }
    }
}
