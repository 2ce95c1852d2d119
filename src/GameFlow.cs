using UnityEngine;

/// <summary>
/// Debug switches of the battle, set in the battle scene: DebugActions stops the AI playing (the
/// action debugger plays the cards), DebugAIScoring shows the AI's card scores over its combatants.
/// </summary>
public class GameFlow : Singleton<GameFlow>
{
	public bool DebugActions;

	public bool DebugAIScoring;

	protected override bool Persistent
	{
		get { return false; }
	}
}
