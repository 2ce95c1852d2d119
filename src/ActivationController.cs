using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Shows and hides a screen's parts from conditions: each Update sets every registered object
/// active exactly when its condition holds. A part registered as a screen is also brought to the
/// front of its siblings when it is shown, so the screen that opens last draws on top.
/// </summary>
public class ActivationController
{
	private class Item
	{
		public GameObject target;
		public Func<bool> condition;
		public bool bringToFrontOnShow;
	}

	private List<Item> items = new List<Item>();

	public void Add(GameObject target, Func<bool> condition, bool bringToFrontOnShow = false)
	{
		items.Add(new Item { target = target, condition = condition, bringToFrontOnShow = bringToFrontOnShow });
	}

	public void Update()
	{
		foreach (Item item in items)
		{
			if (item.target == null)
			{
				continue;
			}
			bool show = item.condition();
			if (show && !item.target.activeSelf && item.bringToFrontOnShow)
			{
				item.target.transform.SetAsLastSibling();
			}
			if (item.target.activeSelf != show)
			{
				item.target.SetActive(show);
			}
		}
	}
}
