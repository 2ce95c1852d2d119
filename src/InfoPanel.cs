/*
 * Stacks info rows under one container and keeps a background sized behind them. Each Add method
 * instantiates a prefab through one shared helper, fills its texts and returns it so the caller
 * can later hide or remove it. Every add, visibility change or removal marks the panel dirty, and
 * LateUpdate then resizes the background to the container's height or hides it when no row is
 * active.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public partial class InfoPanel : MonoBehaviour
{
    // The items are laid out under ItemsRect; BackgroundRect is sized to their height.
    public RectTransform ItemsRect;
    public RectTransform BackgroundRect;

    public InfoItemTargeting TargetingInfoPrefab;
    public InfoItemSimple TargetingAdditionalInfoPrefab;
    public InfoItemSimple PlayerTurnInfoPrefab;

    /// <summary>
    /// Created in Awake, so adding a row before Awake has run would hit a null list.
    /// </summary>
    private List<InfoItemBase> InfoItems;
    private bool Dirty;

	private void Awake()
    {
        InfoItems = new List<InfoItemBase>();
	}

    /// <summary>
    /// Runs after Update so the size reflects rows changed this frame; it counts active rows, not
    /// all of them, since hidden rows stay in the list.
    /// </summary>
    private void LateUpdate()
    {
        if (Dirty == true)
        {
            int active_items = 0;

            foreach (InfoItemBase info_item in InfoItems)
            {
                if (info_item.gameObject.activeSelf == true)
                {
                    ++active_items;
                }
            }

            if (active_items > 0)
            {
                Rect background_rect = BackgroundRect.rect;
                background_rect.height = ItemsRect.rect.height;
                BackgroundRect.sizeDelta = new Vector2(background_rect.width, background_rect.height);
                BackgroundRect.gameObject.SetActive(true);
            }
            else
            {
                BackgroundRect.gameObject.SetActive(false);
            }
        }
	}

    public void SetItemVisible(InfoItemBase item, bool visible)
    {
        Dirty = true;
        item.gameObject.SetActive(visible);
    }

    public void RemoveItem(InfoItemBase item)
    {
        Dirty = true;
        InfoItems.Remove(item);
        Destroy(item.gameObject);
    }

    public InfoItemTargeting AddTargetingInfo(string attacker_text, string defender_text, string weaknesses, string resistances)
    {
        InfoItemTargeting item = CreateInfoItem(TargetingInfoPrefab);

        item.AttackerText.text = attacker_text;
        item.DefenderTexts = new List<string>();
        item.DefenderTexts.Add(defender_text);

        // Empty extra texts are skipped, so the row may cycle through one, two or three strings.
        if (weaknesses != string.Empty)
        {
            item.DefenderTexts.Add(weaknesses);
        }

        if (resistances != string.Empty)
        {
            item.DefenderTexts.Add(resistances);
        }

        // Shown right away, matching the row's starting index of zero.
        item.DefenderText.text = defender_text;

        return item;
    }

    public InfoItemSimple AddAdditionalTargetingInfo(string text)
    {
        InfoItemSimple item = CreateInfoItem(TargetingAdditionalInfoPrefab);

        item.Text.text = text;

        return item;
    }

    public InfoItemSimple AddPlayerTurnInfo(Combatant combatant)
    {
        InfoItemSimple item = CreateInfoItem(PlayerTurnInfoPrefab);

        // If any of these is missing, the row keeps its prefab text.
        if (item && item.Text && combatant && LocalisationManager.Instance)
        {
            item.Text.text = "<color=#00ff00ff>" + combatant.Title.ToUpper() + ":</color> " +
                "<color=#00ffffff>" + LocalisationManager.Instance.GetLocalisedText("Time to make your move!") + "</color>";
        }

        return item;
    }

    private T CreateInfoItem<T>(T prefab) where T : InfoItemBase
    {
        Dirty = true;
        T item = Instantiate(prefab);
        // Passing false keeps the prefab's local layout instead of its world position.
        item.transform.SetParent(ItemsRect, false);
        InfoItems.Add(item);
        return item;
    }
}
