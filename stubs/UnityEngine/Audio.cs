// Stand-in for the game engine's UnityEngine assembly: audio clips and sources. Clips hold their file's
// name and bytes; nothing is played, but a source tracks whether it was told to play.
namespace UnityEngine
{
	public enum AudioType { UNKNOWN, OGGVORBIS, MPEG, WAV }

	/// <summary>Sound data.</summary>
	public class AudioClip : Object
	{
		internal byte[] m_data;
		public AudioType type { get; internal set; }
	}

	/// <summary>Plays a clip (here: records that it plays).</summary>
	public class AudioSource : Behaviour
	{
		public AudioClip clip { get; set; }
		public float volume { get; set; } = 1f;
		public bool isPlaying { get; private set; }
		public void Play() { isPlaying = clip != null; }
		public void Stop() { isPlaying = false; }
	}
}
