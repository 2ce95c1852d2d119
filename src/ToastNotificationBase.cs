/*
 * Slides a toast panel in from one screen edge, holds it for DisplayTime seconds, then slides it
 * back out. States run from Inactive through PoppingIn, Displaying and PoppingOut to Finished.
 * iTween drives both slides, calling UpdatePosition each step and FinishPopIn or FinishPopOut by
 * name at the end. The hold countdown only advances when something calls UpdateToast each frame.
 */
using UnityEngine;
using UnityEngine.UI;


public partial class ToastNotificationBase : MonoBehaviour
{
    /// <summary>
    /// DisplayTime is static, so every toast shares one hold time.
    /// </summary>
    static ToastNotificationBase() {
        DisplayTime = 2f;
    }

    public void UpdateToast()
    {
        switch (CurrentState)
        {
            case State.Displaying:
                // The countdown runs only while Displaying, so the time spent sliding in does not
                // eat into the hold.
                RemainingDisplayTime -= Time.deltaTime;

                if (RemainingDisplayTime < 0.0f)
                {
                    PopOut();
                }
                break;
            default:
                //nothing to do
                break;
        }
    }

    public bool IsActive()
    {
        return (CurrentState != State.Inactive);
    }

    /// <summary>
    /// Only Inactive, PoppingIn and Displaying can be amended; once it starts leaving, a new toast
    /// is needed.
    /// </summary>
    public bool CanBeAmmended()
    {
        return ((CurrentState != State.PoppingOut) && (CurrentState != State.Finished));
    }

    public bool IsFinished()
    {
        return (CurrentState == State.Finished);
    }

    public void InitialisePos()
    {
        Content.localPosition = new Vector3(GetXOffscreen(), 0.0f, 0.0f);
    }

    private float GetXOffscreen()
    {
        // For a 300-wide panel, popping from the right puts it at x = 50 off screen, and from the
        // left at x = -350.
        return (PopFromRight == true) ? +50.0f : -(Content.rect.width + 50.0f);
    }

    private float GetXOnscreen()
    {
        // For the same 300-wide panel, the on-screen x is -300 from the right and 0 from the left.
        return (PopFromRight == true) ? -Content.rect.width : 0.0f;
    }

    public void PopIn()
    {
        CurrentState = State.PoppingIn;
        Content.localPosition = new Vector3(GetXOffscreen(), 0.0f, 0.0f);
        iTween.ValueTo(this.gameObject, iTween.Hash(
            "from", Content.localPosition,
            "to", new Vector3(GetXOnscreen(), 0.0f, 0.0f),
            "time", PopInTime,
            "onupdate", "UpdatePosition",
            "oncomplete", "FinishPopIn",
            "easetype", iTween.EaseType.easeOutBack));

        //set the max time
        RemainingDisplayTime = DisplayTime;
    }

    protected void PopOut()
    {
        CurrentState = State.PoppingOut;
        // It starts from the current position, so a panel cut off mid-slide leaves from where it
        // is.
        iTween.ValueTo(this.gameObject, iTween.Hash(
            "from", Content.localPosition,
            "to", new Vector3(GetXOffscreen(), 0.0f, 0.0f),
            "time", PopOutTime,
            "onupdate", "UpdatePosition",
            "oncomplete", "FinishPopOut",
            "easetype", iTween.EaseType.easeInQuad));
    }

    public void UpdatePosition(Vector3 pos)
    {
        Content.localPosition = pos;
    }

    public void FinishPopIn()
    {
        CurrentState = State.Displaying;
    }

    public void FinishPopOut()
    {
        // Hiding the content leaves the component in place, so an outside owner can see Finished
        // and dispose of it.
        Content.gameObject.SetActive(false);
        CurrentState = State.Finished;
    }

    public virtual bool IsValidToDisplay()
    {
        //by default toast notifications are always displayable
        return true;
    }

    public enum State
    {
        Inactive,
        PoppingIn,
        Displaying,
        PoppingOut,
        Finished
    }

    public static float DisplayTime;

    public RectTransform Content;

    public bool PopFromRight;

    public float PopInTime;

    public float PopOutTime;

    protected State CurrentState;

    protected float RemainingDisplayTime;
};
