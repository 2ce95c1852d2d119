using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Floating text over a combatant (damage numbers, "Miss", effect names). Each combatant keeps its
/// own log, so floaters that arrive together rise one after another instead of on top of each
/// other.
/// </summary>
public class CombatantLog : MonoBehaviour
{
	/// <summary>Seconds between two floaters of the same combatant.</summary>
	public const float Spacing = 0.35f;

	private const float DefaultFadeIn = 0.15f;
	private const float DefaultHold = 0.8f;
	private const float DefaultFadeOut = 0.4f;

	private class Entry
	{
		public Game.FloatyTextType Type;
		public string Text;
	}

	/// <summary>One floating text: waits, fades in, holds, fades out while rising, then goes.</summary>
	private class Floater : MonoBehaviour
	{
		public float Delay;
		public float FadeIn;
		public float Hold;
		public float FadeOut;
		public float RiseSpeed = 40f;

		private float time;
		private CanvasGroup group;

		private void Awake()
		{
			group = GetComponent<CanvasGroup>();
			if (group == null)
			{
				group = gameObject.AddComponent<CanvasGroup>();
			}
			group.alpha = 0f;
		}

		private void Update()
		{
			time += Time.deltaTime;
			float t = time - Delay;
			if (t < 0f)
			{
				return;
			}

			if (t < FadeIn)
			{
				group.alpha = FadeIn > 0f ? t / FadeIn : 1f;
			}
			else if (t < FadeIn + Hold)
			{
				group.alpha = 1f;
			}
			else if (t < FadeIn + Hold + FadeOut)
			{
				group.alpha = 1f - (t - FadeIn - Hold) / FadeOut;
			}
			else
			{
				Destroy(gameObject);
				return;
			}

			transform.position += Vector3.up * RiseSpeed * Time.deltaTime;
		}
	}

	private readonly Queue<Entry> pending = new Queue<Entry>();

	private float nextTime;

	private Combatant combatant;

	/// <summary>Queues a floater over the combatant.</summary>
	public static void CreateFloater(Game.FloatyTextType type, Combatant combatant, string text)
	{
		if (combatant == null || string.IsNullOrEmpty(text))
		{
			return;
		}

		CombatantLog log = combatant.GetComponent<CombatantLog>();
		if (log == null)
		{
			log = combatant.gameObject.AddComponent<CombatantLog>();
		}

		log.pending.Enqueue(new Entry { Type = type, Text = text });
	}

	/// <summary>
	/// Makes one floater on the battle canvas at a canvas position (for a combatant, above it) with
	/// its own timing. Returns null when there is no battle canvas.
	/// </summary>
	public static GameObject InstantiateFloater(Combatant combatant, Vector3 position, Game.FloatyTextType type, string text, float delay, float fade_in, float hold, float fade_out)
	{
		Game game = Game.Instance;
		if (game == null || game.MainCanvas == null)
		{
			return null;
		}

		GameObject go;
		GameObject prefab = game.GetFloatyTextPrefab(type);
		if (prefab)
		{
			go = Instantiate(prefab);
		}
		else
		{
			go = new GameObject("Floater", typeof(RectTransform));
			go.AddComponent<Text>();
		}

		go.transform.SetParent(game.MainCanvas.transform, false);
		go.transform.position = position;

		Text label = go.GetComponentInChildren<Text>();
		if (label)
		{
			label.text = text;
		}
		else
		{
			TMPro.TextMeshProUGUI tmp_label = go.GetComponentInChildren<TMPro.TextMeshProUGUI>();
			if (tmp_label)
			{
				tmp_label.text = text;
			}
		}

		Floater floater = go.AddComponent<Floater>();
		floater.Delay = delay;
		floater.FadeIn = fade_in;
		floater.Hold = hold;
		floater.FadeOut = fade_out;

		if (combatant)
		{
			go.name = "Floater: " + combatant.name;
		}

		return go;
	}

	private void Awake()
	{
		combatant = GetComponent<Combatant>();
	}

	private void Update()
	{
		if (pending.Count == 0 || Time.time < nextTime)
		{
			return;
		}

		Entry entry = pending.Dequeue();
		nextTime = Time.time + Spacing;

		if (combatant == null || combatant.Performer == null || Game.Instance == null)
		{
			return;
		}

		Transform text_root = combatant.Performer.GetAttachment(AttachmentPoint.TextRoot);
		Vector3 pos = Vector3.zero;
		if (text_root && Game.Instance.WorldPosToUI(text_root.position, ref pos))
		{
			GameObject go = InstantiateFloater(combatant, Vector3.zero, entry.Type, entry.Text, 0f, DefaultFadeIn, DefaultHold, DefaultFadeOut);
			if (go)
			{
				go.transform.localPosition = pos;
			}
		}
	}
}
