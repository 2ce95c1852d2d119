/*
 * Shows a modal message whose text comes from a function that is re-read every frame, with one
 * button for each entry in its Data. It removes itself when a dismissing button is pressed, or
 * when the optional autoDismiss function returns true. BoxData must be assigned before Start and
 * Update run, since both read it. Clicks go through OnAction, which runs the ButtonData's Execute
 * before any dismissal.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class MessageBox : MonoBehaviour
{
    public TextMeshProUGUI body;
    public GameObject buttons;
    public GameObject buttonPrefab;
    public Sprite cancelButtonSprite;
    public GameObject customContentContainer;

    public Data BoxData { get; set; }

    /// <summary>
    /// The action runs before the box is destroyed. With dismissOnClick false the box stays open
    /// and the button can be pressed again.
    /// </summary>
    public void OnAction(ButtonData b)
    {
        b.Execute();

        if (b.dismissOnClick)
        {
            if (BoxData.customContent)
                Destroy(BoxData.customContent);
            Destroy(gameObject);
        }

    }

    /// <summary>
    /// autoDismiss is polled every frame. Otherwise the body is refreshed, so a message that
    /// changes over time stays current.
    /// </summary>
    void Update()
    {
        if (BoxData.autoDismiss != null && BoxData.autoDismiss())
        {
            if (BoxData.customContent)
                Destroy(BoxData.customContent);
            Destroy(gameObject);
        }
        else
        {
            body.text = BoxData.message();
        }
    }

    void Start()
    {
        Debug.Log(BoxData);
        body.text = BoxData.message();

        // An empty first message hides the body. Later updates still set its text but never show
        // it again.
        if (body.text == string.Empty)
        {
            body.gameObject.SetActive(false);
        }

        if (BoxData.buttonsAndMessages == null)
        {
            return;
        }

        // Two passes place every Cancel button, with the cancel sprite, before the other buttons
        // in the container, whatever their order in the list.
        for (int i = 0; i < BoxData.buttonsAndMessages.Count; ++i)
        {
            if (BoxData.buttonsAndMessages[i].buttonType == ButtonData.ButtonType.Cancel)
            {
                GameObject bo = UnityEngine.Object.Instantiate(buttonPrefab);

                Image img = bo.GetComponent<Image>();
                if (img)
                    img.sprite = cancelButtonSprite;
                
                bo.transform.SetParent(buttons.transform, false);
                bo.GetComponentInChildren<TextMeshProUGUI>().text = BoxData.buttonsAndMessages[i].text;

                // Each listener captures its own ButtonData.
                ButtonData copy = BoxData.buttonsAndMessages[i];

                bo.GetComponent<Button>().onClick.AddListener(() => {
                    this.OnAction(copy);
                });
            }
        }

        for (int i = 0; i < BoxData.buttonsAndMessages.Count; ++i)
        {
            if (BoxData.buttonsAndMessages[i].buttonType != ButtonData.ButtonType.Cancel)
            {
                GameObject bo = UnityEngine.Object.Instantiate(buttonPrefab);
                bo.transform.SetParent(buttons.transform, false);
                bo.GetComponentInChildren<TextMeshProUGUI>().text = BoxData.buttonsAndMessages[i].text;

                ButtonData copy = BoxData.buttonsAndMessages[i];

                bo.GetComponent<Button>().onClick.AddListener(() => {
                    this.OnAction(copy);
                });
            }
        }

        // With canDismiss set and exactly one button, clicking anywhere on the box acts like that
        // button.
        if (BoxData.canDismiss && BoxData.buttonsAndMessages.Count == 1)
        {
            ButtonData copy = BoxData.buttonsAndMessages[0];
            this.GetComponent<Button>().onClick.AddListener(() => {
                this.OnAction(copy);
            });
            CanvasGroup cg = this.GetComponent<CanvasGroup>();
            if(cg)
                cg.interactable = true;
        }

        if (BoxData.customContent)
        {
            // The custom content is moved into the container keeping its local layout. OnAction
            // and Update destroy it along with the box.
            BoxData.customContent.transform.SetParent(customContentContainer.transform, false);
        }
    }

    public partial class Data
    {
        /// <summary>
        /// message must not be null, since Start and Update call it; autoDismiss and
        /// buttonsAndMessages are checked for null.
        /// </summary>
        public Func<string> message;
        public System.Collections.Generic.List<ButtonData> buttonsAndMessages;
        public GameObject customContent;
        public Func<bool> autoDismiss;
        public bool canDismiss;
    }

    public partial class ButtonData
    {
        public enum ButtonType
        {
            Generic,
            Cancel
        }

        public string text;
        public ButtonType buttonType;
        public bool dismissOnClick;

        public ButtonData(string t, ButtonType bt = ButtonType.Generic)
        {
            // Buttons dismiss the box by default; set dismissOnClick to false after construction
            // to keep the box open.
            dismissOnClick = true;
            text = t;
            buttonType = bt;
        }
        /// <summary>
        /// Does nothing in the base class, so a plain ButtonData only dismisses the box.
        /// </summary>
        public virtual void Execute()
        {
        }
    }

    public partial class ButtonDataAction : ButtonData
    {
        public Action<ButtonData> action;

        ///<summary>
        ///This constructor automatically sets dismissOnClick to true.
        ///</summary>
        public ButtonDataAction(string t, Action<ButtonData> a, ButtonType bt = ButtonType.Generic) : base(t, bt)
        {
            action = a;
        }
        /// <summary>
        /// Passes the button data itself to the action; with a null action the button only
        /// dismisses the box.
        /// </summary>
        public override void Execute()
        {
            if (action != null)
                action(this);
        }
    }
}
