/*
 * Removes anchor tags from a UI Text's string and, for each link, adds a child object with a
 * transparent Image and a Button that opens the link's address. Parsing runs at Start and whenever
 * a new value is assigned to text. Every assignment first destroys the buttons made before, which
 * are kept in a shared list, so old buttons are removed before new ones are made.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Text;

public class TextWithHyperlinks : Text
{

    /// <summary>
    /// There are three capture groups: the address, the link text and the closing tag. Split keeps
    /// captured groups in its output, so each link appears as three consecutive entries.
    /// </summary>
    static private Regex hrefRegex = new Regex (@"<a href=""([^>\n\s]+)"">(.*?)(</a>)");

    static private string ClosingLinkTag = "</a>";

    private List<GameObject> hyperlinkObjects = new List<GameObject> ();

    public TextWithHyperlinks () : base ()
    {
    }

    public new string text {
        get {
            return base.text;
        }
        set {
            // Clearing an already empty text does nothing. Otherwise the buttons are dropped and
            // only the vertices need rebuilding.
            if (string.IsNullOrEmpty (value)) {
                if (string.IsNullOrEmpty (base.text))
                    return;
                DestroyHyperlinks ();
                base.text = string.Empty;
                SetVerticesDirty ();
            } else if (base.text != value) {
                DestroyHyperlinks ();
                base.text = OnBeforeValueChange (value);
                SetAllDirty ();
            }
        }
    }

    protected override void Start ()
    {
        base.Start ();
        base.text = OnBeforeValueChange (base.text);
    }

    private string OnBeforeValueChange (string stringToParse)
    {
        StringBuilder textWithoutHrefTag = new StringBuilder ();
        string[] stringSplit = hrefRegex.Split (stringToParse);
        for (int i = 0; i < stringSplit.Length; i++) {
            string split = stringSplit [i];
            // For "Go <a href="x">here</a>!" the split is ["Go ", "x", "here", "</a>", "!"]. The
            // entry two places before a closing tag is the address, which gets a button instead of
            // being appended, so the result is "Go here!".
            if ((i + 2 < stringSplit.Length) && !split.EndsWith ("</a") && stringSplit [i + 2] == ClosingLinkTag) {
                GameObject hyperlinkGameObject = new GameObject (split);
                hyperlinkObjects.Add (hyperlinkGameObject);
                Button hyperlinkButton = hyperlinkGameObject.AddComponent<Button> ();
                hyperlinkButton.onClick.AddListener (delegate {
                    Debug.Log ("Button pressed: " + split);
                    Application.OpenURL (split); });
                hyperlinkGameObject.AddComponent<Image> ();
                hyperlinkGameObject.GetComponent<Image> ().color = new Color (0, 0, 0, 0);
                RectTransform hyperlinkTransform = hyperlinkGameObject.GetComponent<RectTransform> ();
                hyperlinkTransform.SetParent (transform, false);
                // Zero offsets with anchors from 0 to 1 stretch the button over the whole text
                // rect.
                hyperlinkTransform.anchorMin = hyperlinkTransform.offsetMax = hyperlinkTransform.offsetMin = Vector2.zero;
                hyperlinkTransform.anchorMax = new Vector2 (1, 1);
            } else if (!(split == ClosingLinkTag || split == string.Empty)) {
                textWithoutHrefTag.Append (split);
            }
        }
        return textWithoutHrefTag.ToString ();
    }

    private void DestroyHyperlinks ()
    {
        foreach (GameObject hyperlinkObject in hyperlinkObjects) {
            // Entries that were already destroyed elsewhere compare equal to null in Unity and are
            // skipped.
            if (hyperlinkObject == null)
                continue;
            // Deferred Destroy is for play mode, so in edit mode the objects are destroyed
            // immediately.
            if (Application.isPlaying)
                Destroy (hyperlinkObject);
            else
                DestroyImmediate (hyperlinkObject);
        }
        hyperlinkObjects.Clear ();
    }

    protected override void OnPopulateMesh (VertexHelper toFill)
    {
        base.OnPopulateMesh (toFill);
    }

}
