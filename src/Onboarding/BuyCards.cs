/*
 * Shared base for the guided pack-purchase steps. It holds the target pack, the cards and feeder
 * cards that pack gives, a follow-up event and an optional quest. It saves them to a config made
 * of ids and loads them back from it. Subclasses supply the state-machine handling around the
 * shop.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Onboarding {
	public abstract class BuyCards : OnboardingStep {
		// The cards and feeder cards the guided pack gives.
		public List<Card> cardsInPack = new List<Card> ();
		public List<FeederCard> feederCardsInPack = new List<FeederCard> ();
		// The onboarding event sent once the pack is bought.
		public string giveGemsStep;
		// The shop pack the player is guided to buy.
		public BaseShopPack pack;
		public Quest buyCardsQuest;

		protected class BuyCardsConfig : OnboardingStepConfig {
			public List<string> cardsInPack;
			public List<string> feederCardsInPack;
			public string giveGemsStep;
			public string pack;
			public string buyCardsQuestId;

			public BuyCardsConfig() {
				cardsInPack = new List<string> ();
				feederCardsInPack = new List<string> ();
			}
		}

		/// <summary>
		/// A null pack is written as an empty string, and a missing quest leaves buyCardsQuestId
		/// unset, so LoadConfig has to accept both of these.
		/// </summary>
		public override void GetConfig(ref ConfigBase o) {
			o = new BuyCardsConfig ();
			base.GetConfig (ref o);
			BuyCardsConfig pbc = (BuyCardsConfig) o;
			foreach (Card c in cardsInPack) {
				pbc.cardsInPack.Add (c.Id);
			}
			foreach(FeederCard fc in feederCardsInPack) {
				pbc.feederCardsInPack.Add (fc.Id);
			}

			pbc.giveGemsStep = giveGemsStep;
			pbc.pack = (pack==null)? string.Empty : pack.Id;
			if (buyCardsQuest) {
				pbc.buyCardsQuestId = buyCardsQuest.Id;
			}
		}

		public override void LoadConfig(object o) {
			base.LoadConfig (o);
			BuyCardsConfig pbc = o as BuyCardsConfig;
			cardsInPack = Load<Card> (pbc.cardsInPack);
			feederCardsInPack = Load<FeederCard> (pbc.feederCardsInPack);
			giveGemsStep = pbc.giveGemsStep;
			pack = ConfigResourceManager.Instance.GetResource<BaseShopPack> (pbc.pack);
			// Both an empty and a null quest id are skipped, which leaves buyCardsQuest as it was
			// before loading.
			if (pbc.buyCardsQuestId != string.Empty && pbc.buyCardsQuestId != null) {
				buyCardsQuest = ConfigBase.Load<Quest>(pbc.buyCardsQuestId);
			}
		}

		/// <summary>
		/// Patches are applied only when a patch manager instance exists, and they use the
		/// BuyCardsConfig shape.
		/// </summary>
		public override void ApplyConfigPatches()
		{
			if (ConfigPatchManager.Instance != null)
				ConfigPatchManager.Instance.ApplyConfigPatches<BuyCardsConfig> (this);
		}
	}
}
