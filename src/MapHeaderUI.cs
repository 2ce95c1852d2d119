using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The bar across the top of the world map. Each currency counter in it is a button, shown with a
/// plus icon, that leads to buying more; onboarding steps lock these while they guide a purchase.
/// </summary>
public class MapHeaderUI : Singleton<MapHeaderUI>
{
	public Button[] currencyButtons = new Button[0];
	public Image[] currencyPluses = new Image[0];

	// Part of the map's UI, so it goes with the map scene.
	protected override bool Persistent
	{
		get { return false; }
	}
}
