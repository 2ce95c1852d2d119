/*
 * Reference identified by a GUID that loads through an IEnumerator given a parent MonoBehaviour
 * and can be unloaded, where Unload destroys by default.
 */
using System.Collections;
using UnityEngine;

public interface IOnDemandReference
{
	bool IsLoaded { get; }

	bool IsNull { get; }

	string GUID { get; }

	IEnumerator Load(MonoBehaviour parent);

	void Unload(bool destroy = true);

	bool Finished { get; }
}
