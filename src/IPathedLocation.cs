using UnityEngine;

public interface IPathedLocation
{
	/// <summary>
	/// The time argument sets how long the path display takes.
	/// </summary>
	void ShowPath(float time);

	void HidePath();
}
