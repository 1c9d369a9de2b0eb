using NAudio.Wave;
using VoiceCore.Effects;

namespace VoiceCore.Audio
{
    /// <summary>
    /// The file loaded for playback, and its player.
    /// </summary>
    public class AudioPlaybackGraph
    {
        private readonly EffectChain effects;
        private AudioFileReader reader;
        private WaveOutEvent player;

        /// <summary>
        /// What the player plays: the loaded file, as float samples, through the chain's enabled
        /// effects.
        /// </summary>
        public ISampleProvider outStream;

        public AudioPlaybackGraph(EffectChain effects)
        {
            this.effects = effects;
        }

        public bool FileLoaded => reader != null;

        /// <summary>
        /// Opens a WAV or MP3 file, after disposing the file and player loaded before.
        /// </summary>
        public void LoadFile(string path)
        {
            player?.Dispose();
            player = null;
            reader?.Dispose();
            reader = new AudioFileReader(path);
            outStream = new EffectStream(reader, effects);
        }

        /// <summary>
        /// Plays from the start of the file on the default output device; does nothing while it
        /// plays. The player is made here, not in LoadFile, so loading needs no sound device.
        /// </summary>
        public void Play()
        {
            if (player == null)
            {
                player = new WaveOutEvent();
                player.Init(outStream);
            }
            if (player.PlaybackState == PlaybackState.Playing)
            {
                return;
            }
            reader.Position = 0;
            player.Play();
        }

        public void Stop()
        {
            player?.Stop();
        }
    }
}
