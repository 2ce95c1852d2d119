/*
 * On enabling, destroys its parent's game object, this object included.
 */
using UnityEngine;

public class DestroyEffect : MonoBehaviour {

    void OnEnable() {
        // Needs a parent transform, or accessing its game object throws.
        Destroy(transform.parent.gameObject);
    }

}
