/*
 * Renders the current boss, or a rotating minion, through a dedicated camera whose pixel rect is
 * fitted to a UI RectTransform. Callers raise and lower refCount, and the camera and model are
 * shown while the count is positive and BossLairUI allows the visual. Loading is asynchronous:
 * ActivateBossDisplay starts a coroutine on the boss, isLoading blocks a second load, and
 * OnPerformerLoaded parents the result and places the camera. Update refits the rect on resize and
 * advances the minion every three unscaled seconds. A persistence reload from BossLairManager
 * swaps the model.
 */
using UnityEngine;
using TMPro;

public class BossLairBossVisualManager : Singleton<BossLairBossVisualManager>
{
	const float MINION_CYCLE_TIME = 3.0f;

	const float LONGSHOT_DISTANCE_MULTIPLIER = 3.15f;

    [SerializeField]
    private Camera bossVisualCamera;

    [SerializeField]
    private Transform rootTransform;

    [SerializeField]
    private GameObject overlayCanvas;

    [SerializeField]
    private TextMeshProUGUI minionName;

    [SerializeField]
    private GameObject minionNameBackground;

    [SerializeField]
    private Camera uiCam;

    private Performer performerInstance;
    RectTransform lastTransformUsed;

    private int refCount;
    private int supressCount;
    private bool isLoading;
    private bool doHeadshot;

    private float initialHeadheight;
    private int lastScreenWidth;
    private int lastScreenHeight;

    private bool doShowBoss = false;

    private int minionIndex = 0;

    private float minionCycleTime;

    protected override bool Persistent { get { return false; } }

    protected override void Awake()
    {
        base.Awake();

        PerformerAnims.InitHashes();
        if (BossLairManager.Instance != null)
        {
            BossLairManager.OnPersistanceLoaded += this.Reload;
        }
        // doShowBoss starts false, so this call takes effect: it hides the minion name widgets and
        // makes the boss the default model.
        this.SetModelToShow(true);
    }

    protected override void OnDestroy()
    {
        if (BossLairManager.Instance != null)
        {
            BossLairManager.OnPersistanceLoaded -= this.Reload;
        }

        base.OnDestroy();
    }

    private void Update()
    {
        // The initial zero sizes make the first frame refit too, and a null lastTransformUsed only
        // skips the pixelRect update.
        if (lastScreenWidth != Screen.width || lastScreenHeight != Screen.height)
        {
            SetCameraRect(lastTransformUsed, doHeadshot);
        }

        bool canShowBossVisual = BossLairUI.Instance.CanShowBossVisual;
        // The UI can hide the visual here without touching refCount, and the visual comes back
        // once it is allowed while references remain.
        if (!canShowBossVisual && bossVisualCamera.gameObject.activeInHierarchy)
        {
            this.SetCameraActive(false);
        }
        else if (canShowBossVisual && refCount > 0 && !bossVisualCamera.gameObject.activeInHierarchy)
        {
            this.SetCameraActive(true);
        }

        minionCycleTime -= Time.unscaledDeltaTime;
        if(minionCycleTime <= 0.0f)
		{
            minionCycleTime = MINION_CYCLE_TIME;
            ++minionIndex;

            // Only minions cycle. A Reload that lands while a previous load is still running
            // destroys nothing new and loads nothing.
            if(!doShowBoss && refCount > 0)
			{
                Reload();
			}
        }
    }

	public void IncrementRefCount()
	{
		++this.refCount;
		// refCount alone decides the state here, but Update still turns the camera off next frame
		// if BossLairUI disallows it.
		this.SetCameraActive(this.refCount > 0);
	}

	public void DecrementRefCount()
	{
		--this.refCount;
		this.SetCameraActive(this.refCount > 0);
	}

	public void SetCameraRect(RectTransform transform, bool doHeadshot = false)
	{
		this.doHeadshot = doHeadshot;
        lastTransformUsed = transform;
		// A null transform keeps the previous pixelRect but still records the screen size,
		// repositions the camera and toggles the overlay, which is hidden for headshots.
		if (transform != null)
		{
			this.bossVisualCamera.pixelRect = this.RectTransformToScreenSpace(transform);
		}

		lastScreenHeight = Screen.height;
		lastScreenWidth = Screen.width;

        SetCamerPosition();

        if(overlayCanvas != null)
        {
            overlayCanvas.SetActive(!doHeadshot);
        }
    }

	public void SetModelToShow(bool doShowBoss)
	{
        if(this.doShowBoss == doShowBoss)
		{
            return;
		}

		this.doShowBoss = doShowBoss;

        minionName.gameObject.SetActive(!doShowBoss);
        minionNameBackground.gameObject.SetActive(!doShowBoss);

		// With no references nothing is loaded now, and the new choice applies on the next
		// activation.
		if (this.refCount > 0)
		{
			this.Reload();
		}
    }

    private void Reload()
    {
        // The loaded object's parent is destroyed if there is one, otherwise the performer itself.
        // The field is cleared so ActivateBossDisplay does not return early.
        if (this.performerInstance != null)
        {
            if (this.performerInstance.transform.parent != null)
            {
                Destroy(this.performerInstance.transform.parent.gameObject);
            }
            else
            {
                Destroy(this.performerInstance.gameObject);
            }
            this.performerInstance = null;
        }

        this.ActivateBossDisplay();
    }

    private void SetCameraActive(bool isActive)
	{
		if (isActive == this.bossVisualCamera.gameObject.activeInHierarchy)
		{
			return;
		}

        // The display is requested before the camera is enabled, and the model may arrive frames
        // later through OnPerformerLoaded.
        if (isActive && !this.bossVisualCamera.gameObject.activeInHierarchy)
        {
            this.ActivateBossDisplay();
            this.bossVisualCamera.gameObject.SetActive(true);
        }
        else if (!isActive && this.bossVisualCamera.gameObject.activeInHierarchy)
        {
            this.bossVisualCamera.gameObject.SetActive(false);
            this.DeactivateBossDisplay();
        }
	}

	private void ActivateBossDisplay()
	{
		// Only one performer or one pending load is allowed at a time, and isLoading is cleared
		// only by OnPerformerLoaded.
		if (this.performerInstance != null || this.isLoading)
		{
			return;
		}

		Boss boss = BossLairManager.Instance.GetCurrentBoss();
		BossEvent bossEvent = BossLairManager.Instance.CurrBossEvent;
		if (boss == null || bossEvent == null)
		{
			return;
		}

		this.isLoading = true;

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

    private void OnPerformerLoaded(GameObject performerGO)
    {
        // Cleared before the null check so a failed load does not block later ones.
        this.isLoading = false;

        if (performerGO == null)
        {
            return;
        }

        this.performerInstance = performerGO.GetComponentInChildren<Performer>(true);
        performerGO.transform.parent = this.rootTransform;
        performerGO.transform.localPosition = Vector3.zero;
        performerGO.transform.localRotation = Quaternion.identity;
        performerGO.transform.localScale = Vector3.one;

        // The head height is captured with the model at rest under rootTransform, for minion
        // camera framing.
        this.initialHeadheight = this.performerInstance.GetAttachment(AttachmentPoint.Head).position.y;
        SetCamerPosition();

        if (doShowBoss && BossLairManager.Instance.HasCompletedBossEvent)
        {
            Animator animator = this.performerInstance.GetComponent<Animator>();

            AnimatorStateInfo statInfo = animator.GetCurrentAnimatorStateInfo(this.performerInstance.PerformerHitReactLayer);

            // Starts the death clip at normalized time 0.99 on the hit react layer, so a defeated
            // boss appears in its near-final death pose.
            animator.Play(PerformerAnims.HASH_PARAM_DEATH, this.performerInstance.PerformerHitReactLayer, 0.99f);
        }

    }

    private void DeactivateBossDisplay()
    {
    }

    void SetCamerPosition()
	{
        if(performerInstance == null)
		{
            return;
		}

        Boss boss = BossLairManager.Instance.GetCurrentBoss();
        Vector3 camPosition = Vector3.zero;

        if(!doShowBoss)
		{
            // Minion framing scales with height. A head at 2.0 over a root at 0 gives y 1.2 and z
            // = max(3.1, 3.78) = 3.78, while a head at 1.0 gives y 0.6 and z clamps to 3.1.
            camPosition.y = (initialHeadheight - rootTransform.position.y) * 0.6f;
            camPosition.z = Mathf.Max(3.1f, camPosition.y * LONGSHOT_DISTANCE_MULTIPLIER);
            camPosition.x = 0.0f;
        }
        else if(BossLairManager.Instance.HasCompletedBossEvent)
		{
            camPosition = boss.bossDeadshotCamPos;
        }
        else if (doHeadshot)
        {
            camPosition = boss.bossHeadshotCamPos;
        }
        else
        {
            camPosition = boss.bossLongshotCamPos;
        }

        bossVisualCamera.transform.localPosition = camPosition;
    }

    private Rect RectTransformToScreenSpace(RectTransform transform)
    {
        // Get the corners relative to screen, then screen relative to canvas
        var corners = new Vector3[4];
        transform.GetWorldCorners(corners);
        Canvas canvas = GetRootCanvas(transform);

        // Screen.height divided by the orthographic view height gives pixels per world unit, so
        // size 5 at 1080 pixels high yields 108.
        float unitsPerPixel = 1.0f / (uiCam.orthographicSize * 2) * Screen.height;

        float minX = int.MaxValue;
        float maxX = int.MinValue;
        float minY = int.MaxValue;
        float maxY = int.MinValue;
        for (var i = 0; i < corners.Length; i++)
        {
            corners[i] -= canvas.transform.position;
            minX = Mathf.Min(minX, corners[i].x);
            maxX = Mathf.Max(maxX, corners[i].x);
            minY = Mathf.Min(minY, corners[i].y);
            maxY = Mathf.Max(maxY, corners[i].y);
        }

        Rect result = new Rect(minX * unitsPerPixel,
            minY * unitsPerPixel,
            (maxX - minX) * unitsPerPixel,
            (maxY - minY) * unitsPerPixel);

        // Shifting by half the screen turns canvas-centred offsets into bottom-left pixel
        // coordinates. An offset of -2 units at 108 per unit on a 1920-wide screen lands at x 744.
        result.x += Screen.width * 0.5f;
        result.y += Screen.height * 0.5f;

        return result;
    }

    private Canvas GetRootCanvas(Transform trans)
    {
        Canvas canvasComp = null;

        // Recursing first means the outermost Canvas along the RectTransform chain wins over
        // nearer ones.
        if (trans.parent != null && trans.parent is RectTransform)
        {
            canvasComp = this.GetRootCanvas(trans.parent);
        }

        if (canvasComp == null)
        {
            canvasComp = trans.gameObject.GetComponent<Canvas>();
        }

        return canvasComp;
    }
}
