/*
 * Loads the card opening screen and its backdrop from their sources, instantiates both, hands the
 * backdrop to the screen's CardOpeningUI and passes that component to a callback. Unload destroys
 * both instances, unloads the two sources and then frees unused assets. Both run as coroutines on
 * this object, so callers get the screen through the callback rather than a return value.
 */
using UnityEngine;
using System.Collections;

public partial class CardOpeningUILoader : Singleton<CardOpeningUILoader>
{
    public OnDemandGameObject ui;

    /// <summary>The card opening backdrop, loaded beside the screen and placed under backgroundCanvas.</summary>
    public OnDemandGameObject background;

    public Transform backgroundCanvas;

    // The opened screen and its backdrop; null while nothing is loaded.
    private GameObject uiInstance;
    private GameObject backgroundInstance;

    public void Load(System.Action<CardOpeningUI> action)
    {
        StartCoroutine(DoLoad(action));
    }

    IEnumerator DoLoad(System.Action<CardOpeningUI> action)
    {
        // Both sources finish loading, one after the other, before GetReference is used to
        // instantiate them.
        yield return StartCoroutine(ui.Load(this));
        yield return StartCoroutine(background.Load(this));
        uiInstance = (GameObject)Instantiate(ui.GetReference());
        backgroundInstance = (GameObject)Instantiate(background.GetReference());
        // Passing false keeps each prefab's local layout under its new parent instead of
        // preserving its world position.
        backgroundInstance.transform.SetParent(backgroundCanvas, false);
        uiInstance.GetComponent<CardOpeningUI>().Background = backgroundInstance;
        uiInstance.transform.SetParent(transform, false);
        // The callback gets the screen only after one frame end, once the new objects are parented
        // and linked.
        yield return new WaitForEndOfFrame();

        action(uiInstance.GetComponent<CardOpeningUI>());
    }

    public void Unload()
    {
        StartCoroutine(DoUnload());
    }

    IEnumerator DoUnload()
    {
        Destroy(uiInstance);
        uiInstance = null;
        Destroy(backgroundInstance);
        backgroundInstance = null;
        // Instances are destroyed before their sources are unloaded.
        ui.Unload(true);
        background.Unload(true);
        yield return new WaitForEndOfFrame();
        // The coroutine polls every frame until the unused-asset sweep finishes.
        var async = Resources.UnloadUnusedAssets();
        while (!async.isDone)
            yield return null;
    }


}
