using UnityEngine;

public interface IPathedLocation
{
	/// <summary>
	/// The time argument sets how long the path display takes.
	/// </summary>
	void ShowPath(float time);

	/// <summary>
	/// Shows the path at once.
	/// </summary>
	void ShowPath();

	void HidePath();
}
