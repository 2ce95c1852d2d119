/*
 * Reports game events to analytics. Every public hook builds a fresh dictionary of fields, turning
 * game objects into plain values through Describe, and passes it to Send. Send adds the player's
 * id when a session has one and queues the event. The hooks keep no state between calls and need
 * no order. When the SDK gives no API object, each event is dropped without notice.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The game's analytics events: each hook names its event and the fields that describe it, and
/// hands them to the publisher SDK, which queues them for upload.
/// </summary>
public static class Analytics
{
	private static void Send(string name, Dictionary<string, object> fields = null)
	{
		// A null API means the event is lost, not kept for later.
		KongregateAPI api = KongregateAPI.GetAPI();
		if (api == null)
		{
			return;
		}
		// Events without fields get an empty dictionary so that player_id can still be added. A
		// dictionary passed in is changed in place, which is why every hook builds a new one.
		fields = fields ?? new Dictionary<string, object>();
		// Before a session exists, or while it has no player id, events go out without player_id.
		// A caller's own player_id key would be overwritten here.
		if (Session.Instance != null && Session.Instance.PlayerId != null)
		{
			fields["player_id"] = Session.Instance.PlayerId;
		}
		api.Analytics.AddEvent(name, fields);
	}

	/// <summary>A config resource by its id, another object by its name, a collection by its items.</summary>
	private static object Describe(object item)
	{
		// A null item stays null, so the field is sent with a null value rather than left out.
		if (item == null)
		{
			return null;
		}
		// Config resources are checked first, so an item that is both a config resource and a
		// Unity object is reported by its Id, not its name.
		if (item is IConfigResource resource)
		{
			return resource.Id;
		}
		// Object here is UnityEngine.Object, because only UnityEngine is imported, so assets and
		// components are reported by their object name.
		if (item is Object unity_object)
		{
			return unity_object.name;
		}
		// Dictionaries must be tested before the IEnumerable case, or they would become a list of
		// entries. Keys are described and then turned into strings. For example, a dictionary
		// mapping a config resource to 5 becomes its id string mapped to "5". If two keys give the
		// same string, the later entry replaces the earlier one.
		if (item is IDictionary dictionary)
		{
			Dictionary<string, object> described = new Dictionary<string, object>();
			foreach (DictionaryEntry entry in dictionary)
			{
				described[Describe(entry.Key).ToString()] = Describe(entry.Value);
			}
			return described;
		}
		// A string is also IEnumerable, so it is excluded here to keep it from being split into
		// single characters. Nested collections are described one level at a time by recursion.
		if (item is IEnumerable items && !(item is string))
		{
			List<object> described = new List<object>();
			foreach (object x in items)
			{
				described.Add(Describe(x));
			}
			return described;
		}
		// Numbers, enums and anything else end up as text. So a value passed through Describe
		// reaches the SDK as a string, while values put straight into the dictionary, such as gold
		// or level, stay numbers.
		return item.ToString();
	}

	public static void OnAppStart()
	{
		Send("app_start");
	}

	public static void OnAppReboot(float start_time)
	{
		// start_time must be read from Time.realtimeSinceStartup, which ignores time scale and
		// pauses. For a start at 2.5 and a call at 7.0, load_seconds is 4.5.
		Send("app_reboot", new Dictionary<string, object> { { "load_seconds", Time.realtimeSinceStartup - start_time } });
	}

	public static void OnAppLoadLevel(float start_time, string level)
	{
		Send("app_load_level", new Dictionary<string, object> { { "level", level }, { "load_seconds", Time.realtimeSinceStartup - start_time } });
	}

	public static void OnNavAction(string area, string sub_area, string action)
	{
		Send("nav_action", new Dictionary<string, object> { { "area", area }, { "sub_area", sub_area }, { "action", action } });
	}

	/// <summary>
	/// Uses the same event name as the three-argument overload and only adds origin, so the
	/// analytics data holds nav_action events both with and without that field.
	/// </summary>
	public static void OnNavAction(string area, string sub_area, string origin, string action)
	{
		Send("nav_action", new Dictionary<string, object> { { "area", area }, { "sub_area", sub_area }, { "origin", origin }, { "action", action } });
	}

	public static void OnArchetypeLevelUp(Archetype archetype)
	{
		// The archetype is sent by its description, and its level as a number.
		Send("archetype_level_up", new Dictionary<string, object> { { "archetype", Describe(archetype) }, { "level", archetype.Level } });
	}

	public static void OnArchetypeTrain(Archetype archetype, long gold_cost)
	{
		Send("archetype_train", new Dictionary<string, object> { { "archetype", Describe(archetype) }, { "gold", gold_cost } });
	}

	public static void OnHeroCastCard(Archetype archetype, Card card)
	{
		Send("hero_cast_card", new Dictionary<string, object> { { "archetype", Describe(archetype) }, { "card", Describe(card) } });
	}

	public static void OnQuitBattle()
	{
		Send("quit_battle");
	}

	public static void OnCompleteOnboardingStep(Onboarding.OnboardingStep step)
	{
		Send("onboarding_step", new Dictionary<string, object> { { "step", Describe(step) } });
	}

	public static void OnCompleteOnboardingSubStep(Onboarding.OnboardingStep step, int index, string event_name)
	{
		Send("onboarding_sub_step", new Dictionary<string, object> { { "step", Describe(step) }, { "index", index }, { "event", event_name } });
	}

	public static void OnGiveCardReward(Card card, long quantity, string giver)
	{
		Send("give_card", new Dictionary<string, object> { { "card", Describe(card) }, { "quantity", quantity }, { "giver", giver } });
	}

	public static void OnGiveFeederCardReward(FeederCard card, long quantity, string giver)
	{
		Send("give_feeder_card", new Dictionary<string, object> { { "feeder_card", Describe(card) }, { "quantity", quantity }, { "giver", giver } });
	}

	public static void OnGiveMaterialReward(CraftingMaterial material, long quantity, string giver)
	{
		Send("give_material", new Dictionary<string, object> { { "material", Describe(material) }, { "quantity", quantity }, { "giver", giver } });
	}

	public static void OnSellCards(object cards)
	{
		Send("sell_cards", new Dictionary<string, object> { { "cards", Describe(cards) } });
	}

	public static void OnEvolveCard(Card card, long gold_cost, object material_quantities)
	{
		Send("evolve_card", new Dictionary<string, object> { { "card", Describe(card) }, { "gold", gold_cost }, { "materials", Describe(material_quantities) } });
	}

	public static void OnTrainEvolutionArtisan(long gold_cost)
	{
		Send("train_evolution_artisan", new Dictionary<string, object> { { "gold", gold_cost } });
	}

	public static void OnMergeLegendary(Card legendary, Card used_card)
	{
		Send("merge_legendary", new Dictionary<string, object> { { "card", Describe(legendary) }, { "used_card", Describe(used_card) } });
	}

	public static void OnCraftingWildcard(Wildcard wildcard, long gold_spent, long gems_spent, object used_cards, object used_wildcards)
	{
		Send("craft_wildcard", new Dictionary<string, object> { { "wildcard", Describe(wildcard) }, { "gold", gold_spent }, { "gems", gems_spent }, { "used_cards", Describe(used_cards) }, { "used_wildcards", Describe(used_wildcards) } });
	}

	public static void OnPullFromGachaBox(GachaBox box, Object item, long quantity)
	{
		Send("gacha_pull", new Dictionary<string, object> { { "box", Describe(box) }, { "item", Describe(item) }, { "quantity", quantity } });
	}

	/// <summary>
	/// Shares the gacha_pull event name with the item overload but sends a single reward field in
	/// place of item and quantity, so readers of this event must handle both forms.
	/// </summary>
	public static void OnPullFromGachaBox(GachaBox box, object reward)
	{
		Send("gacha_pull", new Dictionary<string, object> { { "box", Describe(box) }, { "reward", Describe(reward) } });
	}

	public static void OnPurchaseGemOffer(GemOffer offer)
	{
		Send("purchase_gem_offer", new Dictionary<string, object> { { "offer", Describe(offer) } });
	}

	public static void OnPurchaseStoreItem(StoreItem item, long gems)
	{
		Send("purchase_store_item", new Dictionary<string, object> { { "item", Describe(item) }, { "gems", gems } });
	}

	/// <summary>
	/// The receipt string is sent as given, not passed through Describe.
	/// </summary>
	public static void PurchaseSuccess(string receipt, object iap)
	{
		Send("purchase_success", new Dictionary<string, object> { { "receipt", receipt }, { "iap", Describe(iap) } });
	}

	public static void OnCollectSubscription(object subscription)
	{
		Send("collect_subscription", new Dictionary<string, object> { { "subscription", Describe(subscription) } });
	}

	public static void OnDailyLoginReward(object reward_category)
	{
		Send("daily_login_reward", new Dictionary<string, object> { { "category", Describe(reward_category) } });
	}

	public static void OnCompleteBounty(string bounty_id)
	{
		Send("complete_bounty", new Dictionary<string, object> { { "bounty", bounty_id } });
	}

	public static void OnBountiesAdStarts()
	{
		Send("bounties_ad_start");
	}

	public static void OnBountiesAdEnds()
	{
		Send("bounties_ad_end");
	}

	public static void OnPitStart(bool auto_battle)
	{
		Send("pit_start", new Dictionary<string, object> { { "auto_battle", auto_battle } });
	}

	public static void OnPitWin(long opponent_rank, long opponent_score)
	{
		Send("pit_win", new Dictionary<string, object> { { "opponent_rank", opponent_rank }, { "opponent_score", opponent_score } });
	}

	public static void OnPitLose(long opponent_rank, long opponent_score)
	{
		Send("pit_lose", new Dictionary<string, object> { { "opponent_rank", opponent_rank }, { "opponent_score", opponent_score } });
	}

	public static void OnRefillPitStamina(long gem_cost, long stamina)
	{
		Send("refill_pit_stamina", new Dictionary<string, object> { { "gems", gem_cost }, { "stamina", stamina } });
	}

	public static void OnPitRewards(object reward_category)
	{
		Send("pit_rewards", new Dictionary<string, object> { { "category", Describe(reward_category) } });
	}

	public static void OnCatacombsRewards(object reward_category)
	{
		Send("catacombs_rewards", new Dictionary<string, object> { { "category", Describe(reward_category) } });
	}

	public static void OnCatacombsCollectRewards()
	{
		Send("catacombs_collect_rewards");
	}

	public static void OnBossLairEnter(bool auto_battle, long num_heroes)
	{
		Send("boss_lair_enter", new Dictionary<string, object> { { "auto_battle", auto_battle }, { "heroes", num_heroes } });
	}

	public static void OnBossLairBattleOver(string result)
	{
		Send("boss_lair_battle_over", new Dictionary<string, object> { { "result", result } });
	}

	public static void OnBuyBossLairKey(long gems, long keys)
	{
		Send("boss_lair_buy_key", new Dictionary<string, object> { { "gems", gems }, { "keys", keys } });
	}

	public static void OnBuyBossLairBuyHeroPush(long gems)
	{
		Send("boss_lair_buy_hero_push", new Dictionary<string, object> { { "gems", gems } });
	}

	public static void OnBuyBossLairBuyCardOffer(long gems, Card.ECardRarity rarity)
	{
		// The rarity is sent as its enum name, not as its number.
		Send("boss_lair_buy_card_offer", new Dictionary<string, object> { { "gems", gems }, { "rarity", rarity.ToString() } });
	}

	public static void OnBuySecondWindHelper()
	{
		Send("boss_lair_second_wind_helper");
	}

	public static void OnCollectGiftBoxGuild()
	{
		Send("guild_collect_gift_box");
	}

	public static void OnDonateBoosterCard(object card)
	{
		Send("guild_donate_booster_card", new Dictionary<string, object> { { "card", Describe(card) } });
	}

	public static void OnCollectBoosterCardDonations(object added_feeders)
	{
		Send("guild_collect_booster_donations", new Dictionary<string, object> { { "feeder_cards", Describe(added_feeders) } });
	}

	public static void OnGuildWarBattleStart()
	{
		Send("guild_war_battle_start");
	}

	public static void OnGuildWarBattleWin()
	{
		Send("guild_war_battle_win");
	}

	public static void OnGuildWarBattleLose()
	{
		Send("guild_war_battle_lose");
	}

	public static void OnGuildWarBuyKeys(long count, long gem_cost)
	{
		// The parameter count is sent under the key "keys", and gem_cost under "gems".
		Send("guild_war_buy_keys", new Dictionary<string, object> { { "keys", count }, { "gems", gem_cost } });
	}

	public static void OnGuildWarSpinRewards()
	{
		Send("guild_war_spin_rewards");
	}
}
