// Stand-in for the Unity engine: colliders and physics queries. There is no physics world:
// colliders only know their bounds, and raycasts hit nothing.
namespace UnityEngine
{
    public class Collider : Component
    {
        [SerializeField] bool m_Enabled = true;

        public bool enabled
        {
            get { return m_Enabled; }
            set { m_Enabled = value; }
        }

        /// <summary>The world-space box around the collider.</summary>
        public virtual Bounds bounds
        {
            get { return new Bounds(transform.position, Vector3.zero); }
        }

        public Vector3 ClosestPointOnBounds(Vector3 position)
        {
            return bounds.ClosestPoint(position);
        }
    }

    public class BoxCollider : Collider
    {
        [SerializeField] Vector3 m_Center = Vector3.zero;
        [SerializeField] Vector3 m_Size = Vector3.one;

        public Vector3 size
        {
            get { return m_Size; }
            set { m_Size = value; }
        }

        /// <summary>The world-space box around the collider's (moved, turned and scaled) box.</summary>
        public override Bounds bounds
        {
            get
            {
                Vector3 half = m_Size * 0.5f;
                Bounds b = new Bounds(transform.TransformPoint(m_Center - half), Vector3.zero);
                for (int i = 1; i < 8; i++)
                {
                    Vector3 corner = new Vector3(
                        (i & 1) != 0 ? half.x : -half.x,
                        (i & 2) != 0 ? half.y : -half.y,
                        (i & 4) != 0 ? half.z : -half.z);
                    b.Encapsulate(transform.TransformPoint(m_Center + corner));
                }
                return b;
            }
        }
    }

    public static class Physics
    {
        /// <summary>There is no physics world: nothing is hit.</summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default(RaycastHit);
            return false;
        }
    }
}
