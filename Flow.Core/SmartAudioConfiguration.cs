namespace Flow.Core
{
    /// <summary>
    /// The audio platform the follower runs on, as the skin settings name it.
    /// </summary>
    public sealed class SmartAudioConfiguration
    {
        public static SmartAudioConfiguration Instance { get; } = new SmartAudioConfiguration();

        public bool IsEvritra { get { return SkinSettingsAccess.IsEvritra; } }
    }
}
