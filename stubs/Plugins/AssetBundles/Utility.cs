// Stand-in for the AssetBundle Manager sample's Utility: the platform folder name that bundles and
// the manifest are published under.
using UnityEngine;

namespace AssetBundles
{
    public class Utility
    {
        public static string GetPlatformName()
        {
            switch (Application.platform)
            {
                case RuntimePlatform.Android:
                    return "Android";
                case RuntimePlatform.IPhonePlayer:
                    return "iOS";
                case RuntimePlatform.WebGLPlayer:
                    return "WebGL";
                case RuntimePlatform.OSXPlayer:
                case RuntimePlatform.OSXEditor:
                    return "OSX";
                case RuntimePlatform.WindowsPlayer:
                case RuntimePlatform.WindowsEditor:
                    return "Windows";
                case RuntimePlatform.LinuxPlayer:
                case RuntimePlatform.LinuxEditor:
                    return "Linux";
                default:
                    // Any other platform gives its enum name in this stub, unlike the sample,
                    // which returns null for a platform it doesn't list.
                    return Application.platform.ToString();
            }
        }
    }
}
