/*
 * Pins the object's world height to Height after each frame's Update movement.
 */
using UnityEngine;

public partial class FixHeight : MonoBehaviour
{
    void Start()
    {
    }

    void LateUpdate()
    {
        Vector3 pos = this.transform.position;
        pos.y = Height;
        this.transform.position = pos;
    }

    public float Height;
}
