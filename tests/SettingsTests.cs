/*
 * Checks shared static state through xUnit facts: skin settings loaded by ReadSettings, locale
 * switching that sets language flags and the feedback prompt, and a log that SaveOnExit writes to
 * AppFollower.log in the temp folder. Each fact calls the static API directly, so results depend
 * on global state left by earlier calls.
 */
using System;
using System.IO;
using System.Linq;
using Flow.Core;
using Flow.Core.Localization;
using Xunit;

namespace Flow.Core.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void ShippedSkinSettingsAreRead()
        {
            // Loads the settings before the lookups below query them.
            SkinSettingsAccess.ReadSettings();
            Assert.Equal("NO", SkinSettingsAccess.GetResource("SettingMenuStyle"));
            Assert.Equal("YES", SkinSettingsAccess.GetResource("SettingShowExpandButton"));
            // Values come back as strings and are converted to integers before comparing; the
            // expanded height must exceed the maximum height.
            Assert.True(Convert.ToInt32(SkinSettingsAccess.GetResource("IntAppHeightExpand")) > Convert.ToInt32(SkinSettingsAccess.GetResource("IntAppHeightMax")));
            Assert.Null(SkinSettingsAccess.GetResource("Skin=Default"));
            Assert.False(SkinSettingsAccess.IsHP || SkinSettingsAccess.IsEvritra || SkinSettingsAccess.IsTorritix || SkinSettingsAccess.IsCallario);
            Assert.False(SmartAudioConfiguration.Instance.IsEvritra);
        }

        [Fact]
        public void LocaleSetsLanguageFlagsAndPrompt()
        {
            // The second argument changes the prompt for one culture: en-US with 0 and with 1 give
            // different prompts, and de-DE with 2 gives the same prompt as en-US with 0.
            new SetLocalization().SetLocale("en-US", 0);
            Assert.True(LocalizableStrings.IsEnglish);
            var english = LocalizableStrings.NamedStrings.Flow_FeedbackPrompt;

            new SetLocalization().SetLocale("en-US", 1);
            Assert.NotEqual(english, LocalizableStrings.NamedStrings.Flow_FeedbackPrompt);

            new SetLocalization().SetLocale("zh-TW", 2);
            Assert.True(LocalizableStrings.IsChinese);
            Assert.False(LocalizableStrings.IsEnglish);
            Assert.NotEqual(english, LocalizableStrings.NamedStrings.Flow_FeedbackPrompt);

            new SetLocalization().SetLocale("de-DE", 2);
            Assert.False(LocalizableStrings.IsEnglish || LocalizableStrings.IsChinese);
            Assert.Equal(english, LocalizableStrings.NamedStrings.Flow_FeedbackPrompt);
        }

        [Fact]
        public void SaveOnExitWritesTheLoggedLines()
        {
            // A hyphen-free GUID makes the entry unique, so Single matches only this run's line
            // even if the file holds older entries.
            var marker = Guid.NewGuid().ToString("N");
            FlowLog.Log("Tests", Severity.ERR, marker, new InvalidOperationException("boom"));
            FlowLog.SaveOnExit();
            var line = File.ReadAllLines(Path.Combine(Path.GetTempPath(), "AppFollower.log")).Single(l => l.Contains(marker));
            // The written line holds the severity, then the source, and the exception message.
            Assert.Contains("ERR Tests", line);
            Assert.Contains("boom", line);
        }
    }
}
