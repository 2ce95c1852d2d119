using UnityEngine;

/// <summary>
/// The "connecting" overlay shown while the game waits for the server or a download. Each Push
/// needs its Pop; the overlay shows while any are outstanding.
/// </summary>
public class ConnectingUI : Singleton<ConnectingUI>
{
	public GameObject ui;

	private int count;

	public void Push()
	{
		count++;
		Refresh();
	}

	public void Pop()
	{
		if (count > 0)
		{
			count--;
		}
		Refresh();
	}

	public bool IsShowing()
	{
		return count > 0;
	}

	private void Refresh()
	{
		if (ui != null && ui.activeSelf != IsShowing())
		{
			ui.SetActive(IsShowing());
		}
	}
}
