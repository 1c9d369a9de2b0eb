using System;
using VoiceCore.Effects;

namespace VoiceCore
{
    /// <summary>
    /// Joins one effect slider to the value the view model sets.
    /// </summary>
    public class EffectSlider
    {
        private Slider slider;
        private float sliderValue;

        public event Action ValueChanged;

        public void Initialize(Slider slider)
        {
            this.slider = slider;
            sliderValue = slider.Value;
        }

        /// <summary>
        /// Writes the slider's value, then raises ValueChanged so the effect can recompute its state.
        /// </summary>
        public float SliderValue
        {
            get => sliderValue;
            set
            {
                sliderValue = value;
                slider.Value = value;
                ValueChanged?.Invoke();
            }
        }
    }
}
