/*
 * Destroys the parent game object whenever this component becomes enabled.
 */
using UnityEngine;

public class DestroyEffect : MonoBehaviour
{
	private void OnEnable()
	{
		Object.Destroy(transform.parent.gameObject);
	}
}
