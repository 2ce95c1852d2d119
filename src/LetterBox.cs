/*
 * Animates top and bottom letterbox bars by easing their height toward a target of 0 or 150.
 * TurnOn and TurnOff only set the target, or snap to it when instant is true. Update lerps
 * CurrentHeight toward the target, and UpdateBars writes that height into the sizeDelta.y of both
 * bars. The Is queries compare the same two heights.
 */
using AdvancedInspector;
using UnityEngine;
using UnityEngine.UI;


public partial class LetterBox : Singleton<LetterBox>
{
    // The top and bottom bars.
    public GameObject Top;
    public GameObject Bottom;

    // Bar height now, and the height the bars are easing to (0 off, 150 on).
    private float CurrentHeight;
    private float DesiredHeight;

    protected override bool Persistent
    {
        get { return false; }
    }

    protected override void Awake()
    {
        base.Awake();

        // On iPhoneX sessions the rect grows by the spacer on each side: a negative offsetMin.x
        // and a positive offsetMax.x push the left and right edges past the parent.
        if (Session.Instance.iPhoneX)
        {
            GetComponent<RectTransform>().offsetMin = new Vector2(-Session.Instance.iPhoneXSpacer, 0);
            GetComponent<RectTransform>().offsetMax = new Vector2(Session.Instance.iPhoneXSpacer, 0);
        }

        // CurrentHeight starts at 0, so the bars begin closed.
        UpdateBars();
    }

    void Update()
    {
        // The lerp factor is deltaTime times 10. At 60 fps that is about 0.167, so going from 0
        // toward 150 the first step reaches 25 and each later step closes a sixth of the remaining
        // gap.
        if (IsTransitioning())
        {
            // Lerp towards Desired Height
            CurrentHeight = Mathf.Lerp(CurrentHeight, DesiredHeight, Time.deltaTime * 10f);

            UpdateBars();
        }
        else
        {
            // A lerp only approaches its target, so within the 1-unit tolerance the height snaps
            // to it.
            CurrentHeight = DesiredHeight;
        }
    }

    void UpdateBars()
    {
        Vector2 topSize = (Top.transform as RectTransform).sizeDelta;
        Vector2 bottomSize = (Bottom.transform as RectTransform).sizeDelta;

        topSize.y = CurrentHeight;
        bottomSize.y = CurrentHeight;

        (Top.transform as RectTransform).sizeDelta = topSize;
        (Bottom.transform as RectTransform).sizeDelta = bottomSize;
    }

    [Inspect]
    public void TurnOn(bool instant = false)
    {
        // The early return means a repeated call, even with instant set, does not snap a
        // transition already under way.
        if (DesiredHeight == 150)
            return;

        DesiredHeight = 150;

        if (instant)
        {
            CurrentHeight = DesiredHeight;
            UpdateBars();
        }
    }

    [Inspect]
    public void TurnOff(bool instant = false)
    {
        if (DesiredHeight == 0)
            return;
        
        DesiredHeight = 0;

        if (instant)
        {
            CurrentHeight = DesiredHeight;
            UpdateBars();
        }
    }

    public bool IsTransitioning()
    {
        return (Mathf.Abs(CurrentHeight - DesiredHeight) > 1f);
    }

    public bool IsFullyOn()
    {
        // Only TurnOn sets a nonzero target, so DesiredHeight greater than 0 means 150.
        return (DesiredHeight > 0 && !IsTransitioning());
    }

    public bool IsFullyOff()
    {
        return (DesiredHeight == 0 && !IsTransitioning());
    }
}
