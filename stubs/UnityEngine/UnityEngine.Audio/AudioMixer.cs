// Stand-in for the Unity engine (UnityEngine.Audio): mixer assets; the game only imports the namespace.
namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
    }

    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; set; }
    }
}
