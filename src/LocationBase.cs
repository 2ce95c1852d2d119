/*
 * Shared behaviour for clickable world-map locations: subclasses supply the name tag, lock state
 * and zoom actions, while this base greys out locked locations and restores them on unlock. Awake
 * reads the lock state and, if not unlocked, disables effects and swaps mesh materials, recording
 * what it changed in two collections. Update polls the lock state and schedules
 * UpdateLockAppearance, which undoes that work through SetUnlocked. Mouse release passes input
 * gates before calling OnClick, and the animator helpers keep particles and paths in step with
 * show and hide states.
 */
using UnityEngine;
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine.UI;
using TMPro;
using UnityEngine.EventSystems;
using AdvancedInspector;
	
public abstract partial class LocationBase : MonoBehaviour 
{	
	public enum ELockState
	{
		Unlocked,
		Locked,
		// Available, but held back by an onboarding step.
		OnboardingLocked
	}

	// Where the alert badge is placed over the location.
	public GameObject AlertPosition;

	protected GameObject AlertUI;
	protected GameObject _UI;
	/// <summary>
	/// Lock state last applied to the visuals; Update and UpdateLockAppearance compare it with
	/// GetLockState to detect a change.
	/// </summary>
	protected ELockState LockState;
	protected Animator Animator { get; private set; }

	// What SetLocked turned off and the materials it replaced, for SetUnlocked to restore.
	private List<GameObject> LockedGameObjects;
	/// <summary>
	/// Each renderer's original material list, taken before SetLocked put tinted copies in its
	/// place.
	/// </summary>
	private Dictionary<MeshRenderer, List<Material>> CachedMaterials;

	/// <summary>
	/// The localisation key of the location's name.
	/// </summary>
	protected abstract string GetTextTag();

	protected abstract ELockState GetLockState();

	public abstract void OnClick(bool zoom_in = true);

	public abstract void ZoomIn();

	public abstract void ZoomOut(bool force_in = false);

	public virtual void Awake()
	{
		// Searches this object and its parents, so the map animator that scales the location also
		// drives the label scaling in Update.
		Animator = GetComponentInParent<Animator>();

		LockedGameObjects = new List<GameObject>();
		CachedMaterials = new Dictionary<MeshRenderer, List<Material>>();
		LockState = GetLockState();
		
		// Locked and OnboardingLocked both go through SetLocked, which handles their difference
		// itself.
		if(LockState != ELockState.Unlocked)
		{
			SetLocked(gameObject, ref LockedGameObjects, ref CachedMaterials);
		}
	}
	
	public GameObject UI
	{
		set
		{
			// Setting the label also styles it: it is moved onto the LocationCanvas sibling,
			// named, and made full colour or greyscale with its Lock images matching LockState.
			_UI = value;

			// Location canvas is a sibling of location object, but has the same parent
			foreach(Transform t in transform.parent)
			{
				if(t.gameObject.name == "LocationCanvas")
				{
					Vector3 pos = t.position;
					_UI.transform.position = pos;
				}
			}

			CampaignMapLocationLabel campaign_label = _UI.GetComponent<CampaignMapLocationLabel>();
			// Labels with a CampaignMapLocationLabel get only Init; the text, desaturation and
			// Lock-image handling below is for other labels.
			if(campaign_label)
			{
				campaign_label.Init(GetTextTag().Localise(), LockState == ELockState.Unlocked);
			}
			else
			{
				TextMeshProUGUI t = _UI.GetComponentInChildren<TextMeshProUGUI>();
				
				if(t)
				{
					t.text = GetTextTag().Localise();
				}

				TextTag text_tag = _UI.GetComponentInChildren<TextTag>();
				if(text_tag)
				{
					text_tag.Tag = GetTextTag();
				}

				// Desaturation 0 is full colour and 1 is fully grey.
				if(LockState == ELockState.Unlocked)
				{
					UIDesaturate d = _UI.GetComponent<UIDesaturate>();
					if(d)
					{
						d.SetDesaturation(0);
					}
					else
					{
						d = _UI.AddComponent<UIDesaturate>();
						d.SetDesaturation(0);
					}

					Image[] locked_images = _UI.GetComponentsInChildren<Image>(true);
					foreach(Image img in locked_images)
					{
						if(img.gameObject.name == "Lock")
						{
							img.gameObject.SetActive(false);
						}
					}
				}
				else
				{
					UIDesaturate d = _UI.GetComponent<UIDesaturate>();
					if(d)
					{
						d.SetDesaturation(1);
					}
					else
					{
						d = _UI.AddComponent<UIDesaturate>();
						d.SetDesaturation(1);
					}

					Image[] locked_images = _UI.GetComponentsInChildren<Image>(true);
					foreach(Image img in locked_images)
					{
						if(img.gameObject.name == "Lock")
						{
							img.gameObject.SetActive(true);
						}
					}
				}
			}
		}
		get 
		{
			return _UI; 
		}
	}

	public void CreateLocationAlert(Canvas canvas, GameObject prefab)
	{
		// Without an AlertPosition no alert is made; the parent change keeps world position before
		// the alert is moved over AlertPosition.
		if(AlertPosition)
		{
            AlertUI = Instantiate(prefab);
			AlertUI.transform.SetParent(canvas.transform, true);
			AlertUI.transform.position = AlertPosition.transform.position;
		}
	}
	[Inspect]
	public void UpdateLockAppearance()
	{
		// Only a change to Unlocked alters the visuals; a change to Locked or OnboardingLocked
		// after Awake only records the state.
		if(LockState != GetLockState())
		{
			LockState = GetLockState();
			if(LockState == ELockState.Unlocked)
			{
				SetUnlocked(gameObject, ref LockedGameObjects, ref CachedMaterials);
			}
		}
	}
	
	/// <summary>
	/// Reverses SetLocked: reactivates what it disabled, puts back cached materials and clears both
	/// collections so a later lock starts empty.
	/// </summary>
	protected void SetUnlocked(GameObject location_object, ref List<GameObject> locked_objects, ref Dictionary<MeshRenderer, List<Material>> cached_materials)
	{
		foreach(GameObject go in locked_objects)
		{
			go.SetActive(true);
		}

		if(_UI)
		{
			UIDesaturate d = _UI.GetComponent<UIDesaturate>();
			if(d)
			{
				d.SetDesaturation(0);
			}

			CampaignMapLocationLabel campaign_label = _UI.GetComponent<CampaignMapLocationLabel>();
			DungeonSequenceLocation dungeon_location = this as DungeonSequenceLocation;
			// Dungeon sequence labels are unlocked through the label and show stars awarded out of
			// possible, hidden when stepClose is set; other labels just hide their Lock images.
			if(campaign_label && dungeon_location)
			{
				campaign_label.SetLocked(false);
				if(DungeonManager.Instance && dungeon_location.dungeonSequence)
				{
					int num_stars_possible = 0;
					int num_stars_awarded = DungeonManager.Instance.GetDungeonSequenceStars(dungeon_location.dungeonSequence, out num_stars_possible);
					campaign_label.SetStars(num_stars_awarded, num_stars_possible);

					if(dungeon_location.dungeonSequence.stepClose)
					{
						campaign_label.HideStars();
					}
				}
			}
			else
			{
				Image[] locked_images = _UI.GetComponentsInChildren<Image>(true);
				foreach(Image img in locked_images)
				{
					if(img.gameObject.name == "Lock")
					{
						img.gameObject.SetActive(false);
					}
				}
			}

		}
		
		foreach(MeshRenderer r in cached_materials.Keys)
		{
			r.materials = cached_materials[r].ToArray();
		}
		
		locked_objects.Clear();
		cached_materials.Clear();
	}
	
	/// <summary>
	/// Every object it deactivates and every original material list go into the ref collections for
	/// SetUnlocked. OnboardingLocked only disables particles and greys the UI, leaving meshes,
	/// animators and lights alone.
	/// </summary>
	protected void SetLocked(GameObject location_object, ref List<GameObject> locked_objects, ref Dictionary<MeshRenderer, List<Material>> cached_materials)
	{
		// Disable Particles
		ParticleSystem[] particles = location_object.GetComponentsInChildren<ParticleSystem>();
		foreach(ParticleSystem p in particles)
		{
			locked_objects.Add(p.gameObject);
			p.gameObject.SetActive(false);
		}
		
		// Replace materials (for 3D Meshes)
		Color location_locked_color = new Color(0.75f, 0.75f, 0.75f, 1f);
		if(LockState != ELockState.OnboardingLocked)
		{
			MeshRenderer[] renderers = location_object.GetComponentsInChildren<MeshRenderer>(true);
			foreach(MeshRenderer m in renderers)
			{
				// Renderers whose upper-cased name contains SHADOW or MAP_PATH keep their
				// materials.
				if(!m.name.ToUpper().Contains("SHADOW") && !m.name.ToUpper().Contains("MAP_PATH"))
				{
					// Instanciate materials (so they're not shared) and replace them
					Material[] mats = m.materials;
					cached_materials.Add(m, mats.ToList());
					for(int i = 0; i < mats.Length; ++i)
					{
						// Each material is cloned before its shader and colour change, so the
						// cached originals remain unchanged for restoring.
						Material mat = Instantiate(mats[i]);
						mat.shader = Globals.DiffuseDesaturationMaterial.shader;
						mat.SetColor("_Color", location_locked_color);
						mats[i] = mat;
					}

					m.materials = mats;
				}
			}

			// Disable additional animators and lights
			Animator[] animators = location_object.GetComponentsInChildren<Animator>();
			foreach(Animator an in animators)
			{
				locked_objects.Add(an.gameObject);
				an.gameObject.SetActive(false);
			}
			Light[] lights = location_object.GetComponentsInChildren<Light>();
			foreach(Light l in lights)
			{
				locked_objects.Add(l.gameObject);
				l.gameObject.SetActive(false);
			}
		}
		
		// UI
		if(_UI)
		{
			UIDesaturate a = _UI.AddComponent<UIDesaturate>();
			a.DesaturatedTint = location_locked_color;
			a.SetDesaturation(1);
			Image[] locked_images = _UI.GetComponentsInChildren<Image>(true);
			foreach(Image img in locked_images)
			{
				if(img.gameObject.name == "Lock")
				{
					img.gameObject.SetActive(true);
				}
			}
		}
		return;
	}
	
	/// <summary>
	/// Tints the location's renderers with the same SHADOW and MAP_PATH exclusions as SetLocked;
	/// used as a press highlight.
	/// </summary>
	private void SetColor(Color c)
	{
		MeshRenderer[] renderers = gameObject.GetComponentsInChildren<MeshRenderer>(true);
		foreach(MeshRenderer a in renderers)
		{
			if(!a.name.ToUpper().Contains("SHADOW") && !a.name.ToUpper().Contains("MAP_PATH"))
			{
				for(int i = 0; i < a.materials.Length; ++i)
				{
					a.materials[i].SetColor("_Color", c);
				}
			}
		}
	}
	
	private void OnMouseDown()
	{
		// Only unlocked locations darken on press, so locked ones keep the tint SetLocked gave
		// them.
		if(GetLockState() == ELockState.Unlocked)
		{
			SetColor(new Color(0.75f, 0.75f, 0.75f, 1f));	
		}
	}
	
	private void OnMouseUp()
	{
		// The highlight resets before the checks below, so it clears even when the click is then
		// blocked.
		if(GetLockState() == ELockState.Unlocked)
		{
			SetColor(Color.white);	
		}

		// Block out touch raycast from world map
		if(EventSystem.current)
		{
			// A touch over UI, an unfinished InteractWithMap onboarding step, or a zoom or
			// selection block stops here; otherwise a button sound plays and OnClick runs with
			// zoom_in true.
			if(EventSystem.current != null && Input.touchCount > 0 && TouchCamera.IsTouchOverGUI(0))
			{
				return;
			}
			
			// Only let users interact with maps once they have completed a certain action
			if(!Onboarding.OnboardingManager.Instance.HasCompleted("InteractWithMap"))
			{
				return;
			}

			// If we're currently zooming, don't perform this interaction
			if(WorldMap.Instance && WorldMap.Instance.TouchCamera)
			{
				if(WorldMap.Instance.TouchCamera.Zooming || WorldMap.Instance.TouchCamera.PreventSelection)
				{
					return;
				}
			}
			
			SoundManager.Instance.PlaySound(SoundManager.ESound.BUTTON_GENERIC);
			OnClick();
		}
	}
	
	protected void ZoomIn(string cam_override)
	{
		// The zoom helpers do nothing without a TouchCamera; otherwise they fire the parent
		// animator's Select or Unselect trigger and apply the named camera override with this
		// location as target.
		if(WorldMap.Instance.TouchCamera)
		{
			GetComponentInParent<Animator>().SetTrigger("Select");
			WorldMap.Instance.TouchCamera.ApplyOverride(cam_override, gameObject);
		}
	}
	
	protected void ZoomOut(string cam_override)
	{
		if(WorldMap.Instance.TouchCamera)
		{
			GetComponentInParent<Animator>().SetTrigger("Unselect");
			WorldMap.Instance.TouchCamera.ApplyOverride(cam_override, gameObject);
		}
	}
	
	protected void ZoomOut(string cam_override_out, string cam_override_in)
	{
		if(WorldMap.Instance.TouchCamera)
		{
			GetComponentInParent<Animator>().SetTrigger("Unselect");
			// The in override's position is set before the out override is applied.
			WorldMap.Instance.TouchCamera.SetOverridePosition(cam_override_in, gameObject);
			WorldMap.Instance.TouchCamera.ApplyOverride(cam_override_out, gameObject);
		}
	}

	public bool CanShowUnlock()
	{
		// Unlock visuals wait while ProgressEvents is showing.
		if(ProgressEvents.Instance.IsShowing())
		{
			return false;
		}

		return true;
	}
	
	public virtual void Update()
	{
		// While the state differs and no progress event shows, UpdateLockAppearance is scheduled
		// 0.25 seconds later.
		if(LockState != GetLockState() && CanShowUnlock())
		{
			Invoke("UpdateLockAppearance", 0.25f);
		}

		// Update the size of the UI to compensate for map animation scaling
		if(_UI && Animator)
		{
			// The label takes 0.01 times the animator's x and y scale; an animator scale of 1.2
			// gives 0.012, 0.012, 0.01.
			_UI.transform.localScale = new Vector3(0.01f * Animator.transform.localScale.x, 0.01f * Animator.transform.localScale.y, 0.01f);
		}
		
		if(AlertUI && Animator)
		{
			AlertUI.transform.localScale = new Vector3(0.01f * Animator.transform.localScale.x, 0.01f * Animator.transform.localScale.y, 0.01f);
		}
	}
	
	public virtual void SetAnimState(string state)
	{
		if(Animator)
		{
			// Plays on layer 0; Hidden also stops and clears particles and hides the path of an
			// IPathedLocation, and Showing shows it again.
			Animator.Play(state, 0);
			
			if(state == "Hidden")
			{
				ParticleSystem[] p = Animator.GetComponentsInChildren<ParticleSystem>();
				foreach(ParticleSystem a in p)
				{
					a.Stop();
					a.Clear();
				}

				IPathedLocation location = this as IPathedLocation;
				if(location != null)
				{
					location.HidePath();
				}
			}
			else if(state == "Showing")
			{
				IPathedLocation location = this as IPathedLocation;
				if(location != null)
				{
					location.ShowPath();
				}
			}
		}
	}
	
	public virtual void SetTrigger(string trigger)
	{
		if(Animator)
		{
			// Disappear reaches the animator as the trigger Dissapear, the name Appear resets, so
			// each of the two triggers clears the other's pending value.
			if(trigger == "Disappear")
			{
				Animator.SetTrigger("Dissapear");
			}
			else
			{
				Animator.SetTrigger(trigger);
			}

			if(trigger == "Appear")
			{
				Animator.ResetTrigger("Dissapear");
				ParticleSystem[] p = Animator.GetComponentsInChildren<ParticleSystem>();
				foreach(ParticleSystem a in p)
				{
					a.Play();
				}
			}
			else if (trigger == "Disappear" || trigger == "Disappear")
			{
				Animator.ResetTrigger("Appear");

				ParticleSystem[] p = Animator.GetComponentsInChildren<ParticleSystem>();
				foreach(ParticleSystem a in p)
				{
					a.Stop();
					a.Clear();
				}
				
				IPathedLocation location = this as IPathedLocation;
				if(location != null)
				{
					location.HidePath();
				}
			}
		}
	}
}
