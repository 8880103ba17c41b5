using System;
using System.ComponentModel;
using System.Linq;

namespace Flow.Core
{
    /// <summary>
    /// The registry key that the audio service and the follower share, and the values kept under it.
    /// </summary>
    public static class GlobalDefinitions
    {
        public const string AppSyncKey = @"SOFTWARE\Flow\AppSync";

        // ModeStatus
        public enum OutputModeValues { OutputBypass, OutputMusic = 1, OutputVoice = 2, OutputMovie = 3 }

        // SspStatus: bit 0 is set for the personal modes, clear for the group ones
        public enum SspValues { SspBypass = 0x0, Asr = 0x1, Conference = 0x2, Aec = 0x4, MultiAngle = 0x8 }

        // IbnrStatus: bit 0 means on; 0x10 is always off and 0x101 always on
        [Flags]
        public enum IbnrValues { OffThisCall = 0x0, OnThisCall = 0x1, IbnrAllOff = 0x10, IbnrAllOn = 0x101 }

        // MicStatus
        public enum MicValues { None, Internal, External }

        // UtilStatus: 0 means no message
        public enum UtilValues { CloseFollower = 1, AutoMode_Off, AutoMode_On, VoipNoiseClosed, VoipNoiseOpened, VoipStreamClosed }

        /// <summary>
        /// The [Description] of an enum value, or its name where it has none.
        /// </summary>
        public static string GetDescription(Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var attribute = field == null ? null : field.GetCustomAttributes(typeof(DescriptionAttribute), false)
                .Cast<DescriptionAttribute>().FirstOrDefault();
            return attribute == null ? value.ToString() : attribute.Description;
        }
    }
}
