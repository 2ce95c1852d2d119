using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Particle systems do not follow the scale of the objects they sit under, so this scales the
/// particle systems on its object and below by the scale of each influencer transform (for example
/// the card and the card holder that grows and shrinks in battle).
/// </summary>
public class ParticleSystemScale : MonoBehaviour
{
	/// <summary>
	/// For effects on the flat UI: only the x and y scales of the influencers count.
	/// </summary>
	public bool TwoDee;

	private readonly List<Transform> influencers = new List<Transform>();
	private readonly Dictionary<ParticleSystem, Vector3> originalScales = new Dictionary<ParticleSystem, Vector3>();

	public void AddInfluencer(Transform influencer)
	{
		if (influencer != null && !influencers.Contains(influencer))
		{
			influencers.Add(influencer);
		}

		ApplyScale();
	}

	void LateUpdate()
	{
		ApplyScale();
	}

	Vector3 GetScaleFactor()
	{
		Vector3 factor = Vector3.one;
		for (int i = influencers.Count - 1; i >= 0; --i)
		{
			// Influencers that were destroyed no longer count.
			if (influencers[i] == null)
			{
				influencers.RemoveAt(i);
				continue;
			}

			factor = Vector3.Scale(factor, influencers[i].localScale);
		}

		if (TwoDee)
		{
			factor.z = 1f;
		}

		return factor;
	}

	void ApplyScale()
	{
		Vector3 factor = GetScaleFactor();
		foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true))
		{
			Vector3 original;
			if (!originalScales.TryGetValue(ps, out original))
			{
				original = ps.transform.localScale;
				originalScales[ps] = original;
			}

			ps.transform.localScale = Vector3.Scale(original, factor);
		}
	}
}
