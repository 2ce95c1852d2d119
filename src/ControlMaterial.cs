using UnityEngine;

public partial class ControlMaterial : MonoBehaviour {
	// Use this for initialization
	void Start () {
	}
	
	// Update is called once per frame
	void Update () {
		if ( animator && mesh ) {
			float b = animator.GetFloat(blendParamHash);
			mesh.material.SetFloat("_Blend", b);
			// The animator float drives both; blend shape weights use a 0 to 100 scale, so a value
			// of 0.5 gives weight 50.
			mesh.SetBlendShapeWeight(0,b*100);
		}
	}

	public Animator animator;

	public SkinnedMeshRenderer mesh;

	public int blendParamHash;
}
