using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Plays one music track at a time. A new track fades the playing one out and itself in over the
/// given time; the level follows the player's music and master volumes.
/// </summary>
public class MusicManager : Singleton<MusicManager>
{
	public enum MusicType
	{
		Map,
		Crafting
	}

	[Serializable]
	public class Track
	{
		public MusicType type;
		public AudioClip clip;
	}

	public List<Track> tracks = new List<Track>();

	public float defaultFadeTime = 1f;

	private AudioSource source;

	private Track playing;

	private Track next;

	private float fade = 1f;

	private float fadeSpeed;

	protected override void Awake()
	{
		base.Awake();
		source = GetComponent<AudioSource>();
		if (source == null)
		{
			source = gameObject.AddComponent<AudioSource>();
		}
	}

	/// <summary>
	/// A negative fade time uses defaultFadeTime; 0 switches at once. Asking for the track already
	/// playing changes nothing.
	/// </summary>
	public void PlayMusic(MusicType type, bool loop = true, float fadeTime = -1f)
	{
		Track track = tracks.Find(x => x.type == type);
		if (track == null || track == playing && next == null)
		{
			return;
		}
		source.loop = loop;
		next = track;
		if (fadeTime < 0f)
		{
			fadeTime = defaultFadeTime;
		}
		fadeSpeed = fadeTime > 0f ? 1f / fadeTime : float.MaxValue;
		if (playing == null || fadeTime == 0f)
		{
			StartNext();
		}
	}

	private void StartNext()
	{
		playing = next;
		next = null;
		source.clip = playing.clip;
		source.Play();
	}

	private void Update()
	{
		if (next != null)
		{
			// Fading out the old track; the new one starts once it is silent.
			fade = Mathf.Max(0f, fade - Time.unscaledDeltaTime * fadeSpeed);
			if (fade == 0f)
			{
				StartNext();
			}
		}
		else if (fade < 1f)
		{
			fade = Mathf.Min(1f, fade + Time.unscaledDeltaTime * fadeSpeed);
		}
		float level = 1f;
		if (Session.Instance != null && Session.Instance.Player != null)
		{
			level = Session.Instance.Player.MusicVolume * Session.Instance.Player.MasterVolume;
		}
		source.volume = fade * level;
	}
}
