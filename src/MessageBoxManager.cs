/*
 * Queues message boxes and shows them one at a time. Enqueue builds each box at once from a prefab
 * and attaches its Data. It leaves the box inactive and queues it. Update shows the next box only
 * when none is active and a canvas exists. It parents that box under the canvas and activates it.
 * A box counts as finished when its object is destroyed, since Unity's null check then reports
 * activeMessageBox as null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public partial class MessageBoxManager : Singleton<MessageBoxManager>
{
    // The default message box prefab.
    public GameObject ui;

    private Queue<GameObject> data;
    private GameObject activeMessageBox;

    #region Constructor
    public MessageBoxManager()
    {
        data = new Queue<GameObject>();
    }
    #endregion

    #region Public
    public bool IsShowingMessage()
    {
        return activeMessageBox != null;
    }

    public void DismissActiveMessageBox()
    {
        if( activeMessageBox )
        {
            var messageBox = activeMessageBox.GetComponent<MessageBox>();
            // Dismissal goes through the box's own Button onClick, so the same handlers run as for
            // a click. Nothing happens unless canDismiss is set and a Button sits on the same
            // object.
            if( messageBox.BoxData.canDismiss )
            {
                var b = messageBox.GetComponent<Button>();
                if( b )
                {
                    b.onClick.Invoke();
                }
            }
        }
    }

    /// <summary>
    /// Tries the front-end canvas, then the game's main canvas, then any canvas in the scene. A
    /// null result makes Update wait.
    /// </summary>
    public Canvas Canvas
    {
        get
        {
            if( FrontEnd.Instance )
            {
                return FrontEnd.Instance.FrontEndCanvas;
            }
            else if( Game.Instance )
            {
                return Game.Instance.MainCanvas;
            }
            return GameObject.FindObjectOfType<Canvas>();
        }
    }

    public GameObject Enqueue( string message, bool can_dismiss, List<MessageBox.ButtonData> desired_buttons, Func<bool> auto_dismiss = null, GameObject prefab = null, GameObject custom_content = null  )
    {
        // Wraps the fixed string in a function so both overloads share one path.
        return Enqueue( () => 
        {
            return message;
        }, can_dismiss, desired_buttons, auto_dismiss, prefab, custom_content );
    }

    public GameObject Enqueue( Func<string> message, bool can_dismiss, List<MessageBox.ButtonData> desired_buttons, Func<bool> auto_dismiss = null, GameObject prefab = null, GameObject custom_content = null )
    {
        MessageBox.Data message_data = new MessageBox.Data();
        message_data.message = message;
        message_data.buttonsAndMessages = desired_buttons;
        message_data.customContent = custom_content;
        message_data.autoDismiss = auto_dismiss;
        message_data.canDismiss = can_dismiss;
            
        // Falls back to the default ui prefab. The box is returned while still inactive, so the
        // caller can configure it before Update shows it.
        GameObject ret = Instantiate( prefab != null ? prefab : ui );
        ret.GetComponent<MessageBox>().BoxData = message_data;
        ret.SetActive( false );

        data.Enqueue( ret );
        return ret;
    }
    #endregion
    
    #region Private
    private void Update()
    {
        if( activeMessageBox == null && data.Count > 0 && Canvas != null )
        {
            // A queued box destroyed before it is shown reads as null here. It is dequeued without
            // being shown, and the next frame moves on.
            activeMessageBox = data.Peek();
            if( activeMessageBox != null )
            {
                activeMessageBox.transform.SetParent( Canvas.transform, false );
                activeMessageBox.SetActive( true );
            }
            data.Dequeue();
        }
    }
    #endregion
}
