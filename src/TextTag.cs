/*
 * Shows a localised string on the same object's TextMeshPro UGUI label, or on a legacy UI Text
 * label when there is no TextMeshPro one. The stored key is localised in Start and again whenever
 * Tag is assigned. Update keeps retrying each frame until one attempt succeeds, so the label still
 * fills in if the localisation manager appears after Start.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using AdvancedInspector;

public partial class TextTag : MonoBehaviour
{
    // The localisation key.
    [SerializeField]
    private string _Tag;

    /// <summary>
    /// Becomes true only after a label has actually received localised text; until then Update
    /// retries every frame.
    /// </summary>
    private bool initialised;

    /// <summary>
    /// Localise the Tag
    /// </summary>
	public void LocaliseTag()
    {
        TextMeshProUGUI tmesh = GetComponent<TextMeshProUGUI>();
        // Both branches need the localisation manager to exist; if it is missing, or neither label
        // type is found, nothing changes and initialised stays false.
        if (tmesh != null && LocalisationManager.Instance)
        {
            tmesh.text = _Tag.Localise();
            initialised = true;
        }
        else
        {
            Text text = GetComponent<Text>();
            if (text != null && LocalisationManager.Instance)
            {
                text.text = _Tag.Localise();
                initialised = true;
            }
        }
    }

    /// <summary>
    /// Set the new Tag
    /// </summary>
    public string Tag
    {
        set
        {
            _Tag = value;
            // Assigning a key re-localises at once, so the label never shows the old key's text.
            LocaliseTag();
        }
        get
        {
            return (_Tag);
        }
    }

    /// <summary>
    /// Start
    /// </summary>
    void Start()
    {
        LocaliseTag();
    }

    /// <summary>
    /// Unity Update
    /// </summary>
    void Update()
    {
        // A successful Start makes this a single bool check per frame.
        if (!initialised && LocalisationManager.Instance)
        {
            LocaliseTag();
        }
    }

    [Inspect]
    public void SetText()
    {
        TextMeshProUGUI tmesh = GetComponent<TextMeshProUGUI>();
        tmesh.text = _Tag.Localise();
    }
}
