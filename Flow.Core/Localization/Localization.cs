using System;

namespace Flow.Core.Localization
{
    /// <summary>
    /// Picks the strings for a culture name such as en-US or zh-CN; other languages get English.
    /// The index is 1 for the Evritra skins, whose prompt is answered No to close, and 0 or 2
    /// otherwise.
    /// </summary>
    public class SetLocalization
    {
        internal static readonly string[] EnglishPrompts =
        {
            "Noise was detected on this call. Close the noise notice?",
            "Noise was detected on this call. Keep the noise notice open?"
        };

        private static readonly string[] ChinesePrompts =
        {
            "此通话中检测到噪音。关闭噪音提示？",
            "此通话中检测到噪音。保持噪音提示打开？"
        };

        public void SetLocale(string language, int index)
        {
            LocalizableStrings.IsEnglish = language.StartsWith("en", StringComparison.OrdinalIgnoreCase);
            LocalizableStrings.IsChinese = language.StartsWith("zh", StringComparison.OrdinalIgnoreCase);
            var prompts = LocalizableStrings.IsChinese ? ChinesePrompts : EnglishPrompts;
            LocalizableStrings.NamedStrings.Flow_FeedbackPrompt = prompts[index == 1 ? 1 : 0];
        }
    }

    public static class LocalizableStrings
    {
        public static bool IsEnglish { get; internal set; }
        public static bool IsChinese { get; internal set; }

        public static class NamedStrings
        {
            public static string Flow_FeedbackPrompt { get; internal set; } = SetLocalization.EnglishPrompts[0];
        }
    }
}
