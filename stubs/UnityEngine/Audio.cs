// Stand-in for UnityEngine's AudioClip and AudioSource: plain settings, no sound is played.
namespace UnityEngine
{
    public class AudioClip : Object
    {
        /// <summary>Seconds. Settable in the stand-in so tests can make clips; read-only in the engine.</summary>
        public float length { get; set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, length = frequency > 0 ? (float)lengthSamples / frequency : 0f };
    }

    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;

        /// <summary>True from Play() until Stop(); nothing advances playback, so it does not end on its own.</summary>
        public bool isPlaying { get; private set; }

        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
    }
}
