/*
 * Runs the window that turns gems into gold. Pull fetches the four rates into private fields and
 * refreshes the texts, and Open shows the window with whatever rates are cached. Until a Pull
 * succeeds, each rate stays 0. Convert checks the cached cost against the player's gems, then
 * sends a command whose reply changes the player's gold and gems.
 */
using System;
using System.Collections.Generic;
using BestHTTP;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The gold conversion window: gems bought into gold, either a single conversion or a bigger
/// multiple one. Its rates come from v1/player/goldconversion; a conversion is the convert_gold
/// command, whose reply says what was gained and spent.
/// </summary>
public class GoldConversion : Singleton<GoldConversion>
{
	public GameObject ui;
	public Text goldText;
	public Text gemsText;
	public Text multiGoldText;
	public Text multiGemsText;
	public Button convertButton;
	public Button convertMultiButton;
	public Button closeButton;

	private int goldAmount;
	private int gemCost;
	private int multiGoldAmount;
	private int multiGemCost;
	/// <summary>
	/// Start copies this flag onto the window, so the window starts hidden unless Open ran first.
	/// </summary>
	private bool open;

	private void Start()
	{
		if (convertButton)
		{
			// Both buttons share Convert, and the flag picks the single or the multiple rates.
			convertButton.onClick.AddListener(() => Convert(false));
		}
		if (convertMultiButton)
		{
			convertMultiButton.onClick.AddListener(() => Convert(true));
		}
		if (closeButton)
		{
			closeButton.onClick.AddListener(Close);
		}
		if (ui)
		{
			ui.SetActive(open);
		}
	}

	/// <summary>Fetches the current rates: { gold, gems, multiGold, multiGems }.</summary>
	public void Pull()
	{
		string uri = string.Format("v1/player/goldconversion?player={0}&sessionKey={1}",
			Session.Instance.PlayerId,
			Session.Instance.SessionKey);

		HTTPRequest request = new HTTPRequest(new Uri(Session.Instance.GetUri(uri)), HTTPMethods.Get, (HTTPRequest req, HTTPResponse response) =>
		{
			// A null or failed reply keeps the earlier rates and texts.
			if (response == null || !response.IsSuccess)
			{
				return;
			}

			JObject data = JObject.Parse(response.DataAsText);
			// A missing key reads as 0, e.g. a reply without multiGold makes the multiple
			// conversion show 0 gold.
			goldAmount = data["gold"] != null ? (int)data["gold"] : 0;
			gemCost = data["gems"] != null ? (int)data["gems"] : 0;
			multiGoldAmount = data["multiGold"] != null ? (int)data["multiGold"] : 0;
			multiGemCost = data["multiGems"] != null ? (int)data["multiGems"] : 0;
			UpdateTexts();
		});
		Singleton<HTTPRequestManager>.Instance.AddRequest(request);
	}

	public void Open()
	{
		open = true;
		if (ui)
		{
			ui.SetActive(true);
		}
		UpdateTexts();
		Analytics.OnNavAction("gold_conversion", "main_area", "enter");
	}

	public void Close()
	{
		open = false;
		if (ui)
		{
			ui.SetActive(false);
		}
	}

	public bool IsOpen()
	{
		return open;
	}

	private void UpdateTexts()
	{
		// Each text is null-checked, so an unassigned field is simply skipped.
		if (goldText) goldText.text = goldAmount.ToString();
		if (gemsText) gemsText.text = gemCost.ToString();
		if (multiGoldText) multiGoldText.text = multiGoldAmount.ToString();
		if (multiGemsText) multiGemsText.text = multiGemCost.ToString();
	}

	/// <summary>
	/// Buys gold with gems. Without enough gems the player is offered the gem shop instead.
	/// </summary>
	private void Convert(bool multi)
	{
		int cost = multi ? multiGemCost : gemCost;
		// The check uses the cached cost, e.g. 40 gems against a cost of 50 opens the shop prompt
		// and sends nothing.
		if (Singleton<Session>.Instance.Player.Gems < cost)
		{
			Singleton<MessageBoxManager>.Instance.Enqueue("NOT_ENOUGH_GEMS_USE_SHOP".Localise(), false, new List<MessageBox.ButtonData>
			{
				new MessageBox.ButtonDataAction("FE_YES".Localise(), o =>
				{
					Close();
					Singleton<Shop>.Instance.OpenShop(ShopUI.ShopContentFilter.Gems, "gold_conversion");
				}, MessageBox.ButtonData.ButtonType.Generic),
				new MessageBox.ButtonData("FE_NO".Localise(), MessageBox.ButtonData.ButtonType.Cancel)
			});
			return;
		}

		// The Pop in validate closes this Push, so the connecting indicator stays up until the
		// reply is handled.
		Singleton<ConnectingUI>.Instance.Push();

		CommandManager.Command command = new CommandManager.Command();
		command.cmd = "convert_gold";
		command.args.Add("multi", multi);

		CommandManager.Packet packet = new CommandManager.Packet();
		packet.commands.Add(command);
		packet.validate = response =>
		{
			Singleton<ConnectingUI>.Instance.Pop();
			Debug.Log("Server  response: " + response);

			// The server's amounts are applied, not the local rates.
			JObject resp = (response as JArray)[0]["resp"] as JObject;
			// A reply of gold 1000 and gems 50 adds 1000 to Gold and TotalGoldEarned, takes 50
			// from Gems and adds 50 to TotalGemsSpent.
			int gold = (int)resp["gold"];
			int gems = (int)resp["gems"];
			Player player = Singleton<Session>.Instance.Player;
			player.Gold += gold;
			player.TotalGoldEarned += gold;
			player.Gems -= gems;
			player.TotalGemsSpent += gems;

			// Quest progress is told only after the player's totals have changed.
			Singleton<QuestManager>.Instance.OnConvertGold(multi);
			return true;
		};
		Singleton<CommandManager>.Instance.SendImmediate(packet);
	}
}
