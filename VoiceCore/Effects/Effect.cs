using System.Collections.Generic;

namespace VoiceCore.Effects
{
    public abstract class Effect
    {
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// The effect's sliders, in the order the effect added them.
        /// </summary>
        public List<Slider> Sliders { get; } = new List<Slider>();

        /// <summary>
        /// Called once per buffer, with its float count, before its samples.
        /// </summary>
        public virtual void Block(int samplesblock)
        {
        }

        /// <summary>
        /// Changes one left/right frame in place.
        /// </summary>
        public abstract void OnSample(ref float spl0, ref float spl1);

        /// <summary>
        /// Recomputes the effect's state from its sliders after a slider's value changes.
        /// </summary>
        public virtual void SliderChanged()
        {
        }
    }
}
