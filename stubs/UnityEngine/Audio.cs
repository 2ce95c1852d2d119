// Stand-in for the Unity engine: sound (AudioSource). Sound keeps its state and plays nothing: a
// source counts as playing from Play until Stop or until its clip's length has passed.
namespace UnityEngine
{
    public class AudioSource : Behaviour
    {
        [SerializeField] AudioClip m_audioClip;
        bool playing;
        float endTime;

        public AudioClip clip
        {
            get { return m_audioClip; }
            set { m_audioClip = value; }
        }

        public bool loop { get; set; }

        public float volume { get; set; } = 1f;

        public float pitch { get; set; } = 1f;

        public bool isPlaying
        {
            get { return playing && (loop || Time.time < endTime); }
        }

        public void Play()
        {
            Begin(m_audioClip, true);
        }

        public void PlayOneShot(AudioClip clip)
        {
            Begin(clip, false);
        }

        public void Stop()
        {
            playing = false;
        }

        void Begin(AudioClip playClip, bool restart)
        {
            if (IsNull(playClip) || !isActiveAndEnabled)
            {
                return;
            }
            float end = Time.time + playClip.length;
            endTime = restart || !isPlaying ? end : Mathf.Max(endTime, end);
            playing = true;
        }

        /// <summary>Plays a clip at a point in the world: nothing is played.</summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position)
        {
        }
    }
}
