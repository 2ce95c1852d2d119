using UnityEngine;
using AdvancedInspector;

/// <summary>
/// Shows default fields alongside Advanced Inspector members.
/// </summary>
[AdvancedInspector(InspectDefaultItems = true)]
public class AnimatorTemplateInstantiator : MonoBehaviour {

	// Use this for initialization
	void Start () {
	}
	
	// Update is called once per frame
	void Update () {
	}
}
