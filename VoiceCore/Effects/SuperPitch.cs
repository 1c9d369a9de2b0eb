using System;

namespace VoiceCore.Effects
{
    /// <summary>
    /// Changes pitch and keeps duration. Each channel is written into a delay line that two taps,
    /// half a window apart, read at the shifted rate; a tap fades out as its delay wraps around
    /// while the other fades in, so the jumps are not heard.
    /// </summary>
    public class SuperPitch : Effect
    {
        private const int Window = 2048;
        private const int LineLength = 4096;
        private readonly float[] left = new float[LineLength];
        private readonly float[] right = new float[LineLength];
        private int writeIndex;
        private double phase;
        private double phaseStep;
        private bool unchanged;

        public SuperPitch()
        {
            Sliders.Add(new Slider("Pitch adjust (cents)", 0, -100, 100));
            Sliders.Add(new Slider("Pitch adjust (semitones)", 0, -12, 12));
            SliderChanged();
        }

        public override void SliderChanged()
        {
            double semitones = Sliders[1].Value + Sliders[0].Value / 100.0;
            unchanged = semitones == 0;
            // The delay shrinks by (ratio - 1) samples per frame, so the taps read at the new rate.
            phaseStep = (1 - Math.Pow(2, semitones / 12)) / Window;
        }

        public override void OnSample(ref float spl0, ref float spl1)
        {
            left[writeIndex] = spl0;
            right[writeIndex] = spl1;
            if (!unchanged)
            {
                double otherPhase = (phase + 0.5) % 1;
                double gain = Math.Sin(Math.PI * phase);
                gain *= gain;
                spl0 = (float)(gain * Tap(left, phase) + (1 - gain) * Tap(left, otherPhase));
                spl1 = (float)(gain * Tap(right, phase) + (1 - gain) * Tap(right, otherPhase));
                phase += phaseStep;
                phase -= Math.Floor(phase);
            }
            writeIndex = (writeIndex + 1) % LineLength;
        }

        /// <summary>
        /// Reads the line phase * Window frames behind the newest frame, between two frames linearly.
        /// </summary>
        private double Tap(float[] line, double tapPhase)
        {
            double position = writeIndex - tapPhase * Window + LineLength;
            int index = (int)position;
            double fraction = position - index;
            return line[index % LineLength] * (1 - fraction) + line[(index + 1) % LineLength] * fraction;
        }
    }
}
