/*
 * Draws a dashed path along a Catmull-Rom spline through the object's child handle transforms, and
 * reveals it in stages. GenerateMesh runs in Awake and samples the curve into a strip mesh of
 * separate dashes; after that, state changes only rewrite vertex colours. ShowDull, ShowBright and
 * Hide set the state and raise a flag, an optional iTween drives UpdateFill to reveal dashes over
 * time, and Update applies the flag through UpdateColours. Editor helpers rebuild the handle list
 * from the hierarchy, generate evenly spaced handles and draw gizmos of the dashes in world space.
 */
using System.Collections.Generic;
using AdvancedInspector;
using UnityEngine;

public partial class MapPath : MonoBehaviour
{
    /// <summary>
    /// Hidden draws nothing, Dull draws the revealed dashes in unlitColor, and Bright draws them in
    /// litColor.
    /// </summary>
    public enum EState
    {
        Hidden,
        Dull,
        Bright
    }

    public Material material;
    public Color unlitColor = Color.white;
    public Color litColor = Color.white;
    // The path is drawn as numDashes dashes, each a strip of numDashSubdivs samples (at least 2).
    public int numDashes = 10;
    public int numDashSubdivs = 4;
    // Share of each dash's length left empty, half at each end.
    public float gapSize = 0.2f;
    // Strip width in hundredths of a unit.
    public float width = 10f;
    // Handle count GenerateHandles makes from a lone end point (at least 4).
    public int numHandlesToGenerate = 6;

    /// <summary>
    /// Handles in path order. The first and last handles only steer the curve, which runs from the
    /// second handle to the next-to-last, so more than four are needed before any mesh, colour or
    /// gizmo is built.
    /// </summary>
    [SerializeField]
    private List<Transform> splinePoints = new List<Transform>();

    public EState CurrentState { get; private set; }

    private MeshFilter meshFilter;
    private MeshRenderer meshRender;
    // Dashes with an index below litDash are not drawn yet while the path is filling in.
    private int litDash;
    private bool shouldUpdateColours;

    /// <summary>
    /// Starts Hidden with the colour flag set, so the first Update writes clear colours. The mesh
    /// is built here from the handles present at that point.
    /// </summary>
    void Awake()
    {
        CurrentState = EState.Hidden;

        shouldUpdateColours = true;

        meshFilter = gameObject.GetComponent<MeshFilter>();
        if(meshFilter == null)
        {
            meshFilter = gameObject.AddComponent<MeshFilter>();
        }

        meshRender = gameObject.GetComponent<MeshRenderer>();
        if(meshRender == null)
        {
            meshRender = gameObject.AddComponent<MeshRenderer>();
        }
        meshRender.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        meshRender.receiveShadows = false;
        meshRender.useLightProbes = false;

        meshRender.material = material;

        if(meshFilter && meshFilter.mesh == null)
        {
            meshFilter.mesh = new Mesh();
        }

        GenerateMesh();
    }

    /// <summary>
    /// Rebuilds the handle list from the direct children in hierarchy order and renames them
    /// Handle0, Handle1 and so on, so reordering the children reorders the path.
    /// </summary>
    void GatherSplineHandles()
    {
        splinePoints = new List<Transform>();

        var i = 0;
        foreach(Transform child in transform)
        {
            child.gameObject.name = "Handle" + i;
            i++;
            splinePoints.Add(child);
        }
    }

    [Inspect]
    void AddHandle()
    {
        AddHandle(Vector3.zero);
    }

    /// <summary>
    /// Appends the handle at the end of the path, naming it after the handle count before it is
    /// added.
    /// </summary>
    void AddHandle(Vector3 local_pos)
    {
        var goHandle = new GameObject();
        goHandle.transform.SetParent(transform);
        goHandle.transform.localPosition = local_pos;
        goHandle.transform.localRotation = Quaternion.identity;
        goHandle.transform.localScale = Vector3.one;
        goHandle.gameObject.name = "Handle" + splinePoints.Count;
        splinePoints.Add(goHandle.transform);
    }

    [Inspect]
    void GenerateHandles()
    {
        // Lays numHandlesToGenerate handles on a straight line from this object's origin to the
        // one existing handle. With 6 handles and end point E, the inner four sit at 0, E/3, 2E/3
        // and E, and one extra is extrapolated at each end (-E/3 and 4E/3). The drawn curve then
        // runs exactly from the origin to E.
        if(splinePoints.Count == 1)
        {
            var end_point = splinePoints[0].localPosition;

            var handle_locations = new List<Vector3> {};

            var num_handles = numHandlesToGenerate - 2;
            for(int i = 0; i < num_handles; i++)
            {
                var t = (float)i / (num_handles - 1);
                handle_locations.Add(end_point * t);
            }

            handle_locations.Insert(0, handle_locations[0] - (handle_locations[1] - handle_locations[0]));
            handle_locations.Add(handle_locations[handle_locations.Count - 1] + (handle_locations[handle_locations.Count - 1] - handle_locations[handle_locations.Count - 2]));

            foreach(var handle in splinePoints)
            {
                DestroyImmediate(handle.gameObject);
            }
            splinePoints.Clear();

            foreach(var handle_loc in handle_locations)
            {
                AddHandle(handle_loc);
            }
        }
        else
        {
            Debug.Log("To run this you should just have one spline point at start of the path...");
        }
    }

    /// <summary>
    /// Each spline sample becomes two vertices, offset sideways by width/100 on each side, so width
    /// 10 gives a strip 0.2 units across. Samples within a dash are joined by two triangles, but
    /// the first sample of a dash is not joined to the previous dash, which leaves the gaps. The
    /// triangle slots for those skipped joins stay zero and collapse onto vertex 0 with no area.
    /// </summary>
    void GenerateMesh()
    {
        if(splinePoints.Count > 4)
        {
            var num_verts = numDashes * numDashSubdivs;

            var vertices = new Vector3[num_verts * 2];
            var uvs = new Vector2[num_verts * 2];
            var triangles = new int[(num_verts - 1) * 6];
            var colors = new Color[num_verts * 2];

            var i = 0;
            for(int dash_i = 0; dash_i < numDashes; dash_i++)
            {
                var dash_t_start = (float)dash_i / numDashes;
                var dash_t_end = (float)(dash_i + 1) / numDashes;

                // Each dash covers 1/numDashes of the curve, trimmed by gapSize/2 at each end:
                // with 10 dashes and a gap of 0.2, dash 0 spans t 0.01 to 0.09.
                var dash_gap_t_start = Mathf.Lerp(dash_t_start, dash_t_end, gapSize * 0.5f);
                var dash_gap_t_end = Mathf.Lerp(dash_t_end, dash_t_start, gapSize * 0.5f);

                var is_join_dash = false;

                var subdiv_inc = 1.0f / (numDashSubdivs - 1);
                for(int sub_i = 0; sub_i < numDashSubdivs; sub_i++)
                {
                    var dash_sub_t = sub_i * subdiv_inc;
                    var pos = GetSplinePoint(Mathf.Lerp(dash_gap_t_start, dash_gap_t_end, dash_sub_t));

                    // The direction is taken toward the next sample, or from the previous sample
                    // for the last one. Both versions point back along the path, so the sideways
                    // offsets stay on matching sides.
                    var plane_normal = Vector3.left;
                    if(sub_i < numDashSubdivs - 1)
                    {
                        var pos_next = GetSplinePoint(Mathf.Lerp(dash_gap_t_start, dash_gap_t_end, (sub_i + 1) * subdiv_inc));
                        var diff = pos - pos_next;
                        plane_normal = diff.normalized;
                    }
                    else
                    {
                        var pos_prev = GetSplinePoint(Mathf.Lerp(dash_gap_t_start, dash_gap_t_end, (sub_i - 1) * subdiv_inc));
                        var diff = pos_prev - pos;
                        plane_normal = diff.normalized;
                    }

                    // Swapping x and z with one sign flip turns the direction a quarter turn about
                    // the vertical axis, so (1,0,0) becomes (0,0,1). Zeroing y keeps the strip
                    // flat in the XZ plane.
                    var tmp = plane_normal.x;
                    plane_normal.x = -plane_normal.z;
                    plane_normal.z = tmp;
                    plane_normal.y = 0;

                    ref var v1 = ref vertices[i * 2];
                    v1 = pos + (plane_normal * width * 0.01f);
                    ref var v2 = ref vertices[i * 2 + 1];
                    v2 = pos - (plane_normal * width * 0.01f);

                    ref var color1 = ref colors[i * 2];
                    ref var color2 = ref colors[i * 2 + 1];
                    color1 = color2 = Color.clear;

                    var t = (float)sub_i / (numDashSubdivs - 1);
                    ref var uv1 = ref uvs[i * 2];
                    uv1 = new Vector2(t, 0);
                    ref var uv2 = ref uvs[i * 2 + 1];
                    uv2 = new Vector2(t, 1);

                    // Triangle slot i-1 joins sample i-1 to sample i, and its two triangles share
                    // the edge from vertex i*2-1 to vertex i*2.
                    if(i > 0)
                    {
                        if(is_join_dash)
                        {
                            // first tri
                            triangles[(i-1) * 6] = i * 2 - 2;
                            triangles[(i-1) * 6 + 1] = i * 2 - 1;
                            triangles[(i-1) * 6 + 2] = i * 2;

                            //second tri
                            triangles[(i-1) * 6 + 3] = i * 2 + 1;
                            triangles[(i-1) * 6 + 4] = i * 2;
                            triangles[(i-1) * 6 + 5] = i * 2 - 1;
                        }
                    }

                    i++;

                    // This is set only after the first sample, so the next sample in the same dash
                    // joins back to it. It starts false again for each new dash.
                    is_join_dash = true;
                }
            }

            meshFilter.mesh.Clear();
            meshFilter.mesh.vertices = vertices;
            meshFilter.mesh.colors = colors;
            meshFilter.mesh.uv = uvs;
            meshFilter.mesh.triangles = triangles;
        }
    }

    /// <summary>
    /// Draws 50 short crosspieces per dash along the curve in world space, at the strip's width.
    /// </summary>
    void DrawSplineGizmos()
    {
        if(splinePoints.Count > 4)
        {
            for(int i = 0; i < numDashes; i++)
            {
                var dash_t_start = (float)i / numDashes;
                var dash_t_end = (float)(i + 1) / numDashes;

                var dash_gap_t_start = Mathf.Lerp(dash_t_start, dash_t_end, gapSize * 0.5f);
                var dash_gap_t_end = Mathf.Lerp(dash_t_end, dash_t_start, gapSize * 0.5f);

                var subDivs = 50.0f;

                for(int sub_i = 0; sub_i < subDivs; sub_i++)
                {
                    var dash_sub_t = sub_i / subDivs;
                    var dash_sub_t_next = (sub_i + 1) / subDivs;

                    var gap_dash_sub_t = Mathf.Lerp(dash_gap_t_start, dash_gap_t_end, dash_sub_t);
                    var gap_dash_sub_t_next = Mathf.Lerp(dash_gap_t_start, dash_gap_t_end, dash_sub_t_next);

                    var pos = GetSplinePoint(gap_dash_sub_t, true);
                    var pos_next = GetSplinePoint(gap_dash_sub_t_next, true);

                    var plane_normal = (pos - pos_next).normalized;
                    var tmp = plane_normal.x;
                    plane_normal.x = -plane_normal.z;
                    plane_normal.z = tmp;
                    plane_normal.y = 0;

                    Gizmos.DrawLine(pos + (plane_normal * width * 0.01f), pos - (plane_normal * width * 0.01f));
                }
            }
        }
    }

    [Inspect]
    public void ShowDull(float show_time)
    {
        // A positive show_time hides every dash, then tweens a value from 0 to 1 over that time
        // and calls UpdateFill at each step. Zero or less reveals every dash at once.
        if(show_time > 0.0f)
        {
            litDash = numDashes;
            iTween.ValueTo(gameObject, iTween.Hash("from", 0f, "to", 1f, "time", show_time, "onupdatetarget", gameObject, "onupdate", "UpdateFill"));
        }
        else
        {
            litDash = 0;
        }

        CurrentState = EState.Dull;
        shouldUpdateColours = true;
    }

    [Inspect]
    public void ShowBright(float show_time)
    {
        if(show_time > 0.0f)
        {
            litDash = numDashes;
            iTween.ValueTo(gameObject, iTween.Hash("from", 0f, "to", 1f, "time", show_time, "onupdatetarget", gameObject, "onupdate", "UpdateFill"));
        }
        else
        {
            litDash = 0;
        }
        
        CurrentState = EState.Bright;
        shouldUpdateColours = true;
    }

    [Inspect]
    public void Hide()
    {
        // Dashes are not removed; the next Update sets every vertex colour to clear.
        CurrentState = EState.Hidden;
        shouldUpdateColours = true;
    }

    /// <summary>
    /// Maps tween progress to the first revealed dash, counting down from numDashes to 0, so the
    /// path fills in from its last dash back to its first. With 10 dashes, f = 0.3 gives 7, showing
    /// dashes 7 to 9. Colours are rebuilt only when that value changes.
    /// </summary>
    void UpdateFill(float f)
    {
        var prev_lit = litDash;
        litDash = (int)Mathf.Round(Mathf.Lerp(numDashes, 0.0f, f));
        if(litDash != prev_lit)
            shouldUpdateColours = true;
    }

    /// <summary>
    /// Colours are rebuilt at most once per frame, however many state or fill changes arrived since
    /// the last rebuild.
    /// </summary>
    void Update()
    {
        if(shouldUpdateColours)
            UpdateColours();
    }

    /// <summary>
    /// Both vertices of a sample get their dash's colour, in the same order GenerateMesh wrote
    /// them. The flag is cleared even when the mesh or handles are missing.
    /// </summary>
    void UpdateColours()
    {
        if(meshFilter && meshFilter.mesh && splinePoints.Count > 4)
        {
            var num_verts = numDashes * numDashSubdivs;

            var colors = new Color[num_verts * 2];

            var i = 0;
            for(int dash_i = 0; dash_i < numDashes; dash_i++)
            {
                for(int sub_i = 0; sub_i < numDashSubdivs; sub_i++)
                {
                    var color = GetDashColor(dash_i);

                    ref var color1 = ref colors[i * 2];
                    ref var color2 = ref colors[i * 2 + 1];
                    color1 = color2 = color;

                    i++;
                }
            }

            meshFilter.mesh.colors = colors;
        }

        shouldUpdateColours = false;
    }

    Color GetDashColor(int dash_i)
    {
        switch(CurrentState)
        {
            case EState.Hidden:
                return Color.clear;

            case EState.Dull:
                return (litDash <= dash_i) ? unlitColor : Color.clear;

            case EState.Bright:
                return (litDash <= dash_i) ? litColor : Color.clear;
        }

        return Color.clear;
    }

    /// <summary>
    /// Maps t from 0 to 1 across the segments between the second and next-to-last handles. With 6
    /// handles, p0 = 1 and p1 = 4; t = 0.5 lerps to 2.5, giving segment p2 = 2 and local t 0.5
    /// between handles 2 and 3, with handles 1 to 4 as controls. When t reaches the end, the
    /// next-to-last handle is returned. The world flag picks world positions over local ones.
    /// </summary>
    Vector3 GetSplinePoint(float t, bool world = false)
    {
        int p0, p1, p2;
        
        if(world)
        {
            p0 = 1;
            p1 = splinePoints.Count - 2;
            p2 = (int)Mathf.Floor(Mathf.Lerp(p0, p1, t)); // which 'dash' is this lerp'd t falling into?
            
            if(p2 >= p1)
            {
                return splinePoints[p1].position;
            }
            
            t = Mathf.Clamp01((t * (p1-p0)) - p2 + 1);
            
            return CatmullRom(splinePoints[p2-1].position, splinePoints[p2].position, splinePoints[p2+1].position, splinePoints[p2+2].position, t);
        }
        else
        {
            p0 = 1;
            p1 = splinePoints.Count - 2;
            p2 = (int)Mathf.Floor(Mathf.Lerp(p0, p1, t)); // which 'dash' is this lerp'd t falling into?
            
            if(p2 >= p1)
            {
                return splinePoints[p1].localPosition;
            }
            
            t = Mathf.Clamp01((t * (p1-p0)) - p2 + 1);
            
            return CatmullRom(splinePoints[p2-1].localPosition, splinePoints[p2].localPosition, splinePoints[p2+1].localPosition, splinePoints[p2+2].localPosition, t);
        }
        
    }

    /// <summary>
    /// Uniform Catmull-Rom between p1 and p2: t = 0 returns p1 and t = 1 returns p2, while p0 and
    /// p3 set the tangents.
    /// </summary>
    Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
    {
        Vector3 a = 0.5f * (2.0f * p1);
        Vector3 b = 0.5f * (p2 - p0);
        Vector3 c = 0.5f * (2.0f * p0 - 5.0f * p1 + 4.0f * p2 - p3);
        Vector3 d = 0.5f * (-p0 + 3.0f * p1 - 3.0f * p2 + p3);
        Vector3 pos = a + (b * t) + (c * t * t) + (d * t * t * t);
        
        return pos;
    }

    /// <summary>
    /// Cubic Bezier point with t clamped to 0..1. The curve starts at p0, ends at p3, and only
    /// passes near p1 and p2.
    /// </summary>
    public static Vector3 BezierPt(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
    {
        t = Mathf.Clamp01(t);
        var t2 = 1.0f - t;
        return (t2*t2*t2)*p0 + (3.0f*t2*t2*t)*p1 + (3.0f*t2*t*t)*p2 + (t*t*t)*p3;
    }

    /// <summary>
    /// Derivative of BezierPt with respect to t, which gives the curve's unnormalised tangent.
    /// </summary>
    public static Vector3 BezierDir(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
    {
        t = Mathf.Clamp01(t);
        var t2 = 1.0f - t;
        return 3.0f*t2*t2*(p1 - p0) + (6.0f*t2*t)*(p2 - p1) + (3.0f*t*t)*(p3 - p2);
    }

    /// <summary>
    /// Rebuilds the handle list on every gizmo draw, so child edits show at once. It then draws the
    /// dashes in unlitColor and each child as a small blue sphere.
    /// </summary>
    void OnDrawGizmos()
    {
        Gizmos.color = unlitColor;

        GatherSplineHandles();
        DrawSplineGizmos();

        Gizmos.color = Color.blue;

        foreach(Transform child in transform)
        {
            Gizmos.DrawWireSphere(child.position, 0.025f);
        }
    }
}
