/*
 * Gives each lantern a random height and grey tint from one random value, so shorter lanterns are
 * also darker.
 */
using UnityEngine;
using UnityEngine.UI;

public class ScaleChineseLantern : MonoBehaviour
{
    void Start ()
    {
        Image img = GetComponent<Image>();
        Vector2 newSize = img.rectTransform.sizeDelta;        
        float scalePerc = Random.value;        
        // A value of 0.5 scales height by 0.825 and sets brightness to 0.7.
        newSize.y *= Mathf.Lerp(0.65f, 1f, scalePerc); 

        img.color = Color.Lerp(Color.black, Color.white, Mathf.Lerp(0.4f, 1f, scalePerc));
        img.rectTransform.sizeDelta = newSize;
    }
}
