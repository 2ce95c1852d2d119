/*
 * Opens the device's on-screen keyboard for one caller at a time. While it is open, Update trims
 * the text to an optional length limit. When it closes, the callback gets the final text only if
 * the user confirmed it. A later Activate replaces the pending keyboard and callback, so the
 * earlier callback is never called.
 */
using System;
using UnityEngine;

public partial class TouchScreenKeyboardWrapper : Singleton<TouchScreenKeyboardWrapper>
{
    // Constructor
    public TouchScreenKeyboardWrapper()
    {
        // A maxLength of -1 means no limit.
        maxLength = -1;
    }

    /// <summary>
    /// Unity Update
    /// </summary>
	private void Update()
    {
        if (keyboard != null)
        {
            if (keyboard.active == true)
            {
                // Trims every frame, so pasted or fast input is cut back: with a limit of 5,
                // "abcdefg" becomes "abcde".
                if (maxLength > -1 && keyboard.text.Length > maxLength)
                {
                    keyboard.text = keyboard.text.Substring(0, maxLength);
                }
            }
            else
            {
                // A cancelled or dismissed keyboard skips the callback, but both references are
                // cleared either way.
                if (keyboard.done && !keyboard.wasCanceled)
                {
                    onDone(keyboard.text);
                }

                keyboard = null;
                onDone = null;
            }
        }
    }

    public void Activate(Action<string> on_done, string title = "", int max_length = -1, GameObject ui_prefab = null)
    {
        onDone = on_done;
        keyboard = TouchScreenKeyboard.Open(string.Empty);
        maxLength = max_length;
    }

    private TouchScreenKeyboard keyboard;

    private int maxLength;

    private Action<string> onDone;
}
