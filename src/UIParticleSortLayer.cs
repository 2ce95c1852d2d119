/*
 * Once at start, in the editor as well, gives each active child particle system the sorting layer
 * of the nearest parent Canvas.
 */
using UnityEngine;

[ExecuteInEditMode]
public class UIParticleSortLayer : MonoBehaviour
{
	private void Start()
	{
		ParticleSystem[] componentsInChildren = GetComponentsInChildren<ParticleSystem>();
		foreach (ParticleSystem particleSystem in componentsInChildren)
		{
			if (GetComponentInParent<Canvas>() != null)
			{
				particleSystem.GetComponent<Renderer>().sortingLayerName = GetComponentInParent<Canvas>().sortingLayerName;
			}
		}
	}

	private void Update()
	{
	}
}
