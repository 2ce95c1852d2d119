/*
 * Gives each lantern image a random height (65–100%) and brightness (40–100%) from one random
 * value, so shorter lanterns are darker.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class ScaleChineseLantern : MonoBehaviour
{

	void Start()
	{
		Image img = GetComponent<Image>();
		Vector2 size = img.rectTransform.sizeDelta;
		float r = UnityEngine.Random.value;
		size.y *= Mathf.Lerp(0.65f, 1.0f, r);
		img.color = Color.Lerp(Color.black, Color.white, Mathf.Lerp(0.40f, 1.0f, r));
		img.rectTransform.sizeDelta = size;
	}

}
