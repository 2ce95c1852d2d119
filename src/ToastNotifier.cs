/*
 * Queues, shows, lays out and removes toast messages under this object, built from one prefab.
 * Callers add toasts through the static Instance with either an objective change or plain text.
 * Update then activates the ready ones, either one at a time or all at once, and advances the
 * active ones. When several can show together, it slides them into a vertical stack, then destroys
 * and unlists those that report finished.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public partial class ToastNotifier : MonoBehaviour
{
    /// <summary>The notifier of the loaded screen, or null.</summary>
    public static ToastNotifier Instance { get; private set; }

    /// <summary>A ToastNotificationObjective prefab.</summary>
    public GameObject toastPrefab;

    /// <summary>Show one toast at a time instead of stacking them.</summary>
    public bool OneAtATime;

    /// <summary>Vertical gap between stacked toasts.</summary>
    public float Padding = 10f;

    public bool PopFromRight;

    /// <summary>
    /// Holds every toast created here, whether waiting, active or finished, in creation order; that
    /// order sets both the stacking order and which toast shows next.
    /// </summary>
    private List<ToastNotificationBase> Messages;

    void Awake()
    {
        // Set in Awake so other objects can add toasts from their own Start; a newly loaded
        // notifier replaces the previous Instance.
        Instance = this;

        Messages = new List<ToastNotificationBase>();
    }

    void Start()
    {
        // On that device the whole panel's left and right offsets are moved by the session's
        // spacer, shifting it sideways without changing its width.
        if (Singleton<Session>.Instance.iPhoneX == true)
        {
            this.GetComponent<RectTransform>().offsetMin = new Vector2(this.GetComponent<RectTransform>().offsetMin.x - Singleton<Session>.Instance.iPhoneXSpacer, this.GetComponent<RectTransform>().offsetMin.y);
            this.GetComponent<RectTransform>().offsetMax = new Vector2(this.GetComponent<RectTransform>().offsetMax.x - Singleton<Session>.Instance.iPhoneXSpacer, this.GetComponent<RectTransform>().offsetMax.y);
        }
    }

    void LateUpdate()
    {
    }

    /// <summary>
    /// True as soon as any listed toast, active or not, says it is valid to display.
    /// </summary>
    public bool HasMessagesReadyToDisplay()
    {
        foreach (ToastNotificationBase message in Messages)
        {
            if (message.IsValidToDisplay() == true)
            {
                return (true);
            }
        }

        return (false);
    }

    void Update()
    {
        bool anyCurrentlyActive = false;
        // Active toasts are advanced before any new toast pops in, so a toast popped this frame
        // gets its first update next frame.
        foreach (ToastNotificationBase message in Messages)
        {
            if (message.IsActive() == true)
            {
                message.UpdateToast();
                anyCurrentlyActive = true;
            }
        }

        // If we are One At a time, get first valid message and display it
        if (OneAtATime == true)
        {
            // In one-at-a-time mode a new toast pops in only when none is active, and only the
            // first valid inactive one in list order.
            if (anyCurrentlyActive == false)
            {
                foreach (ToastNotificationBase message in Messages)
                {
                    if (message.IsValidToDisplay() == true && message.IsActive() == false)
                    {
                        message.PopIn();
                        break;
                    }
                }
            }
        }
        else // Display all
        {
            foreach (ToastNotificationBase notification in Messages)
            {
                if (notification.IsValidToDisplay() == true && notification.IsActive() == false)
                {
                    notification.PopIn();
                }
            }
        }
        
        // Position messages
        if (OneAtATime == false)
        {
            // Each active toast eases a tenth of the frame-time-scaled distance toward its slot,
            // so at 60 fps it covers about a sixth of the remaining gap per frame. Slot Y starts
            // at 0 and drops by each height plus Padding: with heights 40 and 60 and Padding 10,
            // slots are 0 and -50.
            float posY = 0f;
            foreach (ToastNotificationBase notification in Messages)
            {
                if (notification.IsActive() == true)
                {
                    notification.transform.localPosition = Vector3.Lerp(notification.transform.localPosition, new Vector3(0f, posY, 0f), Time.deltaTime * 10f);
                    posY -= (notification.Content.rect.height + Padding);
                }
            }
        }

        //Destroy Messages which are finished
        for (int i = Messages.Count - 1; i >= 0; --i)
        {
            if (Messages[i].IsFinished())
            {
                Destroy(Messages[i].gameObject);
                Messages.RemoveAt(i);
            }
        }
    }

    public void AddToast(ObjectiveBase objective, int prev_value, int new_value)
    {
        // Start position for a new toast, below every toast that is valid to display. With two
        // such toasts 40 and 60 high and Padding 10, posY is -120. Update then lerps it into
        // place.
        float posY = 0f;
        if (OneAtATime == false)
        {
            foreach (ToastNotificationBase notification in Messages)
            {
                if (notification.IsValidToDisplay() == true)
                {
                    posY -= (notification.Content.rect.height + Padding);
                }
            }
        }

        if (toastPrefab != null)
        {
            // Check if we can update an existing message
            ToastNotificationBase message = Messages.Find(x => x is ToastNotificationObjective && (x as ToastNotificationObjective).Objective != null && (x as ToastNotificationObjective).Objective.Id == objective.Id && (x as ToastNotificationObjective).CanBeAmmended());
            if (message != null)
            {
                (message as ToastNotificationObjective).Ammend(objective, prev_value, new_value);
            }
            else // Otherwise instantiate a new message
            {
                GameObject go = GameObject.Instantiate(toastPrefab.gameObject);
                // Passing false keeps the prefab's local layout instead of preserving its world
                // position under the new parent.
                go.transform.SetParent(this.transform, false);
                go.transform.localPosition = new Vector3(0f, posY, 0f);

                ToastNotificationObjective objectiveNotification = go.GetComponent<ToastNotificationObjective>();
                // Only an object with the objective toast component is tracked; one without it is
                // still created but never listed or destroyed here.
                if (objectiveNotification != null)
                {
                    objectiveNotification.PopFromRight = PopFromRight;
                    objectiveNotification.Initialise(objective, prev_value, new_value);

                    Messages.Add(objectiveNotification);
                }
            }
        }
    }

    public void AddToast(string textToDisplay)
    {
        float posY = 0f;
        if (OneAtATime == false)
        {
            foreach (ToastNotificationBase notification in Messages)
            {
                if (notification.IsValidToDisplay() == true)
                {
                    posY -= (notification.Content.rect.height + Padding);
                }
            }
        }

        if (toastPrefab != null)
        {
            // Minor hack: Check that this message isn't already being displayed
            ToastNotificationBase message = Messages.Find(x => x is ToastNotificationObjective && (x as ToastNotificationObjective).Objective == null && (x as ToastNotificationObjective).Description.text == textToDisplay);
            if (message != null)
            {
                return;
            }

            GameObject go = GameObject.Instantiate(toastPrefab.gameObject);
            go.transform.SetParent(this.transform, false);
            go.transform.localPosition = new Vector3(0f, posY, 0f);

            ToastNotificationObjective objectiveNotification = go.GetComponent<ToastNotificationObjective>();
            if (objectiveNotification != null)
            {
                objectiveNotification.PopFromRight = PopFromRight;
                objectiveNotification.InitialisePlainText(textToDisplay);

                Messages.Add(objectiveNotification);
            }
        }
    }
}
