/*
 * Loads an on-demand UI prefab, instantiates it under this object and sends its state machine an
 * Activate event. Close destroys that instance, unloads the prefab and then releases unused
 * assets. Both coroutines and the two accessors share the instance field, which is null between
 * Close and the next load.
 */
using System.Collections;
using UnityEngine;

public partial class InventoryUILoader : Singleton<InventoryUILoader>
{
    public OnDemandGameObject ui;

    // The opened screen; null while nothing is loaded.
    private GameObject instance;

    public void Open()
    {
        StartCoroutine(LoadAndOpen());
    }

    IEnumerator LoadAndOpen()
    {
        // First Load
        yield return StartCoroutine(ui.Load(this));

        // Then instantiate and wait a frame before activating
        Debug.Log(ui.GetReference());
        instance = Instantiate(ui.GetReference());
        // Passing false keeps the prefab's local layout instead of its world position, so the
        // screen is laid out relative to this parent.
        instance.transform.SetParent(transform, false);

        Debug.Log(instance);
        yield return new WaitForEndOfFrame();

        instance.GetComponent<StateMachine>().SendEvent("Activate");
    }

    public void Close()
    {
        StartCoroutine(DoUnload());
    }

    IEnumerator DoUnload()
    {
        Destroy(instance);
        instance = null;

        ui.Unload(true);

        // Destroy takes effect only at the end of the frame, so UnloadUnusedAssets waits until the
        // destroyed instance no longer holds its assets.
        yield return new WaitForEndOfFrame();

        AsyncOperation async = Resources.UnloadUnusedAssets();
        while (!async.isDone)
        {
            yield return null;
        }
    }

    public InventoryUI UI
    {
        get { return (instance != null) ? instance.GetComponent<InventoryUI>() : null; }
    }

    public bool IsActive
    {
        // A loaded screen whose state machine sits in the Inactive state counts as not active.
        get { return instance != null && instance.GetComponent<StateMachine>().CurrentState != "Inactive"; }
    }
}
