/*
 * Groups on-demand references, starts their coroutine loads on a MonoBehaviour owner and polls
 * them until each finishes. Register references with AddReference, call Load once, then call
 * Update repeatedly. Update moves each finished, loaded item into a second list and fires its
 * callback.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class OnDemandReferenceLoader
{
    public class LoadingItem
    {
        public IOnDemandReference reference;
        public Action onLoaded;

        public LoadingItem(IOnDemandReference r, Action on_loaded = null)
        {
            reference = r;
            onLoaded = on_loaded;
        }

        public void Load()
        {
            // Uses Session.Instance as the coroutine host.
            Load(Session.Instance);
        }

        public void Load(MonoBehaviour owner)
        {
            owner.StartCoroutine(reference.Load(owner));
        }

        /// <summary>
        /// Returns false only when the reference finished without loading; a load still in progress
        /// counts as fine.
        /// </summary>
        public bool Update()
        {
            if (reference.Finished) {
                if (reference.IsLoaded) {
                    return true;
                } else {
                    return false;
                }
            } else {
                return true;
            }
        }
    }

    List<LoadingItem> loadingItems = new List<LoadingItem>();

    List<LoadingItem> loadedItems = new List<LoadingItem>();

    public OnDemandReferenceLoader()
    {
    }

    public void AddReference(IOnDemandReference r, Action on_loaded = null)
    {
        loadingItems.Add(new LoadingItem(r, on_loaded));
    }

    public void Load()
    {
        Load(Session.Instance);
    }

    public void Load(MonoBehaviour owner)
    {
        // Clearing resets progress, so calling Load again recounts every item from zero.
        loadedItems.Clear();
        foreach (LoadingItem item in loadingItems) {
            // Null references are never started.
            if (!item.reference.IsNull) {
                item.Load(owner);
            }
        }
    }

    public bool Update()
    {
        foreach (LoadingItem item in loadingItems) {
            // Skipping items that are already loaded keeps each onLoaded callback firing only
            // once.
            if (loadedItems.Contains(item)) {
                continue;
            }
            if (item.Update()) {
                if (item.reference.Finished &&
                    item.reference.IsLoaded) {
                    loadedItems.Add(item);
                    if (item.onLoaded != null) {
                        item.onLoaded();
                    }
                }
            } else {
                // Stops at the first failed item, so later items are not checked on this call.
                return false;
            }
        }
        Debug.Log(string.Format("[OnDemandReference] Loading OnDemandReferences: {0}/{1}",
            LoadedCount, loadingItems.Count));
        return true;
    }

    public bool HasLoaded
    {
        get {
            // Example: three registered items with two loaded gives false.
            return loadingItems.Count == loadedItems.Count;
        }
    }

    public int LoadedCount
    {
        get {
            return loadedItems.Count;
        }
    }
}
