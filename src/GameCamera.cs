/*
 * Keeps a shared stack of gameplay cameras and blends them into one view. Each GameCamera that is
 * enabled queues a CameraEntry in a pending list; whichever instance sits at index 0 of the stack
 * (the main camera) updates every entry's alpha in LateUpdate and moves its own transform toward
 * the weighted pose of the shots above it. The share of the view left uncovered drives idle
 * effects read from the main camera's Animator: turning toward a look target, rising and pitching
 * for tall enemies, and shake. Camera objects come from a static pool keyed by prefab name and are
 * deactivated, not destroyed, when a shot ends. The stacks, pool and shake value are static and
 * shared by every instance; pending entries join the stack at the end of the next LateUpdate.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using AdvancedInspector;

public partial class GameCamera : MonoBehaviour
{

    partial class CameraEntry
    {
        /// <summary>
        /// Alpha starts at 1 when blend_in is 0, so a shot with no blend-in shows fully at once;
        /// otherwise it starts hidden and DoBlendIn raises it each frame.
        /// </summary>
        public CameraEntry(GameCamera ob, float blend_in, float blend_out)
        {
            CameraObject = ob;
            CameraAnimator = ob.GetComponent<Animator>();
            BlendInTime = blend_in;
            BlendOutTime = blend_out;
            if (blend_in == 0)
            {
                Alpha = 1f;
            }
            else
            {
                Alpha = 0f;
            }
            WantsToBlendOut = false;
            hasOwner = false;
            owner = null;
        }

        /// <summary>
        /// Restarts the blend the same way as the constructor. The owner is only set when o is
        /// non-null, so passing null keeps any owner given earlier.
        /// </summary>
        public void SetBlendValues(float blend_in, float blend_out, Combatant o)
        {
            if (blend_in == 0)
            {
                Alpha = 1f;
            }
            else
            {
                Alpha = 0f;
            }
            BlendInTime = blend_in;
            BlendOutTime = blend_out;
            if (o)
            {
                hasOwner = true;
                owner = o;
            }
        }

        /// <summary>
        /// Called for each stack entry from the main camera's LateUpdate. While the camera exists
        /// its pose is recorded, so GetTransform can still return a pose after the camera object is
        /// gone.
        /// </summary>
        public void Update()
        {
            if (IsCameraAlive())
            {
                LastPosition = CameraObject.transform.position;
                LastOrientation = CameraObject.transform.rotation;
            }
            // hasOwner tells "never had an owner" apart from "owner destroyed"; Unity's == null is
            // true for a destroyed Combatant, so the shot fades once its owner dies.
            if (hasOwner && owner == null)
            {
                BlendOut();
            }
            if (WantsToBlendOut || !IsCameraAlive())
            {
                DoBlendOut();
            }
            else
            {
                DoBlendIn();
            }

            // Fully faded cameras go back to the pool. DoBlendIn has already run this frame, so a
            // fresh entry starting at Alpha 0 has been raised above 0 before this check whenever
            // time has advanced.
            if (Alpha == 0f && CameraObject)
            {
                DestroyCamera(CameraObject.gameObject);
            }
        }

        public void BlendOut()
        {
            WantsToBlendOut = true;
        }

        /// <summary>
        /// Alpha falls by deltaTime/BlendOutTime each frame; with 0.5 s at 60 fps that is 1/30 per
        /// frame, so 1 reaches 0 in 30 frames. A time of 0 or less cuts to 0 at once.
        /// </summary>
        void DoBlendOut()
        {
            if (BlendOutTime <= 0)
            {
                Alpha = 0f;
            }
            else
            {
                Alpha -= Time.deltaTime / BlendOutTime;
                Alpha = Mathf.Clamp01(Alpha);
            }
        }

        /// <summary>
        /// Mirror of DoBlendIn's fade: with BlendInTime 0.5 at 60 fps Alpha rises by 1/30 per frame
        /// and is clamped at 1.
        /// </summary>
        void DoBlendIn()
        {
            if (BlendInTime <= 0)
            {
                Alpha = 1f;
            }
            else
            {
                Alpha += Time.deltaTime / BlendInTime;
                Alpha = Mathf.Clamp01(Alpha);
            }
        }

        public Boolean IsCameraAlive()
        {
            return (CameraObject != null);
        }

        /// <summary>
        /// The camera must be gone and the alpha spent; LateUpdate also drops entries whose camera
        /// object has been deactivated.
        /// </summary>
        public Boolean IsReadyToDelete()
        {
            return (!IsCameraAlive() && Alpha <= 0f);
        }

        /// <summary>
        /// Falls back to the last pose recorded in Update, so a shot whose camera was destroyed can
        /// still be blended out from where it was.
        /// </summary>
        public void GetTransform(out Vector3 pos, out Quaternion orientation)
        {
            if (CameraObject)
            {
                pos = CameraObject.transform.position;
                orientation = CameraObject.transform.rotation;
            }
            else
            {
                pos = LastPosition;
                orientation = LastOrientation;
            }

        }

        /// <summary>
        /// Can turn null when the GameCamera is destroyed; use IsCameraAlive before touching it.
        /// </summary>
        public GameCamera CameraObject;

        public Animator CameraAnimator;

        /// <summary>How much of this camera's shot shows, 0 to 1.</summary>
        public float Alpha;

        public float BlendInTime;

        public float BlendOutTime;

        /// <summary>
        /// Nothing in this class clears it once set, so an entry asked to blend out keeps fading
        /// until removed.
        /// </summary>
        private bool WantsToBlendOut;

        private bool hasOwner;

        private Combatant owner;

        private Vector3 LastPosition;

        /// <summary>
        /// Identity so GetTransform gives a valid rotation even if the camera dies before its first
        /// Update.
        /// </summary>
        private Quaternion LastOrientation = Quaternion.identity;
    }

    /// <summary>
    /// When set, DestroyCamera unparents the camera and destroys this object.
    /// </summary>
    public GameObject Root
    {
        set;
        get;
    }

    /// <summary>
    /// StaticTime only counts on the main camera, and is reset by LookAt and whenever IsMoving is
    /// true.
    /// </summary>
    public bool IsReadyForPlayCard()
    {
        return (StaticTime > PlayCardStaticTime);
    }

    public bool IsReadyForAction()
    {
        return (StaticTime > PreActionStaticTime);
    }

    /// <summary>
    /// Index 0 is the main game camera; entries above it are custom shots, each later one blended
    /// over the earlier ones.
    /// </summary>
    static List<CameraEntry> CameraStack = new List<CameraEntry>();

    /// <summary>
    /// Entries registered by OnEnable wait here so the stack is not changed during the blend pass;
    /// the tail of LateUpdate appends them.
    /// </summary>
    static List<CameraEntry> PendingCameraStack = new List<CameraEntry>();

    /// <summary>
    /// Keyed by prefab name, so two prefabs with the same name share one pool and CreateCamera
    /// skips the second.
    /// </summary>
    static Dictionary<string, HashSet<GameObject>> CameraPool = new Dictionary<string, HashSet<GameObject>>();

    /// <summary>
    /// Returns the first inactive instance after activating it, which runs OnEnable and queues a
    /// new stack entry. Returns null for an unknown prefab or when every instance is in use.
    /// </summary>
    public static GameObject GetCameraFromPool(GameObject prefab)
    {
        if (CameraPool.ContainsKey(prefab.name))
        {
            HashSet<GameObject> objects = CameraPool[prefab.name];
            //try get inactive one first
            foreach (GameObject cam in objects)
            {
                if (!cam.activeSelf)
                {
                    cam.SetActive(true);
                    return cam;
                }
            }

            //Most likely should never Reach here, If created correctly, the pool should never run dry.
            Debug.LogError("No cameras left in pool of type: " + prefab);
            return null;
        }
        else
        {
            Debug.LogError("Camera not found in pool: " + prefab);
            return null;
        }
    }

    /// <summary>
    /// Builds a pool only the first time a prefab name is seen; later calls do nothing, even with a
    /// larger num.
    /// </summary>
    public static void CreateCamera(GameObject prefab, int num, bool keep_active = false)
    {
        if (!CameraPool.ContainsKey(prefab.name))
        {
            HashSet<GameObject> objects = new HashSet<GameObject>();
            for (int i = 0; i < num; i++)
            {
                GameObject cam = Instantiate(prefab);
                objects.Add(cam);
            }

            CameraPool.Add(prefab.name, objects);
            Debug.Log("Adding Camera to Pool: " + prefab.GetInstanceID() + " " + prefab.name);

            // Unless keep_active, every new instance is deactivated at once so it waits in the
            // pool until GetCameraFromPool.
            if (!keep_active)
            {

                foreach (GameObject cam in objects)
                {
                    DestroyCamera(cam);
                }
            }
        }
    }

    /// <summary>
    /// Pooled cameras are only deactivated; cameras outside every pool are destroyed, which runs
    /// OnDestroy and removes their stack entries.
    /// </summary>
    public static void DestroyCamera(GameObject cam)
    {
        bool found = false;
        GameCamera gc = cam.GetComponent<GameCamera>();
        // The camera is unparented first because destroying Root would also destroy its children,
        // the camera included.
        if (gc && gc.Root != null)
        {
            gc.transform.SetParent(null);
            Destroy(gc.Root);
        }

        foreach (KeyValuePair<string, HashSet<GameObject>> pair in CameraPool)
        {
            if (pair.Value.Contains(cam))
            {
                found = true;
                cam.SetActive(false);
                break;
            }
        }

        if (!found)
        {
            Debug.LogError("Camera " + cam + " not found in pool - destroying manually - probably bad for perf");
            Destroy(cam.gameObject);

        }
    }

    /// <summary>
    /// Keeps the strongest request; the main camera resets it to 0 after applying it, so callers
    /// must ask every frame. Mathf.Lerp clamps its t, so above 1 frequency and angle stop growing,
    /// while the noise amplitude still scales with it.
    /// </summary>
    public static void SetCameraShake(float shake)
    {
        CameraShake = Mathf.Max(CameraShake, shake);
    }

    public static float GetCameraShake()
    {
        return CameraShake;
    }

    /// <summary>
    /// True while any custom shot sits above the main entry or any entry is still pending.
    /// </summary>
    public static bool IsDoingIntro()
    {
        return (CameraStack.Count > 1 || PendingCameraStack.Count > 0);
    }

    public static bool IsActive()
    {
        if (CameraStack != null)
        {
            return (CameraStack.Count > 0 || PendingCameraStack.Count > 0);
        }
        return false;
    }

    public static void SetAdjustForHeight(bool adjust)
    {
        foreach (CameraEntry ce in CameraStack)
        {
            if (ce.CameraObject)
            {
                ce.CameraObject.AdjustForHeight = adjust;
            }
        }
    }

    static bool b_BlendOutCustomCameras
    {
        get;
        set;
    }

    /// <summary>
    /// Only sets a flag; the fade starts at the end of the next LateUpdate, after pending entries
    /// have joined the stack, so shots enabled this frame are faded too.
    /// </summary>
    public static void BlendOutCustomCameras()
    {
        b_BlendOutCustomCameras = true;
    }

    static void DoBlendOutCustomCameras()
    {
        // skip the first entry because thats the main Game Camera..
        for (int i = CameraStack.Count - 1; i >= 1; i--)
        {
            CameraStack[i].BlendOut();
        }

        for (int i = PendingCameraStack.Count - 1; i >= 1; i--)
        {
            PendingCameraStack[i].BlendOut();
        }
        b_BlendOutCustomCameras = false;
    }

    /// <summary>
    /// Kill returns each custom shot to the pool without a fade. Both lists are then emptied, index
    /// 0 included, so no camera drives the blend until OnEnable registers a new entry.
    /// </summary>
    public static void DestroyCustomCameras()
    {
        // skip the first entry because thats the main Game Camera..
        for (int i = CameraStack.Count - 1; i >= 1; i--)
        {
            if (CameraStack[i].CameraObject)
            {
                CameraStack[i].CameraObject.Kill();
            }
        }

        for (int i = PendingCameraStack.Count - 1; i >= 1; i--)
        {
            if (PendingCameraStack[i].CameraObject)
            {
                PendingCameraStack[i].CameraObject.Kill();
            }
        }

        CameraStack.Clear();
        PendingCameraStack.Clear();
    }

    /// <summary>
    /// Returns the topmost entry whose camera still exists, which can be a raw custom shot rather
    /// than the blended main camera; zero when none does.
    /// </summary>
    public static Vector3 GetPosition()
    {
        for (int i = CameraStack.Count - 1; i >= 0; --i)
        {
            if (CameraStack[i].CameraObject)
            {
                return CameraStack[i].CameraObject.transform.position;
            }
        }

        return Vector3.zero;
    }

    public static Quaternion GetRotation()
    {
        for (int i = CameraStack.Count - 1; i >= 0; --i)
        {
            if (CameraStack[i].CameraObject)
            {
                return CameraStack[i].CameraObject.transform.rotation;
            }
        }
        return Quaternion.identity;
    }

    /// <summary>
    /// Removes this object from its pool and drops a pool that becomes empty, so CreateCamera can
    /// rebuild it under that name.
    /// </summary>
    void OnDestroy()
    {
        string camera_key = string.Empty;
        foreach (KeyValuePair<string, HashSet<GameObject>> pair in CameraPool)
        {
            if (pair.Value.Contains(gameObject))
            {
                pair.Value.Remove(gameObject);
                camera_key = pair.Key;
            }
        }
        if (camera_key != string.Empty)
        {
            HashSet<GameObject> pool = CameraPool[camera_key];
            if (pool.Count == 0)
            {
                CameraPool.Remove(camera_key);
            }
        }
        CleanUp();
    }

    /// <summary>
    /// Drops entries for this camera from both lists, so no fade-out runs from the poses it
    /// recorded.
    /// </summary>
    void CleanUp()
    {
        // remove all cameras that reference this one
        CameraStack.RemoveAll(x => x.CameraObject == this);
        PendingCameraStack.RemoveAll(x => x.CameraObject == this);
    }

    // Use this for initialization
    void OnEnable()
    {
        // Only the live stack is checked, so the first camera to register gets a blend-in of 0 and
        // takes the view at Alpha 1.
        bool empty = (CameraStack.Count == 0);
        // Because of the way the camera/post FX stuff is set up, making the first camera blend in causes all kinds of problems... an obvious fix would just be to disable PostFX while a camera is blending in
        // but thats a massive issue too with initialization etc... so for now, first camera never blends in.
        float blend_in_time = (!empty) ? BlendInTime : 0f;
        // The entry joins the stack at the end of the next LateUpdate, on top of the entries
        // already there.
        PendingCameraStack.Add(new CameraEntry(this, blend_in_time, BlendOutTime));

        if (Game.Instance)
        {
            // Both look positions start at the arena's centre marker, so CurrLookPos is valid
            // before any LookAt call.
            OldLookPos = NewLookPos = Game.Instance.CentreMarker.position;
        }
        
        noise = new PerlinNoise(0);
    }

    /// <summary>
    /// Replaces any earlier set rather than adding to it.
    /// </summary>
    public void SetPerformersToHide(List<Performer> performers_to_hide)
    {
        hiddenPerformers = new HashSet<Performer>();
        foreach (Performer p in performers_to_hide)
        {
            hiddenPerformers.Add(p);
        }
    }

    /// <summary>
    /// A performer counts as hidden while any camera on the stack lists it, including a shot that
    /// is still fading out.
    /// </summary>
    public static bool IsHidden(Performer p)
    {
        for (int i = CameraStack.Count - 1; i >= 0; --i)
        {
            if (CameraStack[i].CameraObject && CameraStack[i].CameraObject.hiddenPerformers != null)
            {
                if (CameraStack[i].CameraObject.hiddenPerformers.Contains(p))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// OnEnable gives the entry this component's BlendInTime and BlendOutTime; this overrides them
    /// on every entry of this camera. Giving an owner makes the shot fade out once that Combatant
    /// is destroyed.
    /// </summary>
    public void SetBlendValues(float blend_in, float blend_out, Combatant owner)
    {
        foreach (CameraEntry ce in CameraStack)
        {
            if (ce.CameraObject == this)
            {
                ce.SetBlendValues(blend_in, blend_out, owner);
            }
        }
        foreach (CameraEntry ce in PendingCameraStack)
        {
            if (ce.CameraObject == this)
            {
                ce.SetBlendValues(blend_in, blend_out, owner);
            }
        }
    }

    [Inspect]
    public void BlendOut()
    {
        // Every entry of this camera is marked; each returns the camera to the pool once its alpha
        // reaches 0.
        foreach (CameraEntry ce in CameraStack)
        {
            if (ce.CameraObject == this)
            {
                ce.BlendOut();
            }
        }

        foreach (CameraEntry ce in PendingCameraStack)
        {
            if (ce.CameraObject == this)
            {
                ce.BlendOut();
            }
        }
    }

    [Inspect]
    public void Kill()
    {
        // No fade: the camera goes back to the pool, or is destroyed if unpooled, at once.
        GameCamera.DestroyCamera(this.gameObject);
    }

    void Update()
    {
    }

    /// <summary>
    /// Only the instance at index 0 blends and applies idle effects. Any instance's LateUpdate
    /// prunes the stack while it is non-empty, and every instance appends pending entries and runs
    /// a requested blend-out, whichever runs first that frame.
    /// </summary>
    void LateUpdate()
    {
        if (CameraStack.Count > 0)
        {
            CameraEntry main_entry = CameraStack[0];
            if (main_entry != null && main_entry.CameraObject == this)
            {
                // With TrackTarget the end of the look follows the target's current position each
                // frame.
                if (TrackTarget)
                {
                    if (LookAtTarget)
                    {
                        NewLookPos = LookAtTarget.position;
                    }
                }

                if (IsMoving())
                {
                    StaticTime = 0f;
                }
                else
                {
                    StaticTime += Time.deltaTime;
                }

                foreach (CameraEntry ce in CameraStack)
                {
                    ce.Update();
                }

                // Judged from last frame's IdleWeight; it is checked again once this frame's
                // weight is known.
                bool align_to_target = true;
                if (IdleWeight == 0)
                {
                    align_to_target = false;
                }

                float weight = 1f;

                if (CameraStack.Count > 1 && main_entry.CameraObject)
                {
                    float total_weight = 0f;
                    int num_to_throw = 0;
                    // Walks down from the top summing alphas; once the shots above have reached 1,
                    // everything from index i down to 1 is fully covered. With [main, A 1, B 1], B
                    // gives 1 and A is thrown; with [main, A 1, B 0.4] the sum only reaches 1.4 at
                    // index 0, so nothing is.
                    for (int i = CameraStack.Count - 1; i >= 0; --i)
                    {
                        if (total_weight >= 1f)
                        {
                            num_to_throw = i;
                            break;
                        }

                        total_weight += CameraStack[i].Alpha;
                    }
                    // Stops above index 0, so the main camera is never thrown; thrown entries stay
                    // listed until the prune below.
                    for (int i = num_to_throw; i > 0; --i)
                    {
                        CameraStack[i].Alpha = 0f;
                        if (CameraStack[i].CameraObject)
                        {
                            DestroyCamera(CameraStack[i].CameraObject.gameObject);
                        }
                    }

                    // Starts from entry 1's pose and lerps each higher entry over it by its
                    // smoothstepped alpha; B at alpha 0.5 lands halfway between A and B.
                    Vector3 pos = Vector3.zero;
                    Quaternion orient = Quaternion.identity;
                    CameraStack[1].GetTransform(out pos, out orient);
                    float total_a = CameraStack[1].Alpha;

                    for (int i = 2; i < CameraStack.Count; ++i)
                    {
                        Vector3 next_pos = Vector3.zero;
                        Quaternion next_orient = Quaternion.identity;
                        CameraStack[i].GetTransform(out next_pos, out next_orient);

                        float alpha = CameraStack[i].Alpha;

                        pos = Vector3.Lerp(pos, next_pos, Mathf.SmoothStep(0f, 1f, alpha));
                        orient = Quaternion.Slerp(orient, next_orient, Mathf.SmoothStep(0f, 1f, alpha));
                        total_a += alpha;
                    }

                    total_a = Mathf.Clamp01(total_a);

                    // if we are not totally obscured by another camera, do IdleStuff...
                    weight = 1f - total_a;

                    // Moves the main camera toward the blended pose by smoothstep(total_a); a lone
                    // shot at alpha 0.25 gives 0.15625, about 16% of the way.
                    main_entry.CameraObject.transform.position = Vector3.Lerp(main_entry.CameraObject.transform.position, pos, Mathf.SmoothStep(0f, 1f, total_a));
                    main_entry.CameraObject.transform.rotation = Quaternion.Slerp(main_entry.CameraObject.transform.rotation, orient, Mathf.SmoothStep(0f, 1f, total_a));

                }

                if (Game.Instance)
                {
                    var main_transform = main_entry.CameraObject.transform;
                    // One unit ahead of the camera; LookAt(null) turns back to this point.
                    IdlePos = main_transform.position + main_transform.forward;

                    // During a transition IdleWeight is the weight of the idle clip on whichever
                    // side plays it; otherwise it is 1 in the idle state and 0 elsewhere.
                    if (CameraStack[0].CameraAnimator.IsInTransition(0))
                    {
                        // process logic for interpolating beween 2 states....
                        var curr_clipinfo = main_entry.CameraAnimator.GetCurrentAnimatorClipInfo(0);
                        var next_clipinfo = main_entry.CameraAnimator.GetNextAnimatorClipInfo(0);
                        if (curr_clipinfo[0].clip && curr_clipinfo[0].clip.name == IdleAnimName)
                        {
                            IdleWeight = curr_clipinfo[0].weight;
                        }
                        else if (next_clipinfo[0].clip && next_clipinfo[0].clip.name == IdleAnimName)
                        {
                            IdleWeight = next_clipinfo[0].weight;
                        }
                        else
                        {
                            IdleWeight = 0f;
                        }
                    }
                    else if (CameraStack[0].CameraAnimator.GetCurrentAnimatorStateInfo(0).fullPathHash == IdleStateID)
                    {
                        IdleWeight = 1f;
                    }
                    else
                    {
                        IdleWeight = 0f;
                    }
                    // With full idle and shots covering 0.6 of the view, IdleWeight becomes 0.4.
                    IdleWeight *= weight;

                    if (IdleWeight == 0)
                    {
                        align_to_target = false;
                    }


                    if (align_to_target)
                    {
                        // Yaw only: ToEulerAngles gives radians, and the yaw moves
                        // MaxAdjustTowardActivePlayer × IdleWeight of the way toward CurrLookPos,
                        // a quarter at the defaults.
                        if (AdjustCameraOrientation)
                        {
                            Quaternion old_quat = main_transform.rotation;
                            float old_y = old_quat.eulerAngles.y;


                            Vector3 look_dir = CurrLookPos - main_transform.position;
                            Quaternion look_rot = Quaternion.LookRotation(look_dir);

                            Quaternion cur_quat = main_transform.rotation;
                            Vector3 euler_quat = cur_quat.ToEulerAngles();

                            Vector3 euler_look = look_rot.ToEulerAngles();

                            //only change y axis...
                            euler_quat.y = Mathf.Lerp(euler_quat.y, euler_look.y, (MaxAdjustTowardActivePlayer * IdleWeight));

                            main_transform.rotation = Quaternion.EulerAngles(euler_quat);

                            // calc the difference to adjust the camera pos
                            Quaternion new_quat = main_transform.rotation;
                            float new_y = new_quat.eulerAngles.y;
                            // diff_y is in degrees, so a 10° turn with AngleToTranslation 0.01
                            // shifts the camera 0.1 units along its right axis.
                            float diff_y = Mathf.DeltaAngle(old_y, new_y);

                            // now adjust the pos by the amount we rotated... this will be perpendicular to where we are heading...
                            main_transform.position += (main_transform.right * diff_y) * AngleToTranslation;
                        }

                        float _mult = weight;
                        float max_height = 0f;
                        // Highest TextRoot among active enemies; for the lair boss the running
                        // maximum so far is scaled by the boss's height multiplier.
                        foreach (Combatant c in Game.Instance.GetEnemies(0))
                        {
                            if (c.Performer && c.Performer.gameObject.activeSelf)
                            {
                                Transform t = c.Performer.GetAttachment(AttachmentPoint.TextRoot);
                                if (t)
                                {
                                    max_height = Mathf.Max(max_height, t.position.y);
                                    if (c.IsBossLairBoss)
                                    {
                                        Boss boss = BossLairManager.Instance.GetCurrentBoss();
                                        if (boss != null)
                                        {
                                            max_height *= boss.bossCombatCamHeightMultiplier;
                                        }


                                    }
                                }
                            }
                        }
                        // In the boss lair the height is averaged over the last 120 frames'
                        // maxima, smoothing jumps as enemies appear or leave.
                        if (DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.BossLair)
                        {
                            rollingMaxHeights.Add(max_height);
                            int hcount = Mathf.CeilToInt(120f);
                            while (rollingMaxHeights.Count > hcount)
                            {
                                rollingMaxHeights.RemoveAt(0);
                            }

                            max_height = 0;
                            for (int i = 0; i < rollingMaxHeights.Count; ++i)
                            {
                                max_height += rollingMaxHeights[i];
                            }
                            max_height /= rollingMaxHeights.Count;
                        }
                        // Maps height into 0..1: with MinHeight 2 and MaxHeight 4 a top at 3 gives
                        // 0.5, below 2 gives 0 and above 4 gives 1.
                        float tgt_adjust = Mathf.Clamp01((max_height - MinHeight) / (MaxHeight - MinHeight));
                        if (!AdjustForHeight)
                        {
                            tgt_adjust = 0f;
                        }
                        // Eases toward the target by deltaTime × speed of the gap; at 60 fps and
                        // speed 2 that is 1/30 per frame.
                        CamHeightAdjust = Mathf.Lerp(CamHeightAdjust, tgt_adjust, Time.deltaTime * CamHeightAdjustSpeed);

                        Vector3 new_pos = main_transform.position;
                        // Scaled by the uncovered share; CamHeightAdjust 0.5 at full weight raises
                        // the camera by half of MaxHeightOffset, 0.5 units at the default.
                        new_pos.y += Mathf.Lerp(0f, MaxHeightOffset, CamHeightAdjust * _mult);
                        main_transform.position = new_pos;

                        float ang_x = Mathf.Lerp(0f, MaxAngleOffset, CamHeightAdjust * _mult);
                        // Quaternion.EulerAngles takes radians, and multiplying on the right
                        // pitches about the camera's own X axis.
                        main_transform.rotation *= Quaternion.EulerAngles(ang_x, 0f, 0f);



                    }
                }

                if (CameraShake > 0.0001f)
                {
                    if (NoiseShake)
                    {
                        // The 1e-2 scale turns the default 50..200 into a phase speed of 0.5..2
                        // noise units per second.
                        float shaker_freq = Mathf.Lerp(ShakeFreqMin, ShakeFreqMax, CameraShake) * 1e-2f;
                        float shaker_amp = Mathf.Lerp(ShakeAngleMin, ShakeAngleMax, CameraShake) * Mathf.Deg2Rad;
                        int octaves = (int)Mathf.Ceil(Mathf.Lerp(0, ShakeOctaves, CameraShake));
                        octaves = ShakeOctaves;

                        // Shaker is the noise phase; advancing it by frequency × deltaTime keeps
                        // the shake speed independent of frame rate.
                        Shaker += shaker_freq * Time.deltaTime;

                        float ang_x = noise.FractalNoise1D(Shaker, octaves, 1.0f, CameraShake * shaker_amp * ShakeAngleXMul);
                        // The offset input samples a different stretch of the same noise, so the
                        // two axes do not move in step.
                        float ang_y = noise.FractalNoise1D(Shaker + 10.2345f, octaves, 1.0f, CameraShake * shaker_amp * ShakeAngleYMul);

                        // Angles are in radians here, as Quaternion.EulerAngles expects, which is
                        // why the amplitude was converted with Deg2Rad.
                        Quaternion noise_quat = Quaternion.EulerAngles(ang_x, ang_y, 0f);



                        main_entry.CameraObject.transform.rotation *= noise_quat;
                    }
                    if (PosShake)
                    {
                        // A sine with a period of PosShakeTime seconds; 0.1 gives ten cycles a
                        // second, up to CameraShake × PosShakeMaxY vertically.
                        float angle = Mathf.Sin(Time.time * Mathf.PI * 2f / PosShakeTime);
                        main_entry.CameraObject.transform.position += new Vector3(0f, CameraShake * PosShakeMaxY * angle, 0f);
                    }
                }

                // Cleared after use, so a shake lasts only while it is requested each frame.
                CameraShake = 0f;
            }
            // Entries go once their camera is gone and faded, or as soon as their camera object is
            // inactive, as after DestroyCamera returns it to the pool.
            CameraStack.RemoveAll(x => (x.IsReadyToDelete() || !x.CameraObject.gameObject.activeSelf));
            PendingCameraStack.RemoveAll(x => (!x.CameraObject.gameObject.activeSelf));

            if (Game.Instance)
            {
                Game.Instance.UpdateTurnPointer();
            }
        }

        // Appended last so newly enabled cameras sit on top of the shots already blending.
        for (int i = 0; i < PendingCameraStack.Count; ++i)
        {
            CameraStack.Add(PendingCameraStack[i]);
        }

        PendingCameraStack.Clear();

        // Runs after the merge, so entries that joined this frame are faded as well.
        if (b_BlendOutCustomCameras)
        {
            DoBlendOutCustomCameras();
        }
    }

    public void StopLooking()
    {
        // A null target makes LookAt turn back to IdlePos.
        LookAt((Transform)null, TimeToLookAtNeutral);
    }

    public void LookAt(Performer p, float time)
    {
        LookAt(p.GetAttachment(AttachmentPoint.ProjectileTarget), time);
    }

    /// <summary>
    /// Starts from the current interpolated look point, so retargeting mid-move stays continuous.
    /// LookInterp is set just above 0 so IsMoving is true at once; the named tween is stopped first
    /// so only one drives UpdateLookInterp from 0 to 1 over time seconds.
    /// </summary>
    public void LookAt(Transform t, float time)
    {
        LookAtTarget = t;
        Vector3 target = IdlePos;
        if (LookAtTarget != null)
        {
            target = LookAtTarget.position;
        }
        OldLookPos = CurrLookPos;
        NewLookPos = target;
        LookInterp = 0.0001f;
        StaticTime = 0f;

        // do itween..
        iTween.StopByName(this.gameObject, "CameraMove");
        iTween.ValueTo(this.gameObject, iTween.Hash("name", "CameraMove", "from", 0f, "to", 1f, "time", time, "onupdatetarget", this.gameObject, "onupdate", "UpdateLookInterp"));

    }

    Vector3 CurrLookPos
    {
        get
        {
            // LookInterp is scaled by the last key's time, so a curve of any length is run over
            // its full range; with a last key at 2 and LookInterp 0.5 it is evaluated at 1.
            float t = LookAtCurve.Evaluate(LookInterp * LookAtCurve[LookAtCurve.length - 1].time);
            return UIPop.LerpWithoutClamp(OldLookPos, NewLookPos, t);
        }
    }

    /// <summary>
    /// False both before any look (0) and once the tween finishes (1).
    /// </summary>
    public bool IsMoving()
    {
        return (LookInterp > 0f && LookInterp < 1f);
    }

    /// <summary>
    /// Invoked by iTween through the "onupdate" name string, so renaming it breaks the look tween.
    /// </summary>
    void UpdateLookInterp(float f)
    {
        LookInterp = f;
    }

    /// <summary>Seconds a custom shot takes to blend in and out.</summary>
    public float BlendInTime = 0.5f;

    public float BlendOutTime = 0.5f;

    /// <summary>Seconds to turn to a combatant, back to the arena, and back while a card is dragged.</summary>
    public float TimeToLookAtCharacter = 0.75f;

    public float TimeToLookAtNeutral = 1.5f;

    public float TimeToLookAtNeutralWhenDragging = 0.5f;

    /// <summary>Seconds the camera must be still before a card may be picked, or an action start.</summary>
    public float PlayCardStaticTime = 0.1f;

    public float PreActionStaticTime = 0.25f;

    /// <summary>Eases a look from where it was to where it goes (over 0..1).</summary>
    public AnimationCurve LookAtCurve;

    /// <summary>Keeps looking at a moving target.</summary>
    public bool TrackTarget = true;

    /// <summary>The idle camera turns towards who is acting, by up to this share of the angle.</summary>
    public bool AdjustCameraOrientation = true;

    /// <summary>
    /// Fraction of the yaw gap closed at full idle weight.
    /// </summary>
    public float MaxAdjustTowardActivePlayer = 0.25f;

    /// <summary>Sideways shift per degree turned.</summary>
    public float AngleToTranslation = 0.01f;

    /// <summary>The idle camera rises and pitches for tall enemies (text points between MinHeight and MaxHeight).</summary>
    public bool AdjustForHeight = true;

    public float MinHeight = 2f;

    public float MaxHeight = 4f;

    /// <summary>
    /// Units the camera rises at full height adjustment.
    /// </summary>
    public float MaxHeightOffset = 1f;

    /// <summary>Pitch in radians at the highest adjustment.</summary>
    public float MaxAngleOffset = 0.1f;

    public float CamHeightAdjustSpeed = 2f;

    /// <summary>Name of the idle clip and full path of the idle state of the camera's animator.</summary>
    public string IdleAnimName = "Idle";

    /// <summary>
    /// Compared with fullPathHash, so it must include the layer name.
    /// </summary>
    public int IdleStateID = Animator.StringToHash("Base Layer.Idle");

    public bool NoiseShake = true;

    /// <summary>
    /// Phase speed before the 1e-2 scale, lerped by the shake strength from ShakeFreqMin to
    /// ShakeFreqMax.
    /// </summary>
    public float ShakeFreqMin = 50f;

    public float ShakeFreqMax = 200f;

    /// <summary>Shake angles in degrees at no and at full shake.</summary>
    public float ShakeAngleMin = 0f;

    public float ShakeAngleMax = 3f;

    /// <summary>
    /// Per-axis scale on the noise amplitude; 0 removes shake on that axis.
    /// </summary>
    public float ShakeAngleXMul = 1f;

    public float ShakeAngleYMul = 1f;

    public int ShakeOctaves = 3;

    public bool PosShake;

    public float PosShakeMaxY = 0.1f;

    public float PosShakeTime = 0.1f;

    /// <summary>The strongest shake asked for this frame.</summary>
    private static float CameraShake;

    private Transform LookAtTarget;

    private Vector3 OldLookPos;

    private Vector3 NewLookPos;

    /// <summary>
    /// 0 before any look, rising to 1 as the tween runs.
    /// </summary>
    private float LookInterp;

    /// <summary>
    /// Seconds the main camera has held still.
    /// </summary>
    private float StaticTime;

    private Vector3 IdlePos;

    private float IdleWeight;

    private float CamHeightAdjust;

    /// <summary>
    /// Per-frame enemy height maxima, capped at 120 entries.
    /// </summary>
    private List<float> rollingMaxHeights = new List<float>();

    private float Shaker;

    private PerlinNoise noise;

    /// <summary>
    /// Stays null until SetPerformersToHide is called; IsHidden skips cameras without a set.
    /// </summary>
    private HashSet<Performer> hiddenPerformers;
}
