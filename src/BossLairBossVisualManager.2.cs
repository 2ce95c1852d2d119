/*
 * Renders the current boss or one of its minions through a dedicated camera whose pixel rect is
 * fitted to a UI RectTransform. Panels add and release references, and the camera runs only while
 * the count is positive and BossLairUI allows the visual. Models load through coroutines on the
 * boss object. isLoading prevents overlapping loads, and Reload destroys the current model before
 * loading again. In minion mode the shown minion changes every 3 seconds, and the camera offset
 * comes from per-boss positions or from the loaded model's head height.
 */
using UnityEngine;

public partial class BossLairBossVisualManager : Singleton<BossLairBossVisualManager>
{
	public BossLairBossVisualManager()
	{
	}

	protected override bool Persistent
	{
		get
		{
			return false;
		}
	}

	protected override void Awake()
    {
        base.Awake();

		PerformerAnims.InitHashes();

		if (Singleton<BossLairManager>.Instance != null)
        {
            // The subscription is made only when the manager exists, and OnDestroy removes it
            // under the same check. Reloading on persistence load keeps the model in step with the
            // restored state.
            BossLairManager.OnPersistanceLoaded += Reload;
        }

        // This enters boss mode and hides the minion name labels, unless boss mode is already set.
        // With no references yet, nothing loads here.
        SetModelToShow(true);
	}

	protected override void OnDestroy()
    {
        if (Singleton<BossLairManager>.Instance != null)
        {
            BossLairManager.OnPersistanceLoaded -= Reload;
        }

        base.OnDestroy();
    }

	void Update()
    {
        // The pixel rect is in screen pixels, so it is recomputed from the last RectTransform
        // whenever the screen size changes.
        if(lastScreenWidth != Screen.width || lastScreenHeight != Screen.height)
        {
            SetCameraRect(lastTransformUsed, doHeadshot);
        }

        // The camera is hidden whenever BossLairUI forbids the visual. It comes back only while
        // some panel still holds a reference.
        bool visible = Singleton<BossLairUI>.Instance.CanShowBossVisual;
        if (!visible && bossVisualCamera.gameObject.activeInHierarchy)
        {
            SetCameraActive(false);
        }
        else if(visible && refCount > 0 && !bossVisualCamera.gameObject.activeInHierarchy)
        {
            SetCameraActive(true);
        }

        // Unscaled time keeps the cycle running while the game is paused. Every 3 seconds
        // minionIndex advances, and in minion mode with a reference the next minion is loaded.
        minionCycleTime -= Time.unscaledDeltaTime;
        if(minionCycleTime <= 0)
        {
            minionCycleTime = 3f;
            minionIndex += 1;

            if(!doShowBoss && refCount > 0)
            {
                Reload();
            }
        }
    }

    public void IncrementRefCount()
    {
        ++refCount;
        // Only the transitions between zero and positive counts change anything, because
        // SetCameraActive acts only when the camera state differs.
        SetCameraActive(refCount > 0);
    }

    public void DecrementRefCount()
    {
        --refCount;
        SetCameraActive(refCount > 0);
    }

    public void SetCameraRect(RectTransform transform, bool doHeadshot = false)
    {
        // The flag and transform are stored so Update can reapply them after a resize. A null
        // transform keeps the previous pixel rect.
        this.doHeadshot = doHeadshot;
        lastTransformUsed = transform;

        if (transform != null)
        {
            bossVisualCamera.pixelRect = RectTransformToScreenSpace(transform);
        }

        lastScreenHeight = Screen.height;
        lastScreenWidth = Screen.width;

        SetCamerPosition();

        if (overlayCanvas != null)
        {
            overlayCanvas.SetActive(!doHeadshot);
        }
    }

    public void SetModelToShow(bool doShowBoss)
    {
        // Setting the same mode again does nothing, which avoids needless reloads. The minion name
        // labels show only in minion mode.
        if(this.doShowBoss == doShowBoss)
        {
            return;
        }

        this.doShowBoss = doShowBoss;

        minionName.gameObject.SetActive(!doShowBoss);
        minionNameBackground.gameObject.SetActive(!doShowBoss);

        // only load if we have a ref, otherwise we'll load when the ref count is incremented
        if (refCount > 0)
        {
            Reload();
        }
    }

    void Reload()
    {
        if (performerInstance != null)
        {
            // When the performer has a parent, that parent object is destroyed; otherwise the
            // performer's own object is.
            if (performerInstance.transform.parent != null)
            {
                Destroy(performerInstance.transform.parent.gameObject);
            }
            else
            {
                Destroy(performerInstance.gameObject);
            }

            performerInstance = null;
        }

        ActivateBossDisplay();
    }

    void SetCameraActive(bool isActive)
    {
        // The model load starts before the camera is enabled.
        if(isActive && !bossVisualCamera.gameObject.activeInHierarchy)
        {
            ActivateBossDisplay();
            bossVisualCamera.gameObject.SetActive(true);
        }
        else if(!isActive && bossVisualCamera.gameObject.activeInHierarchy)
        {
            bossVisualCamera.gameObject.SetActive(false);
            DeactivateBossDisplay();
        }
    }

    void ActivateBossDisplay()
    {
        // Only one model is kept at a time. A load already in progress blocks a second one, and
        // its result is what appears.
        if(performerInstance != null || isLoading)
        {
            return;
        }

        var boss = Singleton<BossLairManager>.Instance.GetCurrentBoss();
        var bossEvent = Singleton<BossLairManager>.Instance.CurrBossEvent;

        if (boss == null || bossEvent == null)
        {
            return;
        }

        // This is set before the coroutine starts and cleared in OnPerformerLoaded, even for a
        // null result, so a later call can retry.
        isLoading = true;

        if (doShowBoss)
        {
            StartCoroutine(boss.GetBossPerformer(bossEvent.bossElement, OnPerformerLoaded));
        }
        else
        {
            minionName.text = boss.GetMinionTitle(minionIndex);
            StartCoroutine(boss.GetMinionPerformer(minionIndex, OnPerformerLoaded));
        }
    }

    void OnPerformerLoaded(GameObject performerGO)
    {
        isLoading = false;
        if (performerGO == null)
        {
            return;
        }

        // Inactive children are searched too. The loaded object is then placed at the local origin
        // of rootTransform.
        performerInstance = performerGO.GetComponentInChildren<Performer>(true);
        performerGO.transform.parent = rootTransform;
        performerGO.transform.localPosition = Vector3.zero;
        performerGO.transform.localRotation = Quaternion.identity;
        performerGO.transform.localScale = Vector3.one;

        // get initial head height
        initialHeadheight = performerInstance.GetAttachment(AttachmentPoint.Head).position.y;

        SetCamerPosition();

        // handle death
        if (doShowBoss && Singleton<BossLairManager>.Instance.HasCompletedBossEvent)
        {
            var anim = performerInstance.GetComponent<Animator>();
            var layerInfo = anim.GetCurrentAnimatorStateInfo(performerInstance.PerformerHitReactLayer);

            // A defeated boss is shown posed at the end of its death animation by playing it at
            // normalised time 0.99 on the hit-react layer.
            anim.Play(PerformerAnims.HASH_PARAM_DEATH, performerInstance.PerformerHitReactLayer, 0.99f);
        }
    }

    void DeactivateBossDisplay()
    {
    }

    void SetCamerPosition()
    {
        if(performerInstance == null)
        {
            return;
        }

        var boss = Singleton<BossLairManager>.Instance.GetCurrentBoss();

        Vector3 pos = Vector3.zero;
        if(!doShowBoss)
        {
            // Minions are framed at 60% of the head height, with a distance of at least 3.1. For
            // example, a head 2 units above the root gives y 1.2 and z = max(3.1, 1.2 ×
            // LONGSHOT_DISTANCE_MULTIPLIER).
            pos.y = (initialHeadheight - rootTransform.position.y) * 0.6f;
            pos.z = Mathf.Max(3.1f, pos.y * LONGSHOT_DISTANCE_MULTIPLIER);
            pos.x = 0;
        }
        else if(Singleton<BossLairManager>.Instance.HasCompletedBossEvent)
        {
            // For the boss, the dead pose position takes priority, then the headshot position,
            // then the longshot position.
            pos = boss.bossDeadshotCamPos;
        }
        else if(doHeadshot)
        {
            pos = boss.bossHeadshotCamPos;
        }
        else
        {
            pos = boss.bossLongshotCamPos;
        }

        bossVisualCamera.transform.localPosition = pos; 
    }

    Rect RectTransformToScreenSpace(RectTransform transform)
    {
        Vector3[] worldCorners = new Vector3[4];
        transform.GetWorldCorners(worldCorners);

        var rootCanvas = GetRootCanvas(transform);
        // The orthographic size is half the UI camera's view height, so this gives pixels per
        // world unit. For example, size 5 at a height of 1080 gives 108.
        float scale = 1f / (uiCam.orthographicSize * 2f) * Screen.height;

        // The extremes are seeded with integer limits so the first corner replaces them.
        float left = int.MaxValue;
        float right = int.MinValue;
        float bottom = int.MaxValue;
        float top = int.MinValue;

        for (int i = 0; i < worldCorners.Length; ++i)
        {
            // Corners are taken relative to the root canvas position, and the rect is later offset
            // by half the screen.
            worldCorners[i] -= rootCanvas.transform.position;

            left = Mathf.Min(left, worldCorners[i].x);
            right = Mathf.Max(right, worldCorners[i].x);
            bottom = Mathf.Min(bottom, worldCorners[i].y);
            top = Mathf.Max(top, worldCorners[i].y);
        }

        // translate to screen center
        Rect rect = new Rect(left * scale, bottom * scale, (right - left) * scale, (top - bottom) * scale);
        // This moves the origin from the screen centre to the bottom-left corner that pixelRect
        // uses.
        rect.x += Screen.width * 0.5f;
        rect.y += Screen.height * 0.5f;
        return rect;
    }

    Canvas GetRootCanvas(Transform trans)
    {
        Canvas parent = null;
        // The recursion climbs while parents are RectTransforms and returns the topmost Canvas
        // found. When none is found above, it falls back to this object's Canvas, which can be
        // null.
        if (trans.parent != null && trans.parent as RectTransform)
        {
            parent = GetRootCanvas(trans.parent);
        }

        if (parent == null)
        {
            parent = trans.gameObject.GetComponent<Canvas>();
        }

        return parent;
    }
}
