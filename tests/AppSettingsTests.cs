using System;
using System.Diagnostics;
using Flow.Core;
using Xunit;

namespace Flow.Core.Tests
{
    public class AppSettingsTests
    {
        [Fact]
        public void KnownVoiceAppIsFollowedByItsProcessName()
        {
            var settings = new AppSettings { AppName = "Zoom.exe" };
            Assert.Equal("Zoom", settings.OriginalAppName);
            Assert.Equal(AppSettings.FollowerApp.zoomApp, settings.Follower);
            Assert.Equal("zoom", GlobalDefinitions.GetDescription(settings.Follower));
            Assert.Equal(AppSettings.AppTypes.VoIP, settings.AppType);
        }

        [Fact]
        public void MediaAppsGetTheirTypeUnlessVoipIsGiven()
        {
            var player = new AppSettings { AppName = "wmplayer" };
            Assert.True(player.IsPlayer);
            Assert.False(player.IsGame || player.IsRecording);
            Assert.Equal(AppSettings.FollowerApp.otherApp, player.Follower);

            Assert.True(new AppSettings { AppName = "SoundRec" }.IsRecording);
            Assert.True(new AppSettings { AppName = "Solitaire" }.IsGame);

            var voip = new AppSettings { AppName = "wmplayer", IsVoIP = true };
            Assert.Equal(AppSettings.AppTypes.VoIP, voip.AppType);
            Assert.Equal(AppSettings.AppTypes.VoIP, new AppSettings { AppName = "teams" }.AppType);
        }

        [Fact]
        public void AppProcessIsTheRunningProcessOrNull()
        {
            var self = Process.GetCurrentProcess();
            var running = new AppSettings { AppName = self.ProcessName };
            Assert.NotNull(running.AppProcess);
            Assert.Equal(self.ProcessName, running.AppProcess.ProcessName);

            var missing = new AppSettings { AppName = "no-such-app-" + Guid.NewGuid().ToString("N") };
            Assert.Null(missing.AppProcess);
            Assert.Equal(IntPtr.Zero, missing.AppHandle);
        }
    }
}
