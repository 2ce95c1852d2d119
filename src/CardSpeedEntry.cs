using System;
using UnityEngine;

/// <summary>
/// One card speed (a card's CardSpeed names it): how many notches a card of that speed charges
/// for, the time it costs each side, and the colour it is shown in.
/// </summary>
[Serializable]
public class CardSpeedEntry
{
	public string CardSpeed = string.Empty;

	public int Notches = 1;

	public float AllyTimeCost = 1f;

	public float EnemyTimeCost = 1f;

	public Color UIColor = Color.white;
}
