/*
 * Makes an Image blink by swapping it between an open and a closed sprite at random intervals.
 * Start waits one random delay and then starts Swap, which toggles the sprite after each wait
 * until the image reference becomes null.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class BlinkingImage : MonoBehaviour
{
	private IEnumerator Start()
	{
		// This overwrites any Image assigned in the inspector with the one on this object.
		this.image = base.GetComponent<Image> ();
		if (this.image == null)
		{
			yield break;
		}
		yield return new WaitForSeconds(Random.Range(this.minTime, this.maxTime));
		base.StartCoroutine (this.Swap());
		yield break;
	}

	private IEnumerator Swap()
	{
		while (this.image != null)
		{
			float seconds = Random.Range(this.minTime, this.maxTime);
			// If the image is closed then it has an increased chance to blink quickly
            if (this.image.sprite == closed && Random.value < blinkingProbability)
            {
                // With the default probability of zero this branch never runs.
                seconds = blinkingTime;
            }
			yield return new WaitForSeconds(seconds);
			if (this.image != null)
			{
				// Any sprite other than open becomes open, so an unassigned sprite switches to
				// open first.
				this.image.sprite = ((!(this.image.sprite == this.open)) ? this.open : this.closed);
			}
		}
		yield break;
	}

	public Image image;

	public Sprite open;

	public Sprite closed;

	public float minTime = 3f;

	public float maxTime = 4f;

	public float blinkingTime = 0.1f;

	public float blinkingProbability = 0f;
}
