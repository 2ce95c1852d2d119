/*
 * Streams an on-demand sprite into the sibling Image: loads it in Update and releases it when the
 * component is disabled or destroyed. A four-state field tracks progress. The Sprite setter or
 * OnEnable moves it to Loading, and Update starts the load on the Session singleton and marks it
 * Loaded. OnDisable marks it Unloading and schedules an end-of-frame unload, which OnEnable
 * cancels by restoring Loaded.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public partial class SpriteStreamer : MonoBehaviour, IOnDemandDisplayStatus
{
    /// <summary>
    /// Loaded is set when the load starts, not when it finishes; isReadyToDisplay covers that gap.
    /// </summary>
    private enum LoadingState
    {
        Unloaded,
        Loading,
        Loaded,
        Unloading
    }

    [SerializeField]
    private OnDemandSprite sprite;

    private LoadingState loadingState;

    private Image image;

    public OnDemandSprite Sprite
    {
        get
        {
            return this.sprite;
        }
        set
        {
            if (sprite != value)
            {
                // Only a previous sprite already marked Loaded is released; one still in Loading
                // was never loaded by Update.
                if (this.sprite != null && this.loadingState == LoadingState.Loaded)
                {
                    if (!this.sprite.IsNull)
                    {
                        this.sprite.Unload(true);
                    }
                }
            }
            // Runs even when the same sprite is assigned, so the next Update loads it again.
            this.loadingState = LoadingState.Loading;
            sprite = value;
        }
    }
    private void Awake()
    {
        this.image = GetComponent<Image>();
    }

    public bool isReadyToDisplay
    {
        get
        {
            // True only once the loaded reference is actually on the Image, which for a deferred
            // load happens after Loaded is set.
            if (this.loadingState == LoadingState.Loaded && Sprite.GetReference() != null && this.image && this.image.sprite == Sprite.GetReference())
            {
                return true;
            }
            return false;
        }
    }

    private void OnEnable()
    {
        if (this.loadingState == LoadingState.Unloaded)
        {
            this.loadingState = LoadingState.Loading;
        }
        else if (this.loadingState == LoadingState.Unloading)
        {
            // A pending UnloadSpriteNextFrame then sees the state is not Unloading and skips the
            // unload.
            this.loadingState = LoadingState.Loaded;
        }
    }

    private void OnDisable()
    {
        if (this.loadingState == LoadingState.Loading)
        {
            // Update never started this load, so there is nothing to release.
            this.loadingState = LoadingState.Unloaded;
        }
        else if (this.loadingState == LoadingState.Loaded)
        {
            this.loadingState = LoadingState.Unloading;
            // Without a Session the state stays Unloading until OnEnable or OnDestroy.
            if (Singleton<Session>.Instance != null)
            {
                Singleton<Session>.Instance.StartCoroutine(this.UnloadSpriteNextFrame());
            }
        }
    }

    private void OnDestroy()
    {
        if (this.Sprite != null)
        {
            if (this.loadingState == LoadingState.Loaded || this.loadingState == LoadingState.Unloading)
            {
                // Unloading still holds a loaded sprite whose deferred unload has not run.
                this.Sprite.Unload(true);
            }
            this.loadingState = LoadingState.Unloaded;
        }
    }

    private IEnumerator UnloadSpriteNextFrame()
    {
        // Waiting to end of frame lets a disable and re-enable in the same frame keep the sprite.
        yield return new WaitForEndOfFrame();

        if (this.Sprite != null)
        {
            if (this.loadingState == LoadingState.Unloading)
            {
                this.Sprite.Unload(true);
                this.loadingState = LoadingState.Unloaded;
            }
        }
    }

    private IEnumerator LoadAndSetSprite(IEnumerator load_coroutine)
    {
        yield return load_coroutine;
        if (this.Sprite.GetReference() != null)
        {
            // Unity's overloaded equality treats a destroyed component as null, so the image is
            // not touched once this is gone.
            if ((Object) this != (Object) (null))
            {
                if ((Object)this.image == (Object) (null))
                {
                    this.image = this.GetComponent<Image>();
                }
                if ((Object)this.image != (Object)null)
                {
                    this.image.sprite = this.Sprite.GetReference();
                }
            }
        }
    }

    private void Update()
    {
        if (Sprite != null)
        {
            if (loadingState == LoadingState.Loading)
            {
                IEnumerator load_coroutine = Sprite.Load(Singleton<Session>.Instance);
                // An available reference is shown at once; otherwise LoadAndSetSprite assigns it
                // after the load finishes.
                if (Sprite.GetReference() != null)
                {
                    Singleton<Session>.Instance.StartCoroutine(load_coroutine);
                    if ((Object)this.image == (Object) (null))
                    {
                        this.image = GetComponent<Image>();
                    }
                    if ((Object)this.image != (Object)null)
                    {
                        this.image.sprite = Sprite.GetReference();
                    }

                }
                else
                {
                    Singleton<Session>.Instance.StartCoroutine(LoadAndSetSprite(load_coroutine));
                }
                loadingState = LoadingState.Loaded;
            }
        }
    }
}
