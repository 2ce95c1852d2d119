/*
 * Fixes the capture frame rate at start, then saves one PNG of the screen into the folder each
 * frame, numbered by frame count.
 */
using System.IO;
using UnityEngine;

public partial class TakeScreenshot : MonoBehaviour
{

	void Start()
	{
		Time.captureFramerate = frameRate;
		Directory.CreateDirectory(folder);
	}
	
	void LateUpdate ()
	{
		string name = string.Format("{0}/{1:D04} shot.png", folder, Time.frameCount);
		ScreenCapture.CaptureScreenshot(name);
	}

	public string folder;

	public int frameRate;
}
