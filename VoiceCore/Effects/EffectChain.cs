using System.Collections.Generic;

namespace VoiceCore.Effects
{
    /// <summary>
    /// The effects in the order they run over each frame.
    /// </summary>
    public class EffectChain : List<Effect>
    {
    }
}
