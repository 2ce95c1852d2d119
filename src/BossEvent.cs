/*
 * Holds one boss event's settings as a ScriptableObject: start time, boss, elements, battleground
 * buff, seasonal event, aura and passive abilities. Object references are flattened to id strings
 * by OnBeforeSerialize and rebuilt through BossLairManager lookups by OnAfterDeserialize, so the
 * id fields and the object fields describe the same state. LoadFromJson fills the id fields from a
 * JObject and then runs that rebuild. ApplyEventChangesToBoss clones the passives onto a boss
 * combatant, and GetBattlegroundEffectString builds the color-tagged battleground text.
 */
#pragma warning disable CS0618 // Type or member is obsolete

using System;
using UnityEngine;

using AdvancedInspector;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

[AdvancedInspector(InspectDefaultItems = true)]
public class BossEvent : ScriptableObject
{	
	#region Constants

	/// <summary>
	/// Base instant for startTime, which counts milliseconds from it.
	/// </summary>
	[HideInInspector]
	public static readonly DateTime EPOCH = new DateTime(1970, 1, 1, 0, 0, 0, 0);
	private string BATTLEGROUND_EFFECT_LOC_KEY = "GW_BATTLEGROUND_EFFECT";
	/// <summary>
	/// {0} takes the battleground element name in upper case to form the per-element localisation
	/// key.
	/// </summary>
	private string EFFECT_DAMAGE_LOC_KEY = "GW_BATTLEGROUND_{0}";

	#endregion

	#region Properties

	[Inspect]
	[JsonIgnore]
	public DateTime startDate
	{
		// A startTime of 86400000 gives EPOCH plus one day; the setter drops any sub-millisecond
		// part.
		get { return BossEvent.EPOCH + TimeSpan.FromMilliseconds(startTime); }
		set { startTime = (long)((value - BossEvent.EPOCH).TotalMilliseconds); }
	}

	#endregion

	#region Fields - Serialized

	// Fields to persist when sending via Newtonsoft or serializing any other way
	public string eventId;
	[HideInInspector] public long startTime;
	/// <summary>
	/// Id form of relatedBoss, written by OnBeforeSerialize and resolved by OnAfterDeserialize.
	/// </summary>
	[HideInInspector] public string bossConfigId;
	[JsonIgnore] public Boss relatedBoss;
	public Card.ECardElement bossElement;
	public int battlegroundElementBuff;
	public Card.ECardElement battlegroundElement;
	[JsonIgnore] public Globals.ESeasonalEventType seasonalEvent;
	/// <summary>
	/// Stores seasonalEvent by its enum member name.
	/// </summary>
	[HideInInspector] public string seasonalEventString;

	[HideInInspector] public string auraAbilityId;
	[JsonIgnore] public ArchetypeAbilityPerformer auraAbility;

	/// <summary>
	/// Parallel to passiveAbilities by index; an empty string marks a null slot, which comes back
	/// as null.
	/// </summary>
	[HideInInspector] public string[] passiveAbilityIds;
	[JsonIgnore] public ArchetypeAbilityPerformer[] passiveAbilities;
	
	public SpecialWeakness[] specialWeaknesses;
	
	#endregion

	#region Fields - Non-Serialized

	public string sceneName = "Arena_Room_01_Boss";

	public bool doUseDebuffResistance = true;

	#endregion

	#region Serialization

	/// <summary>
	/// Run before writing so the id fields match the current object references; null references
	/// become empty strings.
	/// </summary>
	public void OnBeforeSerialize() 
	{
		this.bossConfigId = this.relatedBoss == null ? string.Empty : this.relatedBoss.Id;
		this.seasonalEventString = this.seasonalEvent.ToString();

		this.auraAbilityId = this.auraAbility == null ? string.Empty : auraAbility.Id;

		passiveAbilityIds = new string[passiveAbilities.Length];
		for(int i = 0; i < passiveAbilities.Length; i++)
		{
			this.passiveAbilityIds[i] = passiveAbilities[i] == null ? string.Empty : passiveAbilities[i].Id;
		}

		if(specialWeaknesses != null)
		{
			foreach(SpecialWeakness sw in specialWeaknesses)
			{
				sw.OnBeforeSerialize();
			}
		}
	}

	/// <summary>
	/// Each non-empty id is resolved through the BossLairManager singleton, so that instance must
	/// be ready.
	/// </summary>
	public void OnAfterDeserialize() 
	{

		if(string.IsNullOrEmpty(bossConfigId))
		{
            relatedBoss = null;
		}
		else
		{
			relatedBoss = Singleton<BossLairManager>.Instance.GetBoss(bossConfigId);
		}

		if(string.IsNullOrEmpty(seasonalEventString))
		{
			seasonalEvent = Globals.ESeasonalEventType.NO_SEASONAL_EVENT;
		}
		else
		{
			// Parses the member name that OnBeforeSerialize wrote; a name outside the enum makes
			// Enum.Parse throw.
			seasonalEvent = (Globals.ESeasonalEventType)Enum.Parse(typeof(Globals.ESeasonalEventType), seasonalEventString);
		}

		if(string.IsNullOrEmpty(auraAbilityId))
		{
			// An empty id still requests a fixed default aura instead of clearing auraAbility.
			auraAbility = Singleton<BossLairManager>.Instance.GetBossAura("c053340b-5f5b-425d-b598-821072d2f155");
		}
		else
		{
			auraAbility = Singleton<BossLairManager>.Instance.GetBossAura(auraAbilityId);
		}

		if(passiveAbilityIds != null)
		{
			passiveAbilities = new ArchetypeAbilityPerformer[passiveAbilityIds.Length];

			for(int i = 0; i < passiveAbilityIds.Length; i++)
			{
				if(string.IsNullOrEmpty(passiveAbilityIds[i]))
				{
					passiveAbilities[i] = null;
				}
				else
				{
					passiveAbilities[i] = Singleton<BossLairManager>.Instance.GetBossPassiveAbility(passiveAbilityIds[i]);
				}
			}
		}
		else
		{
			// An empty array rather than null lets ApplyEventChangesToBoss and OnBeforeSerialize
			// read Length.
			passiveAbilities = new ArchetypeAbilityPerformer[0];
		}
		
		if(specialWeaknesses != null)
		{
			foreach(SpecialWeakness sw in specialWeaknesses)
			{
				sw.OnAfterDeserialize();
			}
		}
	}

	#endregion

	#region Networking

	/// <summary>
	/// Keys read with the indexer must be present; auraAbilityId and doUseDebuffResistance are
	/// optional and keep their current values when absent.
	/// </summary>
	public void LoadFromJson (JObject bossEventObject) 
	{
		if (BossLairManager.DO_DEBUG)
		{
			Debug.Log(BossLairManager.LOG_PREFIX + "BossEvent LoadFromJson [" + bossEventObject.ToString() + "}");
		}

		this.eventId = bossEventObject["eventId"].ToString();
		// Numeric fields go through their JSON text so the token converts to long or int.
		this.startTime = Newtonsoft.Json.JsonConvert.DeserializeObject<long>(bossEventObject["startTime"].ToString());
		this.bossConfigId = bossEventObject["bossConfigId"].ToString();
		this.sceneName = bossEventObject["sceneName"].ToString();
		this.battlegroundElement = (Card.ECardElement)Newtonsoft.Json.JsonConvert.DeserializeObject<int>(bossEventObject["battlegroundElement"].ToString());
		this.battlegroundElementBuff = Newtonsoft.Json.JsonConvert.DeserializeObject<int>(bossEventObject["battlegroundElementBuff"].ToString());
		this.seasonalEventString = bossEventObject["seasonalEventString"].ToString();
		this.bossElement = (Card.ECardElement) Newtonsoft.Json.JsonConvert.DeserializeObject<int>(bossEventObject["bossElement"].ToString());
		
		JToken jsonResult = null;
		if (bossEventObject.TryGetValue("auraAbilityId", out jsonResult))
		{
			this.auraAbilityId = jsonResult.Value<string>();
		}

		if (bossEventObject.TryGetValue("doUseDebuffResistance", out jsonResult))
		{
			this.doUseDebuffResistance = jsonResult.Value<bool>();
		}

		this.passiveAbilityIds = Newtonsoft.Json.JsonConvert.DeserializeObject<string[]>(bossEventObject["passiveAbilityIds"].ToString());
		this.specialWeaknesses = Newtonsoft.Json.JsonConvert.DeserializeObject<SpecialWeakness[]>(bossEventObject["specialWeaknesses"].ToString());
      
		// Turns the ids just read into object references.
		this.OnAfterDeserialize();
	}

	#endregion

	#region Interface

	/// <summary>
	/// Each non-null passive prefab is cloned under the boss with identity local transform so it
	/// moves with the boss.
	/// </summary>
	public void ApplyEventChangesToBoss(Combatant bossCombatant)
	{
		for(int i = 0; i < passiveAbilities.Length; i++)
		{
			if(passiveAbilities[i] == null)
			{
				continue;
			}

			GameObject passiveGameObject = GameObject.Instantiate(passiveAbilities[i].gameObject) as GameObject;
			passiveGameObject.transform.parent = bossCombatant.transform;
			passiveGameObject.transform.localScale = Vector3.one;
			passiveGameObject.transform.localPosition = Vector3.zero;
			passiveGameObject.transform.localRotation = Quaternion.identity;

			// Only a passive buff component gets the combatant; every CardEffectBase under the
			// clone gets the boss as owner.
			ArchetypeAbilityPassiveBuff passiveBuff = passiveGameObject.GetComponent<ArchetypeAbilityPassiveBuff>();
			if(passiveBuff != null)
			{
				passiveBuff.Combatant = bossCombatant;
			}

			CardEffectBase[] childEffectsInParent = passiveGameObject.GetComponentsInChildren<CardEffectBase>();
			for(int j = 0; j < childEffectsInParent.Length; j++)
			{
				childEffectsInParent[j].SetOwner(bossCombatant);
			}
		}
	}

	public string GetBattlegroundEffectString( ) 
	{
		// Returns empty when there is no buff or no element, so callers show nothing.
		if(this.battlegroundElementBuff == 0 || this.battlegroundElement == Card.ECardElement.NONE)
		{
			return string.Empty;
		}

		string effectText = StringExtension.Localise(BATTLEGROUND_EFFECT_LOC_KEY);
		string elementDamageText = StringExtension.Localise(string.Format(EFFECT_DAMAGE_LOC_KEY, this.battlegroundElement.ToString().ToUpper()));

		// ElementSprites is indexed by the element's enum value.
		Color32 color = Singleton<CardManager>.Instance.ElementSprites[(int)this.battlegroundElement].feederBorderTint;
   		string hexColor = UnityEngine.ColorUtility.ToHtmlStringRGB(color);
   		var colorStr = "<color=#" + hexColor + ">";
		var endColorStr = "</color>";

		elementDamageText = colorStr + elementDamageText;
		// Assumes the localized text holds both "{0}" and "%". For "Fire damage {0}%": after the
		// 15-character prefix, "{0}" sits at 27, so "</color>" goes there; then "%"+1 is 39, so
		// the color reopens after the percent. The final close tag leaves "{0}%" untinted.
		elementDamageText = elementDamageText.Insert(Mathf.Min(elementDamageText.IndexOf("%"), elementDamageText.IndexOf("{0}")), endColorStr);
		elementDamageText = elementDamageText.Insert(Mathf.Max(elementDamageText.IndexOf("%") + 1, elementDamageText.IndexOf("{0}") + 3), colorStr);
		elementDamageText += endColorStr;

		// The buff fills {0} with a sign: 5 gives "+5", -3 gives "-3".
		effectText = string.Format(effectText + " " + elementDamageText, (this.battlegroundElementBuff > 0 ? "+": string.Empty) + this.battlegroundElementBuff);
		return effectText;
	}

	#endregion

}
