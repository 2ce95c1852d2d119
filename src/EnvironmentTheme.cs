/*
 * Holds an arena theme's light and fog settings and exchanges them with a config object. GetConfig
 * copies every setting into a private EnvironmentThemeConfig and hands it out through the ref
 * parameter. LoadConfig copies the same settings back field by field, and does nothing when given
 * anything else. The theme's id lives in a serialized ConfigId that ResetId creates afresh; Unity
 * calls Reset when the component is added or reset in the editor, so a new theme gets an id at
 * once.
 */
using UnityEngine;

/// <summary>
/// The lighting and fog of a battle arena. A dungeon can bring its own theme, and an action can
/// blend the arena towards a theme while it plays (see BattleArena).
/// </summary>
public class EnvironmentTheme : MonoBehaviour, IConfigResource
{
	public Color PointLightColor = Color.white;

	public float PointLightIntensity = 1f;

	/// <summary>Whether blending to this theme changes the directional light.</summary>
	public bool OverrideDirectionalLight = true;

	public Color DirectionalLightColor = Color.white;

	public float DirectionalLightIntensity = 1f;

	/// <summary>Whether blending to this theme changes the fog.</summary>
	public bool OverrideFog = true;

	public Color FastFogColor = new Color(0.5f, 0.5f, 0.5f, 1f);

	public Color FastFogBackgroundColor = Color.black;

	public float FastFogStartDist = 10f;

	public float FastFogEndDist = 100f;

	public Color GlobalFogColor = new Color(0.5f, 0.5f, 0.5f, 1f);

	public Color GlobalFogBackgroundColor = Color.black;

	public float GlobalFogStartDistance = 10f;

	public float GlobalFogDensity = 0.01f;

	public float GlobalFogHeight = 0f;

	public float GlobalFogHeightScale = 0.1f;

	[SerializeField]
	private ConfigId configId;

	public string Id
	{
		// Id is null until a ConfigId exists, for example on a theme whose Reset or ResetId has
		// never run.
		get { return configId != null ? configId.Value : null; }
	}

	public void ResetId()
	{
		// The old ConfigId is replaced by a new object rather than reused, and ResetValue then
		// sets its value.
		configId = new ConfigId();
		configId.ResetValue();
	}

	private void Reset()
	{
		ResetId();
	}

	/// <summary>
	/// A new setting on the theme has to be added here, in LoadConfig and in EnvironmentThemeConfig
	/// alike, or it is neither saved nor restored.
	/// </summary>
	public void GetConfig(ref ConfigBase o)
	{
		EnvironmentThemeConfig config = new EnvironmentThemeConfig();
		config.pointLightColor = PointLightColor;
		config.pointLightIntensity = PointLightIntensity;
		config.overrideDirectionalLight = OverrideDirectionalLight;
		config.directionalLightColor = DirectionalLightColor;
		config.directionalLightIntensity = DirectionalLightIntensity;
		config.overrideFog = OverrideFog;
		config.fastFogColor = FastFogColor;
		config.fastFogBackgroundColor = FastFogBackgroundColor;
		config.fastFogStartDist = FastFogStartDist;
		config.fastFogEndDist = FastFogEndDist;
		config.globalFogColor = GlobalFogColor;
		config.globalFogBackgroundColor = GlobalFogBackgroundColor;
		config.globalFogStartDistance = GlobalFogStartDistance;
		config.globalFogDensity = GlobalFogDensity;
		config.globalFogHeight = GlobalFogHeight;
		config.globalFogHeightScale = GlobalFogHeightScale;
		o = config;
	}

	public void LoadConfig(object o)
	{
		EnvironmentThemeConfig config = o as EnvironmentThemeConfig;
		// A null object, or a config of some other type, leaves every setting as it was and raises
		// no error.
		if (config == null)
		{
			return;
		}
		PointLightColor = config.pointLightColor;
		PointLightIntensity = config.pointLightIntensity;
		OverrideDirectionalLight = config.overrideDirectionalLight;
		DirectionalLightColor = config.directionalLightColor;
		DirectionalLightIntensity = config.directionalLightIntensity;
		OverrideFog = config.overrideFog;
		FastFogColor = config.fastFogColor;
		FastFogBackgroundColor = config.fastFogBackgroundColor;
		FastFogStartDist = config.fastFogStartDist;
		FastFogEndDist = config.fastFogEndDist;
		GlobalFogColor = config.globalFogColor;
		GlobalFogBackgroundColor = config.globalFogBackgroundColor;
		GlobalFogStartDistance = config.globalFogStartDistance;
		GlobalFogDensity = config.globalFogDensity;
		GlobalFogHeight = config.globalFogHeight;
		GlobalFogHeightScale = config.globalFogHeightScale;
	}

	/// <summary>
	/// Private, so only this class builds or reads it; other code sees it only as a ConfigBase.
	/// </summary>
	private class EnvironmentThemeConfig : ConfigBase
	{
		public Color pointLightColor;
		public float pointLightIntensity;
		public bool overrideDirectionalLight;
		public Color directionalLightColor;
		public float directionalLightIntensity;
		public bool overrideFog;
		public Color fastFogColor;
		public Color fastFogBackgroundColor;
		public float fastFogStartDist;
		public float fastFogEndDist;
		public Color globalFogColor;
		public Color globalFogBackgroundColor;
		public float globalFogStartDistance;
		public float globalFogDensity;
		public float globalFogHeight;
		public float globalFogHeightScale;
	}
}
