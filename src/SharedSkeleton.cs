/*
 * At start, retargets the child SkinnedMeshRenderer onto SourceRenderer's bones, pairing bones by
 * GameObject name.
 */
using System.Collections.Generic;
using UnityEngine;

public partial class SharedSkeleton : MonoBehaviour {
	// Use this for initialization
	void Start () {

		Dictionary<string,Transform> targetSkel = new Dictionary<string,Transform>();
		foreach( Transform bone in SourceRenderer.bones ) {
			// With duplicate names in the source, the last bone listed wins.
			targetSkel[bone.gameObject.name] = bone;
		}

		SkinnedMeshRenderer skin = gameObject.GetComponentInChildren<SkinnedMeshRenderer>();
		Transform[] newBones = new Transform[skin.bones.Length];
		for( int i = 0; i < skin.bones.Length; ++i ) {
			var bone = skin.bones[i].gameObject;
			// TryGetValue writes the match straight into newBones, and the loop stops at the first
			// name the source lacks.
			if ( !targetSkel.TryGetValue( bone.name, out newBones[i] ) ) {
				Debug.Log("Unable to map bone \""+bone.name+"\" to target skeleton.");
				break;
			}
		}
		skin.bones = newBones;
	}

	public SkinnedMeshRenderer SourceRenderer;
}
