using UnityEngine;

public partial class SoundManager : Singleton<SoundManager>
{
    // Each value but None indexes Sounds; the order of the others is a guess.
    public enum ESound
    {
        None = -1,
        BUTTON_GENERIC,
        CARD_FLIP,
        CARD_GRAB,
        CARD_DROP,
        CARDS_APPEAR,
        ATTACK_MISSED,
        PERK_ACTIVATED,
        TRAIT_READY,
        TRAIT_ACTIVATED,
        SPEECH_BUBBLE
    }

    // One clip per ESound value, in enum order.
    public AudioClip[] Sounds;

    // Use this for initialization
    private void Start()
    {
    }

    // Update is called once per frame
    private void Update()
    {
    }

    public void PlaySound(ESound sound)
    {
        if (sound != ESound.None)
        {
            // The ESound value is used as an index, so Sounds must follow the enum order.
            AudioClip clip = Sounds[(int) sound];
            if (clip)
            {
                PlayClip(clip);
            }
        }
    }

    public static AudioSource PlayClip(AudioClip sound)
    {
        if (sound)
        {
            // Each clip gets its own object, so overlapping sounds never cut each other off.
            var soundObject = new GameObject("SFX: " + sound.name);
            soundObject.transform.position = Vector3.zero;
            soundObject.transform.SetParent(Singleton<SoundManager>.Instance.transform);

            AudioSource audio = soundObject.AddComponent<AudioSource>();
            audio.clip = sound;
            audio.Play();
            // The extra 0.2 seconds lets playback finish before the object is destroyed.
            Destroy(soundObject, sound.length + 0.2f);

            return audio;
        }

        return null;
    }
}
