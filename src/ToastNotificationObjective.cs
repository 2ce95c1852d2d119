using UnityEngine;
using UnityEngine.UI;
using System;


public partial class ToastNotificationObjective : ToastNotificationBase
{
    public Text Description;
    /// <summary>Bar and count, hidden for plain-text toasts.</summary>
    public GameObject ProgressElements;
    public Image Progress;
    public Text ProgressText;

    /// <summary>The objective whose progress is shown, or null for a plain-text toast.</summary>
    public ObjectiveBase Objective { get; private set; }

    private bool doShowProgress;
    private float DisplayValue;
    private float TargetValue;

    /// <summary>
    /// Progress display is on until InitialisePlainText turns it off.
    /// </summary>
    public ToastNotificationObjective()
    {
        doShowProgress = true;
    }

    /// <summary>
    /// The bar starts at prev_value and, once displayed, eases toward new_value.
    /// </summary>
    public void Initialise(ObjectiveBase objective, int prev_value, int new_value)
    {
        Objective = objective;
        doShowProgress = true;

        if (Objective.OverrideDescription != string.Empty)
        {
            Description.text = Objective.OverrideDescription.Localise();
            // An override description hides the count text, but the bar stays visible.
            ProgressText.gameObject.SetActive(false);
        }
        else
        {
            Description.text = Objective.Description;
        }
        ProgressElements.SetActive(true);

        DisplayValue = prev_value;
        TargetValue = new_value;

        UpdateProgress();
        InitialisePos();

    }

    public void InitialisePlainText(string text)
    {
        Objective = null;
        doShowProgress = false;

        Description.text = text.Localise();
        if (ProgressText != null)
        {
            ProgressText.gameObject.SetActive(false);
        }
        ProgressElements.SetActive(false);

        DisplayValue = -1.0f;
        // Marks plain-text toasts; UpdateProgress returns early, so these values are never drawn.
        TargetValue = -1;

        InitialisePos();
    }

    /// <summary>
    /// Only new_value is used, as the new target. The hold timer restarts, so repeated progress
    /// keeps the same toast on screen.
    /// </summary>
    public void Ammend(ObjectiveBase objective, int prev_value, int new_value)
    {
        TargetValue = new_value;
        RemainingDisplayTime = DisplayTime;
    }

    private void Update()
    {
        switch (CurrentState)
        {
            case State.Displaying:
                // The ease runs only while Displaying, so the bar holds the previous value during
                // the slide-in.
                DisplayValue = Mathf.Lerp(DisplayValue, TargetValue, Time.deltaTime * 5.0f);
                UpdateProgress();
                break;
        }       
    }

    private void UpdateProgress()
    {
        if (doShowProgress == false)
        {
            return;
        }

        // Rounding up means an ease from 2 toward 5 shows 5 once past 4. With a quantity of 10, a
        // value of 2.3 shows as 3/10 with a fill of 0.3.
        int display_value = (int)Mathf.Ceil(DisplayValue);

        Progress.fillAmount = (display_value) / (float)Objective.quantity;
        ProgressText.text = string.Format("{0}/{1}", display_value, Objective.quantity);
    }

    public override bool IsValidToDisplay()
    {
        // An attached objective decides for itself; plain-text toasts fall back to always
        // displayable.
        if (Objective)
        {
            return Objective.IsValidToDisplayProgressNotification();
        }

        return base.IsValidToDisplay();
    }
};
