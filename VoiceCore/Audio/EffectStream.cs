using NAudio.Wave;
using System.Linq;
using VoiceCore.Effects;

namespace VoiceCore.Audio
{
    /// <summary>
    /// Reads a source and runs every enabled effect of the chain over each buffer: Block once, then
    /// OnSample per frame. Stereo goes in left/right pairs; in mono the right input copies the left
    /// and only the left is written back.
    /// </summary>
    public class EffectStream : ISampleProvider
    {
        private readonly ISampleProvider source;
        private readonly EffectChain effects;

        public EffectStream(ISampleProvider source, EffectChain effects)
        {
            this.source = source;
            this.effects = effects;
        }

        public WaveFormat WaveFormat => source.WaveFormat;

        public int Read(float[] buffer, int offset, int count)
        {
            int read = source.Read(buffer, offset, count);
            var enabled = effects.Where(e => e.Enabled).ToList();
            foreach (Effect effect in enabled)
            {
                effect.Block(read);
            }
            bool stereo = WaveFormat.Channels == 2;
            for (int n = offset; n < offset + read; n += stereo ? 2 : 1)
            {
                float sampleL = buffer[n];
                float sampleR = stereo ? buffer[n + 1] : sampleL;
                foreach (Effect effect in enabled)
                {
                    effect.OnSample(ref sampleL, ref sampleR);
                }
                buffer[n] = sampleL;
                if (stereo)
                {
                    buffer[n + 1] = sampleR;
                }
            }
            return read;
        }
    }
}
