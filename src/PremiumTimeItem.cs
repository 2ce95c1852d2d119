/*
 * Describes a buyable block of premium time (a duration and unit, plus a price and currency) and
 * mirrors those fields into a serialisable config object. GetConfig copies the component's values
 * out, LoadConfig copies them back in, and Awake applies config patches so patched values can
 * replace inspector values before use.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public partial class PremiumTimeItem : MonoBehaviour, IConfigResource {
	/// <summary>Unit of duration; Seconds is also what any other value is read as (order a guess).</summary>
	public enum EDurationUnit {
		Seconds,
		Minutes,
		Days
	}

	protected partial class PremiumTimeItemConfig : ConfigBase {
		public EDurationUnit unit;
		public int duration;
		public Globals.ECurrency currency;
		public int price;
	}

	[SerializeField] private ConfigId configId;

	public EDurationUnit unit = EDurationUnit.Days;
	public int duration;

	/// <summary>What the item costs when sold in the shop.</summary>
	public Globals.ECurrency currency = Globals.ECurrency.Gems;
	public int price;

	/// <summary>
	/// The ref parameter is reassigned to a new config, so the caller receives a fresh object
	/// rather than having its own filled in.
	/// </summary>
	public void GetConfig(ref ConfigBase o) {
		o = new PremiumTimeItemConfig();
		var i = o as PremiumTimeItemConfig;
		i.unit = unit;
		i.duration = duration;
		i.currency = currency;
		i.price = price;
	}

	/// <summary>
	/// The argument must be a PremiumTimeItemConfig, because the as cast yields null for any other
	/// type.
	/// </summary>
	public void LoadConfig(System.Object o) {
		var i = o as PremiumTimeItemConfig;
		this.unit = i.unit;
		this.duration = i.duration;
		this.currency = i.currency;
		this.price = i.price;
	}

	public void ApplyConfigPatches() {
		if( Singleton<ConfigPatchManager>.Instance != null ) {
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<PremiumTimeItemConfig>( this, false );
		}
	}

	/// <summary>
	/// Returns null when no ConfigId is assigned.
	/// </summary>
	public string Id { get { return configId != null ? configId.Value : null; } }
	public void ResetId() { configId = new ConfigId(); configId.ResetValue(); }
	void Reset() { ResetId(); }
	void Awake() { ApplyConfigPatches(); }

	public override string ToString() {
		return string.Format( "{0} {1} Premium Time", duration, unit.ToString() );
	}

	/// <summary>
	/// For example, 2 Days gives 2*24*60*60 = 172800 seconds and 3 Minutes gives 180.
	/// </summary>
	public long GetDurationInSeconds() {
		long seconds = 0;

		switch( unit ) {
			case EDurationUnit.Days:
				seconds = duration * 24 * 60 * 60;
				break;
			case EDurationUnit.Minutes:
				seconds = duration * 60;
				break;
			default:
				seconds = duration;
				break;
		}

		return seconds;
	}
}
