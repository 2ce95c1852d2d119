/*
 * Tracks one asset bundle load through AssetBundleManager by polling it until the bundle is loaded
 * or an error is reported, and exposes that as the operation's finish and success state.
 */
using UnityEngine;
using AssetBundles;

namespace AssetBundles
{
    public class AssetBundleDownloadOperation : AssetBundleLoadOperation
    {
        private string m_AssetBundleName;

        private string m_DownloadingError;

        public AssetBundleDownloadOperation(string assetbundleName)
        {
            m_AssetBundleName = assetbundleName;
        }

        public override bool Update ()
        {
            // The out parameter refreshes the stored error on every poll; returning true means
            // keep polling, since the bundle is still null.
            bool mWaitForComplete = AssetBundleManager.GetLoadedAssetBundle (m_AssetBundleName, out m_DownloadingError) == null;
            return mWaitForComplete;
        }

        public override bool IsDone ()
        {
            // Return if meeting downloading error.
            // m_DownloadingError might come from the dependency downloading.
            if (m_DownloadingError != null) {
                Debug.LogError (m_DownloadingError);
                return true;
            }

            return AssetBundleManager.GetLoadedAssetBundle (m_AssetBundleName, out m_DownloadingError) != null;
        }

        public override bool CompletedSuccessfully()
        {
            // Calling IsDone here logs the stored error again whenever there is one.
            return IsDone() && m_DownloadingError == null;
        }
    }
}
