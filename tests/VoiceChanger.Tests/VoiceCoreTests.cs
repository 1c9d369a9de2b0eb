/*
 * Tests the playback graph and the pitch effect on a generated 440 Hz sine. Each test writes the
 * tone to a temp WAV, joins a SuperPitch to the chain through an EffectSlider, loads the file and
 * reads the whole effect stream. Setting SliderValue runs SliderChanged, which sets the step the
 * effect uses per frame.
 */
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VoiceCore;
using VoiceCore.Audio;
using VoiceCore.Effects;
using Xunit;

namespace VoiceChanger.Tests
{
    public class VoiceCoreTests
    {
        private const int SampleRate = 44100;

        /// <summary>
        /// Writes one second of a 440 Hz sine, the same in every channel, to a float WAV in a temp folder.
        /// </summary>
        private static float[] WriteSine(string path, int channels)
        {
            var samples = new float[SampleRate * channels];
            for (int i = 0; i < samples.Length; i++)
            {
                // Because i / channels is integer division, every channel of a frame gets the same
                // value; with 2 channels, i = 6 and i = 7 both use frame 3.
                samples[i] = 0.5f * (float)Math.Sin(2 * Math.PI * 440 * (i / channels) / SampleRate);
            }
            // A float format keeps the written samples as they are, which the exact comparisons
            // with the input rely on.
            using (var writer = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, channels)))
            {
                writer.WriteSamples(samples, 0, samples.Length);
            }
            return samples;
        }

        private static string TempWav()
        {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");
        }

        private static float[] ReadAll(ISampleProvider stream)
        {
            var all = new List<float>();
            var buffer = new float[1024];
            int read;
            // The last read may fill only part of the buffer, so only the first read values are
            // kept.
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                all.AddRange(buffer.Take(read));
            }
            return all.ToArray();
        }

        /// <summary>
        /// Joins the pitch effect to the chain and its semitone slider the way InitEffect does.
        /// </summary>
        private static (SuperPitch, EffectSlider) JoinPreset(EffectChain effects)
        {
            var superPitch = new SuperPitch();
            effects.Add(superPitch);
            var effectSlider = new EffectSlider();
            effectSlider.Initialize(superPitch.Sliders[1]);
            // Without this handler, SliderValue would change the slider but not the effect's phase
            // step.
            effectSlider.ValueChanged += superPitch.SliderChanged;
            return (superPitch, effectSlider);
        }

        private static int ZeroCrossings(float[] samples)
        {
            int count = 0;
            for (int i = 1; i < samples.Length; i++)
            {
                // A pure tone changes sign about twice per cycle, so 440 Hz gives about 880
                // crossings and the ratio of the counts follows the frequency ratio.
                if ((samples[i - 1] < 0) != (samples[i] < 0))
                {
                    count++;
                }
            }
            return count;
        }

        [Fact]
        public void PresetLowersTheToneByFourSemitonesAndKeepsItsLength()
        {
            var path = TempWav();
            var input = WriteSine(path, 1);
            var effects = new EffectChain();
            var graph = new AudioPlaybackGraph(effects);
            var (_, effectSlider) = JoinPreset(effects);
            graph.LoadFile(path);
            // At -4 semitones the ratio is 2^(-4/12) ≈ 0.794, so phaseStep ≈ (1 - 0.794) / 2048 ≈
            // 0.0001; the delay grows, and the taps read slower.
            effectSlider.SliderValue = -4;

            var output = ReadAll(graph.outStream);

            Assert.Equal(input.Length, output.Length);
            // The first window is left out: the delay line is still filling there.
            double ratio = (double)ZeroCrossings(output.Skip(4096).ToArray()) / ZeroCrossings(input.Skip(4096).ToArray());
            // A 3% margin each way accepts ratios from about 0.770 to 0.818.
            Assert.InRange(ratio, Math.Pow(2, -4 / 12.0) * 0.97, Math.Pow(2, -4 / 12.0) * 1.03);
        }

        [Fact]
        public void PlaybackStreamRunsTheEnabledEffectsOverTheLoadedFile()
        {
            var path = TempWav();
            var input = WriteSine(path, 2);
            var effects = new EffectChain();
            var graph = new AudioPlaybackGraph(effects);
            var (superPitch, effectSlider) = JoinPreset(effects);
            effectSlider.SliderValue = 4;

            graph.LoadFile(path);
            Assert.True(graph.FileLoaded);
            Assert.Equal(2, graph.outStream.WaveFormat.Channels);
            Assert.Equal(SampleRate, graph.outStream.WaveFormat.SampleRate);
            var changed = ReadAll(graph.outStream);
            Assert.NotEqual(input, changed);
            // Both channels carry the same sine, so the effect must leave them equal too.
            Assert.All(Enumerable.Range(0, changed.Length / 2), i => Assert.Equal(changed[2 * i], changed[2 * i + 1]));

            // The disabled effect stays in the chain, but EffectStream skips it, and the new
            // reader starts from the beginning of the file.
            superPitch.Enabled = false;
            graph.LoadFile(path);
            Assert.Equal(input, ReadAll(graph.outStream));
        }

        [Fact]
        public void OriginalVoicePresetPassesTheSoundUnchanged()
        {
            var path = TempWav();
            var input = WriteSine(path, 2);
            var effects = new EffectChain();
            var graph = new AudioPlaybackGraph(effects);
            var (_, effectSlider) = JoinPreset(effects);
            effectSlider.SliderValue = -4;
            // Going back to 0 sets unchanged, so OnSample only fills the delay lines and leaves
            // each frame as it is.
            effectSlider.SliderValue = 0;

            graph.LoadFile(path);

            Assert.Equal(input, ReadAll(graph.outStream));
        }
    }
}
