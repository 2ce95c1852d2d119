/*
 * Runs a one-screen rating dialog. GoodRating and BadRating take the rating the player picked. A
 * good rating opens the store link and removes the dialog. A bad one sets GettingRating to false,
 * which swaps the banner for the feedback field and button; ProvideFeedback or Close then report
 * the outcome and remove the dialog. Each step sends the result through SendRateGame and logs a
 * navigation event, and the input field's edit callbacks slide the dialog to KeyboardOpenPos while
 * the player types.
 */
using UnityEngine;
using UnityEngine.UI;

public partial class RatingPrompt : Singleton<RatingPrompt>
{
    public GameObject DialogBox;
    public Text MentorText;
    /// <summary>Shown while asking for a rating.</summary>
    public GameObject RatingBanner;
    /// <summary>Shown with the feedback field after a low rating.</summary>
    public GameObject Spacer;
    public GameObject ProvideFeedbackButton;
    public InputField MessageText;
    /// <summary>Where the dialog moves while the on-screen keyboard is up.</summary>
    public Vector3 KeyboardOpenPos;

    private ActivationController activation;
    private bool GettingRating;
    private bool Editing;

    protected override void Awake()
    {
        base.Awake();
        GettingRating = true;
        activation = new ActivationController();
        // Each object is paired with a condition on GettingRating, so flipping that one flag swaps
        // which controls show; Update re-checks the conditions every frame.
        activation.Add(RatingBanner, () => GettingRating);
        activation.Add(Spacer, () => GettingRating == false);
        activation.Add(ProvideFeedbackButton, () => GettingRating == false);

        MentorText.text = "FE_RATING_PROMPT".Localise();

        Analytics.OnNavAction("rating_prompt", "rating", "main_area", "enter");
    }

    void Update()
    {
        activation.Update();

        if (Editing)
        {
            // Moves a fixed share of the remaining distance each frame, so the motion eases out:
            // at 60 fps the factor is about 0.17, closing roughly a sixth of the gap per frame.
            DialogBox.transform.localPosition = Vector3.Lerp(DialogBox.transform.localPosition, KeyboardOpenPos, Time.deltaTime * 10f);
        }
        else
        {
            DialogBox.transform.localPosition = Vector3.Lerp(DialogBox.transform.localPosition, Vector3.zero, Time.deltaTime * 10f);
        }       
    }

    public void GoodRating(int rating)
    {
        Application.OpenURL("market://details?id=com.example.app");
        // Destroy takes effect at the end of the frame, so the report and analytics below still
        // run.
        Destroy(gameObject);

        Singleton<Session>.Instance.Player.SendRateGame("done", string.Empty);

        Analytics.OnNavAction("rating_prompt", "rating", "main_area", "rate " + rating);
        Analytics.OnNavAction("rating_prompt", "rating", "main_area", "exit");
    }

    public void BadRating(int rating)
    {
        GettingRating = false;
        MentorText.text = "FE_FEEDBACK_PROMPT".Localise();

        Analytics.OnNavAction("rating_prompt", "rating", "main_area", "rate " + rating);
        Analytics.OnNavAction("rating_prompt", "feedback", "main_area", "enter");
    }

    public void ProvideFeedback()
    {
        Destroy(gameObject);

        // Sends the typed feedback with the done outcome, whereas Close sends later with no text.
        Singleton<Session>.Instance.Player.SendRateGame("done", MessageText.text);

        Analytics.OnNavAction("rating_prompt", "feedback", "main_area", "entered feedback");
        Analytics.OnNavAction("rating_prompt", "feedback", "main_area", "exit");
    }

    public void Close()
    {
        Destroy(gameObject);

        Singleton<Session>.Instance.Player.SendRateGame("later", string.Empty);
        Analytics.OnNavAction("rating_prompt", "feedback", "main_area", "exit");
    }

    public void OnBeginEdit(string str)
    {
        Editing = true;
    }

    public void OnEndEdit(string str)
    {
        Editing = false;
    }
}
