using UnityEngine;

public class Quest : MonoBehaviour, IConfigResource
{
	public string Id { get { return null; } } public void GetConfig(ref ConfigBase o) {} public void LoadConfig(object o) {} public void ResetId() {}
}
