/*
 * Bends TextMeshPro UI text along an AnimationCurve by moving each visible character's corners up
 * or down. While enabled it listens to TMP's text-changed event, and a change to its own text
 * component clears the vertex cache and calls ApplyCurve. ApplyCurve takes the first sub-mesh's
 * vertices as source positions, writes displaced positions into the mesh and passes the mesh to
 * the canvas renderer.
 */
using UnityEngine;
using TMPro;

[ExecuteInEditMode]
public partial class TMProCurvedText : MonoBehaviour {

    void Awake()
    {
 
        // This cast gives null when the transform is not a RectTransform, so ApplyCurve fetches it
        // again if needed.
        rectTransform = transform as RectTransform;
        m_TextComponent = gameObject.GetComponent<TextMeshProUGUI>();
 
    }

    void OnEnable()
    {
        TMPro_EventManager.TEXT_CHANGED_EVENT.Add(OnTextChanged);

        // Regenerates the text mesh so textInfo is current when curving starts.
        m_TextComponent.ForceMeshUpdate();
    }

    void OnDisable()
    {
        TMPro_EventManager.TEXT_CHANGED_EVENT.Remove(OnTextChanged);
    }

    void OnDestroy()
    {
        TMPro_EventManager.TEXT_CHANGED_EVENT.Remove(OnTextChanged);
    }

    void Update()
    {
    }

    void OnValidate()
    {
    }

    void OnTextChanged(Object obj)
    {
        // The event is raised for every TMP text object, so only this object's own component is
        // handled.
        if (obj == m_TextComponent) {
            cachedVertices = null;
            ApplyCurve (m_TextComponent);
        }
    }


    void ApplyCurve(TextMeshProUGUI textComponent)
    {
        TMP_TextInfo textInfo = m_TextComponent.textInfo;
        if (cachedVertices == null) {
            
            // first go - do work!
            textInfo = m_TextComponent.textInfo;
            cachedVertices = textInfo.meshInfo [0].vertices;

        } else {
            // second go - just apply vertices - else this goes recursive!
            if (BodgeApplyCount > 0) {
                BodgeApplyCount--;
            } else {
                return;
            }

        }

        if (rectTransform == null) {
            rectTransform = transform as RectTransform;
        }

        CanvasRenderer cr = textComponent.canvasRenderer;

        Mesh mesh = textInfo.meshInfo [0].mesh;
        int characterCount = textInfo.characterCount;

        // Clearing the cache here means the next call starts from freshly read vertices.
        if (cachedVertices == null || Curve == null || mesh == null) {
            cachedVertices = null;
            return;
        }

        // Mesh.vertices returns a new array, so the edits reach the mesh only through the
        // assignment after the loop.
        Vector3[] vertices = mesh.vertices;

        if (characterCount > 0) {
            float boundsMinX = cachedVertices [cachedVertices.Length - 3].x + 0;
            float boundsMaxX = cachedVertices [0].x + 0;

            boundsMinX = rectTransform.rect.xMin;
            boundsMaxX = rectTransform.rect.xMax;

            float firstCharacter = cachedVertices [3].x;
            // Mathf.Lerp clamps t, so with BodgeCentre 20 and BodgeAdjust 100, a first-quad x of
            // 50 gives offset 10, and any x of 100 or more gives 0.
            float offset = Mathf.Lerp (BodgeCentre, 0, firstCharacter / BodgeAdjust);

            float height = CurveHeight;

            Vector3 styleOffset = Vector3.zero;

            for (int i = 0; i < characterCount; i++) {
                if (!textInfo.characterInfo [i].isVisible)
                    continue;

                int index = textInfo.characterInfo [i].vertexIndex;

                Vector3 bl = cachedVertices [index];
                Vector3 tl = cachedVertices [index + 1];
                Vector3 tr = cachedVertices [index + 2];
                Vector3 br = cachedVertices [index + 3];

                bl += Vector3.left * offset;
                br += Vector3.left * offset;
                tl += Vector3.left * offset;
                tr += Vector3.left * offset;

                // Despite its name, charWidth is the quad's height, used to place the top edge.
                float charWidth = tl.y - bl.y;

                // Maps x into the rect's width, so with xMin -100 and xMax 100, x 0 gives 0.5.
                float curveX1 = (bl.x - boundsMinX) / (boundsMaxX - boundsMinX);
                float curveX2 = (br.x - boundsMinX) / (boundsMaxX - boundsMinX);

                float curveY1 = Curve.Evaluate (curveX1);
                float curveY2 = Curve.Evaluate (curveX2);

                // With a curve value of 0.5 and CurveHeight 40, the corner rises 20.
                bl += Vector3.up * curveY1 * height + styleOffset;
                br += Vector3.up * curveY2 * height + styleOffset;

                // Letter Style
                if (KeepLettersVertical) {
                    tl += Vector3.up * curveY1 * height + styleOffset;
                    tr += Vector3.up * curveY2 * height + styleOffset;
                } else {
                    // (y, -x) is perpendicular to the baseline, so a flat baseline (1,0) gives
                    // down (0,-1) and leaves the letter upright. Raising TextAngle toward 1 pulls
                    // the tilt back to vertical.
                    Vector3 direction = br - bl;
                    Vector2 perpendicular = new Vector2(direction.x, direction.y);
                    perpendicular.Normalize();

                    Vector3 vert3 = new Vector3(perpendicular.y, -perpendicular.x, 0);
                    vert3 = Vector3.Lerp(vert3 , Vector3.down, TextAngle);

                    tl = bl - vert3 * charWidth;
                    tr = br - vert3 * charWidth;

                }
                // The corners are written back in the same order they were read from the cache.
                vertices [index] = bl;
                vertices [index + 1] = tl;
                vertices [index + 2] = tr;
                vertices [index + 3] = br;
            }
        }
        mesh.vertices = vertices;
        mesh.uv2 = textInfo.meshInfo [0].uvs2;
        cr.SetMesh (mesh);
    }

    public AnimationCurve Curve;

    public float CurveHeight;

    public float TextAngle;

    public bool KeepLettersVertical;

    public float BodgeCentre;

    public float BodgeAdjust;

    public int BodgeApplyCount;

    private TextMeshProUGUI m_TextComponent;

    private RectTransform rectTransform;

    private Vector3[] cachedVertices;
}
