/*
 * Describes a monster by boss flag, size, family and type, for matching against quest requirements
 * and for building localised objective text. MonsterInfoData holds the values and the matching and
 * text logic. The component exposes it as an IConfigResource: GetConfig copies boss, size and
 * family into a MonsterInfoDataConfig, LoadConfig copies them back, and Awake asks
 * ConfigPatchManager to apply any patch, so Type cannot be changed by a patch.
 */
using System;
using UnityEngine;
using AdvancedInspector;
using Newtonsoft.Json;

//Identifies monster for quest dialogs and objective completion checks
public partial class MonsterInfo : MonoBehaviour, IConfigResource
{
	// DontCare matches either value.
	public enum MonsterBoss
	{
		DontCare,
		Yes,
		No
	}

	public enum MonsterSize
	{
		DontCare,
		Normal,
		Giant
	}

	[SerializeField]
	private ConfigId configId;

	public MonsterInfoData Data = new MonsterInfoData();

	public void GetConfig( ref ConfigBase o )
	{
		o = new MonsterInfoConfig();
		MonsterInfoConfig t = o as MonsterInfoConfig;
		t.data	= new MonsterInfoDataConfig( Data );
	}

	public void LoadConfig( object o )
	{
		MonsterInfoConfig t = o as MonsterInfoConfig;
		// Only boss, size and family are restored; Type keeps its current value.
		Data.Boss 		= t.data.boss;
		Data.Size 		= t.data.size;
		Data.Family 	= t.data.family;
	}

	public partial class MonsterInfoDataConfig
	{
		public string family;
		public MonsterSize size;
		public MonsterBoss boss;

		public MonsterInfoDataConfig()
		{
		}

		public MonsterInfoDataConfig(MonsterInfoData data)
		{
			family		= data.Family;
			size		= data.Size;
			boss		= data.Boss;
		}
	}

	[System.Serializable]
	public partial class MonsterInfoData : AdvancedInspector.IDataChanged
	{
		public MonsterBoss Boss;
		public MonsterSize Size;
		// "Any" or empty leaves the family or type unset.
		public string Family = string.Empty;
		public string Type = string.Empty;

	    	public event GenericEventHandler OnDataChanged;

		public void DataChanged()
		{
			if(Family == "Any") {
			}
		}

	   	public bool IsTypeSet()
	   	{
	   		// Empty and "Any" both count as unset, so neither restricts Match nor picks the
	   		// type-specific name.
	   		return (Type != string.Empty) && (Type != "Any" );
	   	}

		public bool IsFamilySet()
		{
	   		return (Family != string.Empty) && (Family != "Any" );
		}

		/// <summary>
		/// this acts as the requirement and other as the candidate. Boss or size only fail when
		/// both sides are set and differ; type and family only fail when set on this side, so this
		/// Family "X" against other Family "" fails, while this Family "Any" accepts any family.
		/// </summary>
		public bool Match( MonsterInfoData other )
		{
			if(other.Boss != MonsterBoss.DontCare && this.Boss != MonsterBoss.DontCare && this.Boss != other.Boss) return false;
			if(other.Size != MonsterSize.DontCare && this.Size != MonsterSize.DontCare && this.Size != other.Size) return false;
			if(IsTypeSet() == true && Type != other.Type) return false;
			if(IsFamilySet() == true && Family != other.Family) return false;

			return true;
		}

		public string Serialize()
		{
			return JsonConvert.SerializeObject(this);
		}

		public static MonsterInfoData Deserialize( string json )
		{
			return JsonConvert.DeserializeObject<MonsterInfoData>( json );
		}

		public string GetMonsterTypeName()
		{
			// Type takes priority over family, then a generic key; the key is built from the
			// upper-cased value, so a Type of "x" looks up "MISSION_MONSTERTYPE_X".
			if(IsTypeSet()) return ("MISSION_MONSTERTYPE_"+Type.ToUpper()).Localise();
			if(IsFamilySet()) return ("MISSION_MONSTERFAMILY_"+Family.ToUpper()).Localise();
			return "MISSION_MONSTER_GENERIC".Localise();
		}

		public string GetMonsterFamilyName(string family_name)
		{
			return family_name;
		}

		public string GetMonsterDescription()
		{
			return GetMonsterTypeName();
		}

		/// <summary>
		/// One of four localised format strings is chosen by Boss == Yes and Size == Giant, so
		/// DontCare falls into the non-boss or non-giant branch; quantity fills {0} and the monster
		/// name fills {1}.
		/// </summary>
		public string GetObjectiveDescription( int quantity, Type objective_type )
		{
			if(objective_type == typeof(ObjectiveKill)) {
				if(Boss == MonsterBoss.Yes) {
					if(Size == MonsterSize.Giant) {
						return string.Format("MISSION_KILL_GIANT_BOSS_MONSTERS".Localise(), quantity, GetMonsterTypeName() );
					} else {
						return string.Format("MISSION_KILL_BOSS_MONSTERS".Localise(), quantity, GetMonsterTypeName() );
					}
				} else {
					if(Size == MonsterSize.Giant) {
						return string.Format("MISSION_KILL_GIANT_MONSTERS".Localise(), quantity, GetMonsterTypeName() );
					} else {
						return string.Format("MISSION_KILL_MONSTERS".Localise(), quantity, GetMonsterTypeName() );
					}
				}
			} else if(objective_type == typeof(ObjectiveDealDamage)) {
				if(Boss == MonsterBoss.Yes) {
					if(Size == MonsterSize.Giant) {
						return string.Format("MISSION_DAMAGE_GIANT_BOSS_MONSTERS".Localise(), quantity, GetMonsterTypeName() );
					} else {
						return string.Format("MISSION_DAMAGE_BOSS_MONSTERS".Localise(), quantity, GetMonsterTypeName() );
					}
				} else {
					if(Size == MonsterSize.Giant) {
						return string.Format("MISSION_DAMAGE_GIANT_MONSTERS".Localise(), quantity, GetMonsterTypeName() );
					} else {
						return string.Format("MISSION_DAMAGE_MONSTERS".Localise(), quantity, GetMonsterTypeName() );
					}
				}
			} else {
				// Any other objective type logs an error and falls through to an empty string.
				Debug.LogError("Trying to get monster info description on a non-compatible objective type "+objective_type);
			}

			return string.Empty;
		}
	}

	private partial class MonsterInfoConfig : ConfigBase
	{
		public MonsterInfoDataConfig data;
	}

	public string Id { get { return configId != null ? configId.Value : null; } }

	public void ResetId()
	{
		configId = new ConfigId();
		configId.ResetValue();
	}

	void Reset()
	{
		ResetId();
	}

	void Awake()
	{
		// Without force, ConfigPatchManager skips this call until both its ready flags are set;
		// the later live pass reaches this component through its ApplyConfigPatches message.
		ApplyConfigPatches();
	}

	public void ApplyConfigPatches()
	{
		if(ConfigPatchManager.Instance != null) {
			ConfigPatchManager.Instance.ApplyConfigPatches<MonsterInfoConfig>( this );
		}
	}
}
