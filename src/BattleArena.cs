/*
 * Drives the arena's point light, directional (house) light and camera fog each frame from
 * DefaultTheme, optionally blended with an override theme. With an override set, the affected
 * values are computed directly as a blend between the default and override themes at
 * OverrideThemeStrength. Without one, each value eases from where it is toward the default theme.
 * Fog components are looked up lazily on the main camera supplied by Game and then cached. Start
 * records the directional light's scene intensity, which SetHouseLightsIntensity later scales.
 */
using UnityEngine;

public partial class BattleArena : Singleton<BattleArena>
{
	protected override bool Persistent
	{
		get { return false; }
	}

	/// <summary>
	/// Null when there is no Game instance, so every user checks it before touching fog or the
	/// background color.
	/// </summary>
	Camera Cam
	{
		get
		{
			if (Game.Instance)
				return Game.Instance.MainCamera;
			return null;
		}
	}
	
	FastFog fastFog
	{
		get
		{
			// A failed lookup leaves the cache null, so the lookup is retried on each access until
			// the camera exists and carries the component.
			if (_fastFog == null && Cam)
			{
				_fastFog = Cam.GetComponent<FastFog>();
			}
			return _fastFog;
		}
	}

	GlobalFog globalFog
	{
		get
		{
			if (_globalFog == null && Cam)
			{
				_globalFog = Cam.GetComponent<GlobalFog>();
			}
			return _globalFog;
		}
	}

	// Use this for initialization
	void Start()
	{
		// Read in Start so it holds the intensity set in the scene, before any theme or
		// house-light call changes it.
		DefaultHouseLightsIntensity = DirectionalLight.intensity;
	}

	// Update is called once per frame
	void Update()
	{
		// With no default theme assigned, lights and fog are left as they are, even if an override
		// is set.
		if (DefaultTheme)
		{
			// Exponential easing. At 60 fps, deltaTime is about 0.0167, giving about 0.167, so
			// each frame closes roughly a sixth of the remaining gap. Lerp clamps t, so at 10 fps
			// or slower the value snaps.
			var lerpTime = Time.deltaTime * 10f;
			// Outside play mode, values jump straight to the theme.
			if(!Application.isPlaying)
				lerpTime = 1;

			if (PointLight)
			{
				// The point light follows any override, while the directional light and fog only
				// follow it when the theme's flags ask for it. Example: default intensity 1,
				// override 3, strength 0.25 gives 1.5.
				if (OverrideTheme)
				{
					PointLight.intensity = Mathf.Lerp(DefaultTheme.PointLightIntensity, OverrideTheme.PointLightIntensity, OverrideThemeStrength);
					PointLight.color = Color.Lerp(DefaultTheme.PointLightColor, OverrideTheme.PointLightColor, OverrideThemeStrength);
				}
				else
				{
					PointLight.intensity = Mathf.Lerp(PointLight.intensity, DefaultTheme.PointLightIntensity, lerpTime);
					PointLight.color = Color.Lerp(PointLight.color, DefaultTheme.PointLightColor, lerpTime);
				}
			}

			if (DirectionalLight)
			{
				// When the override leaves the directional light alone, it keeps easing toward the
				// default even while the override is active.
				if (OverrideTheme && OverrideTheme.OverrideDirectionalLight)
				{
					DirectionalLight.intensity = Mathf.Lerp(DefaultTheme.DirectionalLightIntensity, OverrideTheme.DirectionalLightIntensity, OverrideThemeStrength);
					DirectionalLight.color = Color.Lerp(DefaultTheme.DirectionalLightColor, OverrideTheme.DirectionalLightColor, OverrideThemeStrength);
				}
				else
				{
					DirectionalLight.intensity = Mathf.Lerp(DirectionalLight.intensity, DefaultTheme.DirectionalLightIntensity, lerpTime);
					DirectionalLight.color = Color.Lerp(DirectionalLight.color, DefaultTheme.DirectionalLightColor, lerpTime);
				}
			}

			if (Cam)
			{
				if (OverrideTheme && OverrideTheme.OverrideFog)
				{
					// If both fog components are enabled, both blocks run and the global fog's
					// background color, written last, is the one that stays.
					if (fastFog && fastFog.enabled)
					{
						fastFog.fogColor = Color.Lerp(DefaultTheme.FastFogColor, OverrideTheme.FastFogColor, OverrideThemeStrength);
						fastFog.startDist = Mathf.Lerp(DefaultTheme.FastFogStartDist, OverrideTheme.FastFogStartDist, OverrideThemeStrength);
						fastFog.endDist = Mathf.Lerp(DefaultTheme.FastFogEndDist, OverrideTheme.FastFogEndDist, OverrideThemeStrength);

						Cam.backgroundColor = Color.Lerp(DefaultTheme.FastFogBackgroundColor, OverrideTheme.FastFogBackgroundColor, OverrideThemeStrength);
					}

					if (globalFog && globalFog.enabled)
					{
						globalFog.globalFogColor = Color.Lerp(DefaultTheme.GlobalFogColor, OverrideTheme.GlobalFogColor, OverrideThemeStrength);
						globalFog.startDistance = Mathf.Lerp(DefaultTheme.GlobalFogStartDistance, OverrideTheme.GlobalFogStartDistance, OverrideThemeStrength);
						globalFog.globalDensity = Mathf.Lerp(DefaultTheme.GlobalFogDensity, OverrideTheme.GlobalFogDensity, OverrideThemeStrength);
						globalFog.heightScale = Mathf.Lerp(DefaultTheme.GlobalFogHeightScale, OverrideTheme.GlobalFogHeightScale, OverrideThemeStrength);
						globalFog.height = Mathf.Lerp(DefaultTheme.GlobalFogHeight, OverrideTheme.GlobalFogHeight, OverrideThemeStrength);

						Cam.backgroundColor = Color.Lerp(DefaultTheme.GlobalFogBackgroundColor, OverrideTheme.GlobalFogBackgroundColor, OverrideThemeStrength);
					}
				}
				else
				{
					if (fastFog && fastFog.enabled)
					{
						fastFog.fogColor = Color.Lerp(fastFog.fogColor, DefaultTheme.FastFogColor, lerpTime);
						Cam.backgroundColor = Color.Lerp(Cam.backgroundColor, DefaultTheme.FastFogBackgroundColor, lerpTime);
						fastFog.startDist = Mathf.Lerp(fastFog.startDist, DefaultTheme.FastFogStartDist, lerpTime);
						fastFog.endDist = Mathf.Lerp(fastFog.endDist, DefaultTheme.FastFogEndDist, lerpTime);
					}
	
					if (globalFog && globalFog.enabled)
					{
						globalFog.globalFogColor = Color.Lerp(globalFog.globalFogColor, DefaultTheme.GlobalFogColor, lerpTime);
						Cam.backgroundColor = Color.Lerp(Cam.backgroundColor, DefaultTheme.GlobalFogBackgroundColor, lerpTime);
						globalFog.startDistance = Mathf.Lerp(globalFog.startDistance, DefaultTheme.GlobalFogStartDistance, lerpTime);
						globalFog.globalDensity = Mathf.Lerp(globalFog.globalDensity, DefaultTheme.GlobalFogDensity, lerpTime);
						globalFog.heightScale = Mathf.Lerp(globalFog.heightScale, DefaultTheme.GlobalFogHeightScale, lerpTime);
						globalFog.height = Mathf.Lerp(globalFog.height, DefaultTheme.GlobalFogHeight, lerpTime);
					}
				}
			}
		}
	}

	/// <summary>
	/// Passing null returns every value to easing toward DefaultTheme.
	/// </summary>
	public void SetThemeOverride(EnvironmentTheme theme)
	{
		OverrideTheme = theme;
	}

	public void SetThemeOverrideStrength(float amount)
	{
		// For example, 1.4 is stored as 1 and -0.2 as 0.
		OverrideThemeStrength = Mathf.Clamp01(amount);
	}

	public void SetHouseLightsIntensity(float amount)
	{
		// For example, a recorded 0.8 with amount 0.5 gives 0.4. When no override controls the
		// directional light, Update then eases it back toward the theme's intensity.
		DirectionalLight.intensity = DefaultHouseLightsIntensity * amount;
	}

	/// <summary>The arena's own lighting and fog, eased back to whenever no override is set.</summary>
	public EnvironmentTheme DefaultTheme;

	public Light PointLight;

	/// <summary>The house lights.</summary>
	public Light DirectionalLight;

	/// <summary>A theme blended over the default, e.g. while an action controls the environment.</summary>
	private EnvironmentTheme OverrideTheme;

	/// <summary>0 shows the default theme, 1 the override.</summary>
	private float OverrideThemeStrength;

	private float DefaultHouseLightsIntensity;

	/// <summary>
	/// Cache behind the fastFog property.
	/// </summary>
	private FastFog _fastFog;

	/// <summary>
	/// Cache behind the globalFog property.
	/// </summary>
	private GlobalFog _globalFog;
}
