/*
 * Pans a camera with one-finger drags across ground on layer 11 and lets it coast on decaying
 * momentum after release. It eases the camera back inside a collider box and moves it to named
 * presets. Update raycasts the previous and current touch points, shifts the camera horizontally
 * by their difference, and keeps that shift as inertia, which later frames apply and shrink while
 * no finger is down. ApplyOverride chooses the preset's bounds and tweens there, and Zooming damps
 * inertia until the tween time has passed. Nothing moves until onboarding step "InteractWithMap"
 * is complete.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using AdvancedInspector;
using Onboarding;

public partial class TouchCamera : MonoBehaviour
{
    /// <summary>
    /// The preset camera sits at a base object's position plus CameraOffset, turned to Rotation,
    /// and is reached over Time seconds. A set CameraBounds replaces the default bounds.
    /// MoveToCentreOfBounds puts the camera over the centre of those bounds, keeping only the
    /// offset's height.
    /// </summary>
    [System.Serializable]
    public class OverrideData
    {
        public Vector3 CameraOffset;
        public Quaternion Rotation;
        public float Time;
        public Collider CameraBounds;
        public bool ZoomedIn;
        public bool MoveToCentreOfBounds;
    }

    [System.Serializable]
    public class CameraOverrideDictionary : UDictionary<string, OverrideData> { }

    public Collider DefaultCameraBounds;

    // Named camera presets (for example "MapZoomIn", "DungeonZoomOut").
    public CameraOverrideDictionary CameraOverrides = new CameraOverrideDictionary();

    // Fraction of the drag momentum kept each frame after the finger lifts.
    public float friction = 0.9f;
    // How far past the bounds a drag may pull the camera before it stops moving.
    public float maxDistOutsideBounds = 5f;
    // Per-frame fraction of the way back into the bounds.
    public float stayInBoundsForce = 0.1f;

    /// <summary>
    /// Holds the last drag shift, which is reapplied each frame after release. With friction 0.9 a
    /// 1-unit shift becomes 0.9, then 0.81, and so on.
    /// </summary>
    private Vector3 inertia;
    /// <summary>
    /// Slot 0 holds the previous frame's drag position. Both slots are cleared when touches end, so
    /// the next touch starts a fresh drag instead of jumping.
    /// </summary>
    private Vector2?[] oldTouchPositions = new Vector2?[2];
    private Vector3? oldRaycastPosition;

    private Collider ActiveCameraBounds;

    private static List<RaycastResult> tempRaycastResults = new List<RaycastResult>();

    /// <summary>
    /// Set true in Update by a drag shift above the jitter threshold. LateUpdate clears it once no
    /// finger is down, or movement is disabled, and inertia is zero.
    /// </summary>
    public bool PreventSelection { get; private set; }

    public bool Zooming { get; set; }

    public bool DisableMovement { get; set; }

    private int TouchCount
    {
        get
        {
            return Input.touchCount;
        }
    }

    public bool ZoomedIn { get; set; }

    private static Vector2 GetTouchPosition(int touch)
    {
        return Input.GetTouch(touch).position;
    }

    /// <summary>
    /// Casts without a distance limit against layer 11 only (mask 1 &lt;&lt; 11). On a miss, pos is
    /// zero and the method returns false.
    /// </summary>
    private bool RayCast(Vector2 screen_pos, out Vector3 pos)
    {
        Ray ray = this.GetComponent<Camera>().ScreenPointToRay(new Vector3(screen_pos.x, screen_pos.y, 0));

        RaycastHit hit;
        int lm = 1 << 11;
        if (Physics.Raycast(ray, out hit, float.PositiveInfinity, lm))
        {
            pos = hit.point;
            return true;
        }

        pos = Vector3.zero;

        return false;
    }

    private void OnUpdateMovement(Vector3 v)
    {
        this.transform.position += v;
        ConstrainPosition();
    }

    private void Awake()
    {
        ActiveCameraBounds = DefaultCameraBounds;
        // in case we have UI canvas in the scene, we need to adjust the camera bounds to fit it
        Canvas c = FindObjectOfType<Canvas>();
        if (c)
        {
            RectTransform canvasRectTransform = c.transform as RectTransform;

            // Worked example for a 1080x1920 canvas: invAspect is 1.78, halfway to 1 gives a scale
            // of 1.39, and each preset's box width is multiplied by that. Presets whose
            // CameraBounds is unset or not a BoxCollider are left unscaled.
            float invAspect = canvasRectTransform.rect.height / canvasRectTransform.rect.width;
            float shrink = 0.5f;
            float scaleFactor = Mathf.Lerp(invAspect, 1.0f, shrink);

            foreach (KeyValuePair<string, OverrideData> kvp in CameraOverrides)
            {
                BoxCollider cameraBounds = kvp.Value.CameraBounds as BoxCollider;
                if (cameraBounds == null)
                {
                    continue;
                }
                // Only the box's x size is scaled, and the collider itself is changed, so anything
                // else using it sees the wider box.
                cameraBounds.size = new Vector3(cameraBounds.size.x * scaleFactor, cameraBounds.size.y, cameraBounds.size.z);
                kvp.Value.CameraBounds = cameraBounds;
            }
        }
    }

    void LateUpdate()
    {
        if ((TouchCount == 0 || DisableMovement) && inertia.sqrMagnitude <= 0)
        {
            PreventSelection = false;
        }
    }

    /// <summary>
    /// Returns true when any EventSystem raycaster hits at the touch, and false when there is no
    /// EventSystem. The touch index must exist for Input.GetTouch.
    /// </summary>
    public static bool IsTouchOverGUI(int touch = 0)
    {
        EventSystem eventSys = EventSystem.current;
        if (eventSys != null)
        {
            PointerEventData pointData = new PointerEventData(eventSys);
            Vector2 pos = TouchCamera.GetTouchPosition(touch);
            pointData.position = new Vector2(pos.x, pos.y);

            tempRaycastResults.Clear();
            eventSys.RaycastAll(pointData, tempRaycastResults);
            return tempRaycastResults.Count > 0;
        }

        return false;
    }

    private void Update()
    {
        if(!OnboardingManager.Instance.HasCompleted("InteractWithMap"))
        {
            return;
        }

        // While a preset tween runs, momentum keeps three quarters of itself each frame: 1 unit
        // becomes 0.75, then 0.56.
        if (Zooming)
        {
            inertia *= 0.75f;
        }

        if (TouchCount == 0 || DisableMovement)
        {
            // reset the old touch positions on touch end
            oldTouchPositions[0] = null;
            oldTouchPositions[1] = null;
            oldRaycastPosition = null;

            if (DisableMovement)
            {
                // Multiplying by zero stops coasting at once.
                inertia *= 0.0f;
            }
            else
            {
                inertia *= friction;
            }

            transform.position += inertia;
            ConstrainPosition();
            return;
        }

        // return if we touched a GUI element
        if (EventSystem.current != null)
        {
            // A touch that starts over UI is ignored, but a drag already under way (slot 0 set)
            // continues over UI.
            if (IsTouchOverGUI() && oldTouchPositions[0] == null)
            {
                return;
            }
        }

        if (TouchCount == 1)
        {
            // The first frame of a one-finger drag only records the position, so the camera never
            // jumps on touch-down.
            if (oldTouchPositions[0] == null || oldTouchPositions[1] != null)
            {
                oldTouchPositions[0] = GetTouchPosition(0);
                oldTouchPositions[1] = null;
                return;
            }

            Vector2 tempPosition = GetTouchPosition(0);

            if (oldTouchPositions[0] != null)
            {
                Vector3 pos = new Vector3();
                Vector3 oldPos = new Vector3();

                if (RayCast(oldTouchPositions[0].Value, out oldPos) && RayCast(tempPosition, out pos))
                {
                    // Old minus new moves the camera against the finger, which keeps the ground
                    // point under the finger. Zeroing y keeps the height fixed.
                    Vector3 move = oldPos - pos;
                    move.y = 0;

                    Vector3 posToTest = this.transform.position + move;
                    // Soft edge: with maxDistOutsideBounds 5 and a target 2 units outside, distPct
                    // is 0.4 and the camera moves 60% of the shift. At 5 or more units outside it
                    // stays put.
                    if(ActiveCameraBounds.bounds.Contains(posToTest) == false)
                    {
                        Vector3 closestPoint = ActiveCameraBounds.ClosestPointOnBounds(posToTest);
                        Vector3 distToClosestPoint = (closestPoint - posToTest);
                        float distOutsideOfBounds = distToClosestPoint.magnitude;
                        float distPct = Mathf.Clamp01(distOutsideOfBounds / maxDistOutsideBounds);
                        Vector3 finalPosition = Vector3.Lerp(posToTest, this.transform.position, distPct);
                        move = finalPosition - this.transform.position;
                        this.transform.position += move;
                    }
                    else
                    {
                        this.transform.position += move;
                    }

                    // A shift whose squared length is under 0.05564 (about 0.236 units) counts as
                    // jitter: it gives no momentum and does not block selection.
                    if (move.sqrMagnitude < 0.05564f)
                    {
                        inertia = Vector3.zero;
                    }
                    else
                    {
                        PreventSelection = true;
                        inertia = move;
                    }
                }
            }

            oldTouchPositions[0] = tempPosition;
        }
        else
        {
            // With two or more fingers the camera does not pan; it only eases toward the bounds.
            ConstrainPosition();
        }
    }

    /// <summary>
    /// A time of zero or less snaps the camera. Otherwise iTween tweens position and rotation, and
    /// Zooming stays true until FinishedZooming, called by name through Invoke after the same time.
    /// </summary>
    public void InterpolateTo(Vector3 pos, Quaternion rotation, float time, iTween.EaseType ease_type = iTween.EaseType.easeOutCubic)
    {
        if (time <= 0)
        {
            this.transform.position = pos;
            this.transform.rotation = rotation;
        }
        else
        {
            Zooming = true;

            iTween.MoveTo(this.gameObject, iTween.Hash("position", pos, "islocal", false, "easetype", ease_type, "time", time));
            iTween.RotateTo(this.gameObject, iTween.Hash("rotation", rotation.eulerAngles, "easetype", ease_type, "time", time));
            Invoke("FinishedZooming", time);
        }
    }

    private void FinishedZooming()
    {
        Zooming = false;
    }

    /// <summary>
    /// Snaps to the preset's offset and rotation. Unlike ApplyOverride it leaves the bounds,
    /// ZoomedIn and centring unchanged, and it ignores unknown keys.
    /// </summary>
    public void SetOverridePosition(string str, GameObject base_object)
    {
        if (CameraOverrides.ContainsKey(str))
        {
            OverrideData data = CameraOverrides[str];

            Vector3 camera_pos = base_object.transform.position + data.CameraOffset;

            InterpolateTo(camera_pos, data.Rotation, 0, iTween.EaseType.easeOutCubic);
        }
    }

    public void ApplyOverride(string str, GameObject base_object, iTween.EaseType ease_type = iTween.EaseType.easeOutCubic)
    {
        if (CameraOverrides.ContainsKey(str))
        {
            OverrideData data = CameraOverrides[str];
            this.ZoomedIn = data.ZoomedIn;

            if(data.CameraBounds)
            {
                ActiveCameraBounds = data.CameraBounds;
            }
            else
            {
                ActiveCameraBounds = DefaultCameraBounds;
            }

            Vector3 camera_pos = base_object.transform.position + data.CameraOffset;

            if(data.MoveToCentreOfBounds)
            {
                // Example: with base y 0 and offset y 20, the camera goes to the bounds centre's x
                // and z at height 20.
                camera_pos = ActiveCameraBounds.bounds.center;
                camera_pos.y = base_object.transform.position.y + data.CameraOffset.y;
            }

            InterpolateTo(camera_pos, data.Rotation, data.Time, ease_type);
        }
    }

    void ShowDungeonUI()
    {
        FrontEnd.Instance.dungeons.SendEvent("Appeared");
    }

    void CloseDungeonUI()
    {
        FrontEnd.Instance.dungeons.SendEvent("Disappeared");
    }

    void UpdateHeight(float height)
    {
        Vector3 pos = this.transform.position;
        pos.y = height;
        this.transform.position = pos;
    }

    /// <summary>
    /// Each call closes stayInBoundsForce of the gap to the nearest bounds point. With 0.1 and a
    /// gap of 10 units, the gaps become 9, then 8.1, so the camera eases in over many frames rather
    /// than snapping.
    /// </summary>
    void ConstrainPosition()
    {
        if (ActiveCameraBounds.bounds.Contains(this.transform.position) == false)
        {
            Vector3 closestPoint = ActiveCameraBounds.ClosestPointOnBounds(this.transform.position);
            Vector3 newPosition = Vector3.Lerp(this.transform.position, closestPoint, stayInBoundsForce);
            this.transform.position = newPosition;
        }
    }
}
