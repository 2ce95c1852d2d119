using UnityEngine;

public partial class SimpleRotate : MonoBehaviour {
	// Update is called once per frame
	void Update () {
		// Scaling by deltaTime makes spinSpeed degrees per second about the local up axis.
		transform.Rotate(Vector3.up, spinSpeed*Time.deltaTime );
	}

	public float spinSpeed;
}
