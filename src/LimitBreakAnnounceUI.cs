/*
 * Animates a limit-break banner. Show sets the texts and, only in play mode, activates the object,
 * places the title off to the right and the item off to the left, fades the canvas group in and
 * slides both to x = 0 with iTween. Invoke timers then run DoEffect when the slide ends and Hide
 * after DisplayTime more. Hide slides both out the opposite way, then fades out, and OnComplete
 * deactivates the object; iTween reaches OnUpdateFade and OnComplete by name.
 */
using UnityEngine;
using UnityEngine.UI;

[ExecuteInEditMode]
public partial class LimitBreakAnnounceUI : MonoBehaviour
{

	// Use this for initialization
	void Awake()
	{
		// Because of ExecuteInEditMode this also runs in the editor, so the banner starts
		// invisible there too.
		CG.alpha = 0;
	}
	
	// Update is called once per frame
	void Update()
	{
		
	}

	public void Show(string title, string description)
	{
		Title.text = title;
		ItemDesc.text = description;

		// In edit mode only the texts change; tweens and Invoke timers run only while playing.
		if (Application.isPlaying)
		{ 
			gameObject.SetActive(true);
			CG.alpha = 0;

			var title_rect = this.Title.transform as RectTransform;
			var title_pos = title_rect.localPosition;
			title_pos.x = 0;
			var out_title_pos = title_pos;
			// With a title width of 400 this gives x = 1024 + 200 = 1224, and the slide ends at x
			// = 0 with y and z unchanged.
			title_pos.x = 1024 + title_rect.rect.width / 2;

			title_rect.localPosition = title_pos;

			var item_rect = this.Item.transform as RectTransform;
			var itma_pos = item_rect.localPosition;
			itma_pos.x = 0;
			var out_item_pos = itma_pos;
			// Mirror of the title: a width of 400 starts the item at x = -1224.
			itma_pos.x = -(1024 + item_rect.rect.width / 2);
			item_rect.localPosition = itma_pos;

			// The fade and the slides run together but take FadeTime and SlideTime. Ignoring the
			// time scale keeps the banner moving while the game is paused.
			iTween.ValueTo(this.gameObject, iTween.Hash("from", 0f, "to", 1f, "time", FadeTime, "ignoretimescale", true, "onupdatetarget", this.gameObject, "onupdate", "OnUpdateFade", "delay", 0f));
			iTween.MoveTo(this.Title.gameObject, iTween.Hash("position", out_title_pos, "islocal", true, "time", SlideTime, "ignoretimescale", true, "delay", 0f, "easetype", iTween.EaseType.easeOutCubic));
			iTween.MoveTo(this.Item.gameObject, iTween.Hash("position", out_item_pos, "islocal", true, "time", SlideTime, "ignoretimescale", true, "delay", 0f, "easetype", iTween.EaseType.easeOutCubic));

			// With the defaults, Hide starts 0.5 + 1.5 = 2 seconds after Show, and DoEffect fires
			// at 0.5 seconds.
			this.Invoke("Hide", this.SlideTime + this.DisplayTime);
			this.Invoke("DoEffect", this.SlideTime);
		}
	}

	/// <summary>
	/// Same animation as the other Show, but the title comes from one of two localisation keys,
	/// chosen by hero.
	/// </summary>
	public void Show(bool hero, string desc)
	{
		Title.text = (hero == false) ? "LB_MONSTER_ACTIVATE".Localise() : "LB_HERO_ACTIVATE".Localise();
		ItemDesc.text = desc;

		if (Application.isPlaying)
		{
			gameObject.SetActive(true);
			CG.alpha = 0;

			var title_rect = this.Title.transform as RectTransform;
			var title_pos = title_rect.localPosition;
			title_pos.x = 0;
			var out_title_pos = title_pos;
			title_pos.x = 1024 + title_rect.rect.width / 2;

			title_rect.localPosition = title_pos;

			var item_rect = this.Item.transform as RectTransform;
			var itma_pos = item_rect.localPosition;
			itma_pos.x = 0;
			var out_item_pos = itma_pos;
			itma_pos.x = -(1024 + item_rect.rect.width / 2);
			item_rect.localPosition = itma_pos;

			iTween.ValueTo(this.gameObject, iTween.Hash("from", 0f, "to", 1f, "time", FadeTime, "ignoretimescale", true, "onupdatetarget", this.gameObject, "onupdate", "OnUpdateFade", "delay", 0f));
			iTween.MoveTo(this.Title.gameObject, iTween.Hash("position", out_title_pos, "islocal", true, "time", SlideTime, "ignoretimescale", true, "delay", 0f, "easetype", iTween.EaseType.easeOutCubic));
			iTween.MoveTo(this.Item.gameObject, iTween.Hash("position", out_item_pos, "islocal", true, "time", SlideTime, "ignoretimescale", true, "delay", 0f, "easetype", iTween.EaseType.easeOutCubic));

			this.Invoke("Hide", this.SlideTime + this.DisplayTime);
			this.Invoke("DoEffect", this.SlideTime);
		}
	}

	public void Hide()
	{
		if (Application.isPlaying)
		{
			var title_rect = this.Title.transform as RectTransform;
			var title_pos = title_rect.localPosition;
			title_pos.x = 0;
			var out_pos = title_pos;
			// The end positions are built from x = 0, not from the current position. The title
			// leaves to the left and the item to the right.
			out_pos.x = -(1024 + title_rect.rect.width / 2);

			var item_rect = this.Item.transform as RectTransform;
			var itma_pos = item_rect.localPosition;
			itma_pos.x = 0;
			var in_pos = itma_pos;
			in_pos.x = 1024 + item_rect.rect.width / 2;

			iTween.MoveTo(this.Title.gameObject, iTween.Hash("position", out_pos, "islocal", true, "time", SlideTime, "ignoretimescale", true, "delay", 0f, "easetype", iTween.EaseType.easeInCubic));
			iTween.MoveTo(this.Item.gameObject, iTween.Hash("position", in_pos, "islocal", true, "time", SlideTime, "ignoretimescale", true, "delay", 0f, "easetype", iTween.EaseType.easeInCubic));


			// The fade waits SlideTime so the slide-out finishes first; with the defaults the
			// banner is gone 0.75 seconds after Hide starts.
			iTween.ValueTo(this.gameObject, iTween.Hash("from", 1f, "to", 0f, "time", FadeTime, "ignoretimescale", true, "onupdatetarget", this.gameObject, "onupdate", "OnUpdateFade", "oncmpletetarget", this.gameObject, "oncomplete", "OnComplete", "delay", SlideTime));
		}
	}

	public void DoEffect()
	{
		if (this.EffectPos)
		{

			// Clears effects from earlier shows so repeated banners do not stack them.
			foreach (Transform child in this.EffectPos)
			{
				Destroy(child.gameObject);
			}

			var eff = Instantiate<GameObject>(this.EffectPrefab);
			// Passing false keeps the prefab's own local offset relative to EffectPos.
			eff.transform.SetParent(EffectPos, false);
		}
	}

	void OnUpdateFade(float a)
	{
		// a runs from 0 to 1 on show and from 1 to 0 on hide.
		this.CG.alpha = a;
	}

	void OnComplete()
	{
		this.gameObject.SetActive(false);
	}

	public CanvasGroup CG;

	/// <summary>Slides in from the right and out to the left.</summary>
	public Text Title;

	/// <summary>Slides in from the left and out to the right.</summary>
	public GameObject Item;

	public Text ItemDesc;

	/// <summary>Seconds each fade takes.</summary>
	public float FadeTime = 0.25f;

	/// <summary>Seconds each slide in or out takes.</summary>
	public float SlideTime = 0.5f;

	/// <summary>Seconds the banner stays on screen between sliding in and out.</summary>
	public float DisplayTime = 1.5f;

	/// <summary>Where the effect is spawned once the slide-in ends; without it no effect plays.</summary>
	public Transform EffectPos;

	public GameObject EffectPrefab;
}
