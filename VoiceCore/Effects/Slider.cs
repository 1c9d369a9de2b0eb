namespace VoiceCore.Effects
{
    /// <summary>
    /// One setting of an effect: its range, its default and the value it has now.
    /// </summary>
    public class Slider
    {
        public Slider(string description, float defaultValue, float minimum, float maximum)
        {
            Description = description;
            Default = defaultValue;
            Minimum = minimum;
            Maximum = maximum;
            Value = defaultValue;
        }

        public string Description { get; }
        public float Minimum { get; }
        public float Maximum { get; }
        public float Default { get; }
        public float Value { get; set; }
    }
}
