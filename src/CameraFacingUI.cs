using UnityEngine;

public class CameraFacingUI : MonoBehaviour
{
  // Use this for initialization
  void Start ()
  {
		
	}
	
	// Update is called once per frame
	void Update ()
  {
    // Camera.main can be null when no camera is tagged MainCamera, so rotation is skipped that
    // frame.
    if (Camera.main)
      transform.rotation = Camera.main.transform.rotation;
  }
}
