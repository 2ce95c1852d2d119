using UnityEngine;

/// <summary>
/// Looks after a particle effect object: it removes the object once its particle systems have
/// finished, whether they ran out on their own or were stopped through ShutDown/Stop, after any
/// lights on it have faded out. With DontActuallyDestroy set the object is kept, so it can be
/// played again.
/// </summary>
public class ParticleSystemAutoDestroy : MonoBehaviour
{
	/// <summary>How fast lights fade (intensity per second) when ShutDown is called.</summary>
	public float LightFadeSpeed = 5f;

	/// <summary>Keeps the object alive when its particles stop (e.g. a charging effect that is played and stopped repeatedly).</summary>
	public bool DontActuallyDestroy;

	private bool shuttingDown;

	private bool wasAlive;

	private bool fadingLights;

	private float fadeSpeed;

	private ParticleSystem[] Systems
	{
		get { return GetComponentsInChildren<ParticleSystem>(true); }
	}

	public bool isStopped
	{
		get
		{
			foreach (ParticleSystem ps in Systems)
			{
				if (!ps.isStopped)
				{
					return false;
				}
			}
			return true;
		}
	}

	public void Play()
	{
		shuttingDown = false;
		fadingLights = false;
		foreach (ParticleSystem ps in Systems)
		{
			ps.Play();
		}
	}

	public void Stop()
	{
		ShutDownParticles();
	}

	/// <summary>Stops emitting and fades the lights out; the object goes once both are done.</summary>
	public void ShutDown()
	{
		ShutDownParticles();
		FadeOutLights(LightFadeSpeed);
	}

	/// <summary>Stops emitting; the object goes once no particles are left.</summary>
	public void ShutDownParticles()
	{
		foreach (ParticleSystem ps in Systems)
		{
			ps.Stop();
		}
		shuttingDown = true;
	}

	/// <summary>Fades every light on the object to zero, losing speed intensity per second.</summary>
	public void FadeOutLights(float speed)
	{
		fadeSpeed = speed;
		fadingLights = true;
	}

	private bool AnyParticlesAlive()
	{
		foreach (ParticleSystem ps in Systems)
		{
			if (ps.IsAlive(false))
			{
				return true;
			}
		}
		return false;
	}

	private bool UpdateLights()
	{
		bool lit = false;
		foreach (Light light in GetComponentsInChildren<Light>())
		{
			if (fadingLights)
			{
				light.intensity = Mathf.Max(0f, light.intensity - fadeSpeed * Time.deltaTime);
			}
			if (light.intensity > 0f)
			{
				lit = true;
			}
		}
		return fadingLights && lit;
	}

	private void Update()
	{
		bool lights_fading = UpdateLights();
		bool alive = AnyParticlesAlive();
		if (alive)
		{
			wasAlive = true;
			return;
		}

		// Finished: stopped on request, or ran out after having played.
		if ((shuttingDown || wasAlive) && !lights_fading)
		{
			wasAlive = false;
			shuttingDown = false;
			if (!DontActuallyDestroy)
			{
				Destroy(gameObject);
			}
		}
	}
}
